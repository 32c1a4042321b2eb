using System;
using System.IO;
using UnityEngine;

namespace RealWorlds
{
    /// <summary>
    /// Real Worlds only: stamps a save as made with it, and warns about one made without it that
    /// has craft in it made for the stock worlds. The copy kept is the save's persistent.sfs as it
    /// was, under another name, for getting back to it with the mod taken out.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
                 GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public sealed class RealWorldsSave : ScenarioModule
    {
        private const string Mark = "madeWith", Copy = "persistent (before Real Worlds).sfs";
        private static string toldFor;
        private bool warn, kept;

        public override void OnLoad(ConfigNode node)
        {
            // Nothing is done for a save already stamped, or one already warned about this
            // session, so scene changes do not repeat the warning or the copy.
            if (!Worlds.Real || node.HasValue(Mark) || toldFor == HighLogic.SaveFolder) return;
            int made = 0;
            if (HighLogic.CurrentGame?.flightState?.protoVessels != null)
                foreach (var p in HighLogic.CurrentGame.flightState.protoVessels)
                    if (p != null && p.vesselType != VesselType.Flag && p.vesselType != VesselType.SpaceObject) made++;
            warn = made > 0;
            if (!warn) return;
            // the save as it stands is kept beside it
            try
            {
                var save = KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder + "/";
                // An existing copy is never overwritten, so the first copy, of the save as it was
                // before the mod, is the one kept.
                if (File.Exists(save + "persistent.sfs") && !File.Exists(save + Copy)) File.Copy(save + "persistent.sfs", save + Copy);
                // Read from disk rather than from the copy call, so a copy left from an earlier
                // load still counts.
                kept = File.Exists(save + Copy);
            }
            catch (Exception e) { Debug.Log("[Real Worlds] could not keep a copy of the save: " + e.Message); }
            Debug.Log("[Real Worlds] this save was made without Real Worlds and has " + made + " craft: telling the player" + (kept ? ", a copy kept as " + Copy : ""));
        }

        /// <summary>The stamp.</summary>
        public override void OnSave(ConfigNode node)
        {
            // The third argument adds the value when the node lacks it; once written, OnLoad never
            // warns for this save again.
            if (Worlds.Real) node.SetValue(Mark, "Real Worlds " + Worlds.Version, true);
        }

        private void Start()
        {
            if (!warn || toldFor == HighLogic.SaveFolder) return;
            // Set here rather than in OnLoad, so the warning is marked given only once the dialog
            // is shown.
            toldFor = HighLogic.SaveFolder;
            PopupDialog.SpawnPopupDialog(new Vector2(.5f, .5f), new Vector2(.5f, .5f), "RealWorldsSave", "Real Worlds",
                "This save was made without Real Worlds. Its craft were made for the stock worlds: those in orbit or on the ground may now be inside Earth or another world, or far from where they were, and the game destroys what it finds below a surface.\n\n" +
                (kept ? "A copy of this save as it was is kept beside it: saves/" + HighLogic.SaveFolder + "/" + Copy + " (rename it persistent.sfs, with Real Worlds taken out, to go back to it). " : "") +
                "To play with the real worlds, start a new save.",
                "Understood", false, HighLogic.UISkin, true, "");
        }
    }
}
