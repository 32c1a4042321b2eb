using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace RealWorlds
{
    /// <summary>
    /// Real Worlds only: a different ground for the space centre.
    /// Chosen at the mod's page ("Space centre"). This writes one file in the game's GameData
    /// ("RealWorlds/Chosen/SpaceCentre.cfg"), or removes it for Tokyo, and the game reads it at its next start.
    /// Changed, it reads ("at Baikonur from the next start of the game").
    /// </summary>
    internal static class Centre
    {
        /// <summary>
        /// A place is matched back from the file only by latitude and longitude, so no two entries
        /// may share both within 0.0001 degrees, or the later one can never be found.
        /// </summary>
        private struct Place
        {
            public string Name;
            public double Lat;
            public double Lon;
            /// <summary>
            /// Used only when the game cannot give the terrain height at the place, for example
            /// before the home body is set up.
            /// </summary>
            public double Ground;    // metres of ground above sea level, where the game can't say
        }
        private static readonly Place[] places = new[]
        {
            new Place { Name = "Tokyo (Haneda, on Tokyo Bay)", Lat = 35.5494,  Lon = 139.7798, Ground =   6 },   // 0: no file needed
            new Place { Name = "Cape Canaveral (LC-39A)",      Lat = 28.608389, Lon = -80.604333, Ground =  3 },
            new Place { Name = "Baikonur",                     Lat = 45.92,     Lon =  63.3421,   Ground = 90 },
            new Place { Name = "Vandenberg",                   Lat = 34.6321,   Lon = -120.6106,  Ground = 100 },
            new Place { Name = "Kourou (French Guiana)",       Lat =  5.2394,   Lon = -52.7685,   Ground = 15 },
            new Place { Name = "Tanegashima",                  Lat = 30.4009,   Lon = 130.9775,   Ground = 30 },
            new Place { Name = "Jiuquan",                      Lat = 40.9575,   Lon = 100.2914,   Ground = 1000 },
            new Place { Name = "Wenchang",                     Lat = 19.6145,   Lon = 110.951,    Ground = 10 },
            new Place { Name = "Sriharikota",                  Lat = 13.7199,   Lon =  80.2304,   Ground = 5 },
            new Place { Name = "Starbase (Boca Chica)",        Lat = 25.9972,   Lon = -97.1566,   Ground = 5 },
            new Place { Name = "Plesetsk",                     Lat = 62.9272,   Lon =  40.5741,   Ground = 150 },
            new Place { Name = "Mahia (New Zealand)",          Lat = -39.2615,  Lon = 177.8649,   Ground = 60 },
        };
        /// <summary>
        /// The place the file named when first asked this session, -1 until then; what the game is
        /// running on now, since the file is read only at its start.
        /// </summary>
        private static int atStart = -1;

        public static string[] Names
        {
            get { var n = new string[places.Length]; for (int i = 0; i < n.Length; i++) n[i] = places[i].Name; return n; }
        }

        private static string Chosen { get { return KSPUtil.ApplicationRootPath + "GameData/RealWorlds/Chosen/SpaceCentre.cfg"; } }

        /// <summary>Which place the file says now.</summary>
        private static int InUse()
        {
            try
            {
                // Any failure below, or coordinates matching no place, also counts as Tokyo.
                if (!File.Exists(Chosen)) return 0;                  // no file: Tokyo, the game's own
                // NaN stays when a line is missing or won't parse, and NaN compares false with
                // every place, so such a file falls through to Tokyo.
                double lat = double.NaN, lon = double.NaN;
                // Invariant culture, so a decimal point written as "." reads back the same under
                // any system locale.
                var inv = CultureInfo.InvariantCulture;
                foreach (var line in File.ReadAllLines(Chosen))
                {
                    var t = line.Trim();
                    if (t.StartsWith("@latitude", StringComparison.OrdinalIgnoreCase)) double.TryParse(t.Substring(t.IndexOf('=') + 1).Trim(), NumberStyles.Float, inv, out lat);
                    if (t.StartsWith("@longitude", StringComparison.OrdinalIgnoreCase)) double.TryParse(t.Substring(t.IndexOf('=') + 1).Trim(), NumberStyles.Float, inv, out lon);
                }
                for (int i = 0; i < places.Length; i++)
                    if (Math.Abs(places[i].Lat - lat) < 0.0001 && Math.Abs(places[i].Lon - lon) < 0.0001) return i;
            }
            catch (Exception) { }
            return 0;
        }

        /// <summary>Write the file for a place (from the settings page), or remove it for Tokyo.</summary>
        public static void Write(int which)
        {
            // Taken before the file is changed, so the log below can tell a change from the place
            // already in use.
            if (atStart < 0) atStart = InUse();
            // An index out of range from the settings page falls back to the first or last place
            // rather than throwing.
            which = Mathf.Clamp(which, 0, places.Length - 1);
            var p = places[which];
            try
            {
                if (which == 0)                                  // Tokyo: the game's own, so no file is needed
                { if (File.Exists(Chosen)) File.Delete(Chosen); }
                else
                {
                    // to ground level: the offset is written 65 metres below the ground's height. The height is
                    // asked of the game, and where it can't say, the value kept with the place is used.
                    double ground = Ground(p);
                    var inv = CultureInfo.InvariantCulture;
                    var text = "// Real Worlds: where the space centre stands, chosen on the mod's page (\"Space centre\": " + p.Name + ").\n" +
                               "// Written by the mod; read at the game's start, last of all. Delete it for the space centre at Tokyo again.\n" +
                               "@Kopernicus:FINAL\n{\n\t@Body[Kerbin]\n\t{\n\t\t@SpaceCenter\n\t\t{\n" +
                               "\t\t\t@latitude = " + p.Lat.ToString("R", inv) + "\n" +
                               "\t\t\t@longitude = " + p.Lon.ToString("R", inv) + "\n" +
                               "\t\t\t@decalLatitude = " + p.Lat.ToString("R", inv) + "\n" +
                               "\t\t\t@decalLongitude = " + p.Lon.ToString("R", inv) + "\n" +
                               "\t\t\t@absoluteOffset = " + (ground - 65).ToString("0.0", inv) + "\n" +
                               "\t\t}\n\t}\n}\n";
                    // The Chosen folder may not exist on a first write.
                    Directory.CreateDirectory(Path.GetDirectoryName(Chosen));
                    File.WriteAllText(Chosen, text);
                }
                Debug.Log("[Real Worlds] the space centre at " + p.Name + (which == atStart ? "" : " from the next start of the game"));
            }
            catch (Exception e) { Debug.Log("[Real Worlds] the space centre's place could not be written: " + e.Message); }
        }

        /// <summary>The ground's height at the place, where the game can say so.</summary>
        private static double Ground(Place p)
        {
            try
            {
                var body = FlightGlobals.GetHomeBody();
                // The radius test only lets through a home body over 6,000 km, so a stock-sized
                // one is not asked and the kept value is used instead.
                if (body != null && body.pqsController != null && body.Radius > 6e6)
                {
                    double d = body.TerrainAltitude(p.Lat, p.Lon, true);
                    // Heights outside ±9000 m or NaN are taken as the game not knowing; anything
                    // below 2 m is raised to 2 so the pad stays above the sea.
                    if (!double.IsNaN(d) && Math.Abs(d) < 9000) return Math.Max(d, 2);
                }
            }
            catch (Exception) { }
            return p.Ground;                                 // the game could not say: the value kept with the place
        }

        /// <summary>Where "Space centre >" reads from.</summary>
        public static string Said(int chosen)
        {
            if (atStart < 0) atStart = InUse();
            chosen = Mathf.Clamp(chosen, 0, places.Length - 1);
            // atStart is clamped again because InUse returns a valid index, but this keeps the
            // lookup in range whatever it holds.
            if (chosen != atStart) return "Space centre: at " + places[chosen].Name + " from the next start of the game (now at " + places[Mathf.Clamp(atStart, 0, places.Length - 1)].Name + ")";
            return "Space centre: " + places[chosen].Name;
        }
    }
}
