/*
 * Harmony postfixes on OnSetup of four PQS mods, two flattened-area kinds and two decal kinds,
 * each replace the private posNorm centre after the game has computed it. When Worlds.Real is set
 * and the mod's position is non-zero, posNorm becomes that position normalized; otherwise the
 * computed value stays. Awake applies all four patches, then destroys its own object.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace RealWorlds
{
    /// <summary>
    /// Real Worlds only: the centre of a flattened area or a decal is taken straight from its
    /// position, normalized, instead of the one the game worked out in OnSetup, so it sits where
    /// it says it is. Stock surfaces are left as the game made them.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class GroundFix : MonoBehaviour
    {
        private void Awake()
        {
            try
            {
                // All four patches share one Harmony id; an exception at any Patch call skips the
                // ones after it, while those already applied stay.
                var h = new Harmony("RealWorlds.GroundFix");
                h.Patch(AccessTools.Method(typeof(PQSMod_FlattenArea), "OnSetup"), postfix: new HarmonyMethod(typeof(GroundFix), nameof(Flatten)));
                h.Patch(AccessTools.Method(typeof(PQSMod_FlattenAreaTangential), "OnSetup"), postfix: new HarmonyMethod(typeof(GroundFix), nameof(Tangential)));
                h.Patch(AccessTools.Method(typeof(PQSMod_MapDecal), "OnSetup"), postfix: new HarmonyMethod(typeof(GroundFix), nameof(Decal)));
                h.Patch(AccessTools.Method(typeof(PQSMod_MapDecalTangent), "OnSetup"), postfix: new HarmonyMethod(typeof(GroundFix), nameof(DecalTangent)));
            }
            catch (Exception e) { Debug.Log("[RealWorlds] flattened ground was left as the game makes it: " + e.Message); }
            // The addon is marked to run once and its patches are already in place, so the object
            // is no longer needed.
            Destroy(gameObject);
        }

        private static Vector3d Exact(Vector3 position, Vector3d made)
        {
            // Example: position (0, 3, 4) becomes (0, 0.6, 0.8). A zero position has no direction,
            // so OnSetup's value is kept, as it also is whenever Worlds.Real is false.
            return Worlds.Real && position != Vector3.zero ? ((Vector3d)position).normalized : made;
        }
        /// <summary>
        /// Each FieldRef returns a ref to the non-public posNorm field, so a postfix can read and
        /// assign it in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<PQSMod_FlattenArea, Vector3d> flattenCentre = AccessTools.FieldRefAccess<PQSMod_FlattenArea, Vector3d>("posNorm");
        private static readonly AccessTools.FieldRef<PQSMod_FlattenAreaTangential, Vector3d> tangentialCentre = AccessTools.FieldRefAccess<PQSMod_FlattenAreaTangential, Vector3d>("posNorm");
        private static readonly AccessTools.FieldRef<PQSMod_MapDecal, Vector3d> decalCentre = AccessTools.FieldRefAccess<PQSMod_MapDecal, Vector3d>("posNorm");
        private static readonly AccessTools.FieldRef<PQSMod_MapDecalTangent, Vector3d> tangentCentre = AccessTools.FieldRefAccess<PQSMod_MapDecalTangent, Vector3d>("posNorm");

        private static void Flatten(PQSMod_FlattenArea __instance)
        {
            // This runs after OnSetup, so the value OnSetup left in posNorm is the fallback passed
            // to Exact.
            flattenCentre(__instance) = Exact(__instance.position, flattenCentre(__instance));
        }
        private static void Tangential(PQSMod_FlattenAreaTangential __instance)
        {
            tangentialCentre(__instance) = Exact(__instance.position, tangentialCentre(__instance));
        }
        private static void Decal(PQSMod_MapDecal __instance)
        {
            decalCentre(__instance) = Exact(__instance.position, decalCentre(__instance));
        }
        private static void DecalTangent(PQSMod_MapDecalTangent __instance)
        {
            tangentCentre(__instance) = Exact(__instance.position, tangentCentre(__instance));
        }
    }
}
