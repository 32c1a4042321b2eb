using UnityEngine;

namespace RealWorlds
{
    /// <summary>
    /// Real Worlds only: gives EVE's city lights the surface texture a body has now.
    /// EVE draws the cities at night with its own shader, "EVE/PlanetCityLight", holding its copy of
    /// the surface texture; this makes those materials use the texture of the body's own surface
    /// material, checked once a second.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.FlightAndKSC, false)]
    public sealed class CityLights : MonoBehaviour
    {
        private static readonly int Main = Shader.PropertyToID("_MainTex");
        private float next;
        void Update()
        {
            // Unscaled time, so the once-a-second check goes on while the game is paused or
            // time-warped.
            if (Time.unscaledTime < next || FlightGlobals.Bodies == null) return;
            next = Time.unscaledTime + 1;
            foreach (var body in FlightGlobals.Bodies)
            {
                if (body == null || body.scaledBody == null) continue;
                var mr = body.scaledBody.GetComponent<MeshRenderer>();
                if (mr == null) continue;
                var mats = mr.sharedMaterials;
                Texture main = null;
                foreach (var m in mats)
                    if (m != null && m.shader != null && !m.shader.name.StartsWith("EVE/") && m.HasProperty(Main) && m.GetTexture(Main) != null)
                    { main = m.GetTexture(Main); break; }
                foreach (var m in mats)
                    if (m != null && m.shader != null && m.shader.name == "EVE/PlanetCityLight"
                        && m.GetTexture(Main) != main)
                        m.SetTexture(Main, main);
            }
        }
    }
}
