using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Keystone;
using UnityEngine;

namespace RealWorlds
{
    /// <summary>
    /// Gives Making History's launch sites, their set dressing and the ground stations their real places on the home world.
    /// </summary>
    internal static class Sites
    {
        // where stock Kerbin has each launch site, and each site's set dressing with the site it follows
        private static readonly Stock[] stock =
        {
            new Stock {Name = "Woomerang_Launch_Site", Lat = 45.29000474, Lon = 136.11000295},
            new Stock {Name = "Woomerang_GroundObjects", Site = "Woomerang_Launch_Site", Lat = 45.28999788, Lon = 136.11999719},
            new Stock {Name = "Desert_Launch_Site", Lat = -6.56000037, Lon = -143.94999942},
            new Stock {Name = "Desert_GroundObjects", Site = "Desert_Launch_Site", Lat = -6.56, Lon = -143.95},
            new Stock {Name = "Crater_Launch_Site", Lat = 8.38620971, Lon = -179.69777484},
            new Stock {Name = "Crater Set Dressing - Angled Foundations", Site = "Crater_Launch_Site", Lat = 8.38620857, Lon = -179.69777256},
            new Stock {Name = "MahiMahi_Launch_Site", Lat = -49.80236423, Lon = -120.76559788},
            new Stock {Name = "MahiMahi Set Dressing", Site = "MahiMahi_Launch_Site", Lat = -49.80236211, Lon = -120.76559672},
            new Stock {Name = "Cove_Launch_Site", Lat = 3.74747716, Lon = -72.2131006},
            new Stock {Name = "Cove Set Dressing", Site = "Cove_Launch_Site", Lat = 3.7474767, Lon = -72.21309853},
            new Stock {Name = "GlacierLake_Launch_Site", Lat = 73.56152793, Lon = 84.24661951},
            new Stock {Name = "GlacierLake_SetDressing_AngledFoundations", Site = "GlacierLake_Launch_Site", Lat = 73.56152698, Lon = 84.24661976},
            new Stock {Name = "ksp_pad_waterTower_Flare", Site = "GlacierLake_Launch_Site", Lat = 73.55283309, Lon = 84.31696815},
            new Stock {Name = "ksp_pad_cylTank", Site = "GlacierLake_Launch_Site", Lat = 73.55293764, Lon = 84.28079656},
            new Stock {Name = "NissenHut", Site = "GlacierLake_Launch_Site", Lat = 73.56763276, Lon = 84.29737793},
            new Stock {Name = "NissenHut (1)", Site = "GlacierLake_Launch_Site", Lat = 73.56755533, Lon = 84.30389293},
            new Stock {Name = "NissenHut (2)", Site = "GlacierLake_Launch_Site", Lat = 73.56740523, Lon = 84.31045007}
        };
        // the real places of the launch sites, each with its real name
        private static readonly Real[] sites =
        {
            new Real {Name = "Woomerang_Launch_Site", Shown = "Woomera", Lat = -30.97306, Lon = 136.47556},
            new Real {Name = "Larkes", Shown = "Island Lagoon", Lat = -31.3818, Lon = 136.8873},
            new Real {Name = "Desert_Launch_Site", Shown = "Baikonur", Lat = 45.92028, Lon = 63.34222},
            new Real {Name = "Desert_Airfield", Shown = "Yubileyniy Airfield", Lat = 46.05, Lon = 63.233, Rotation = -89.2},
            new Real {Name = "Crater_Launch_Site", Shown = "Kourou", Lat = 5.239, Lon = -52.768},
            new Real {Name = "MahiMahi_Launch_Site", Shown = "Mahia", Lat = -39.26152, Lon = 177.86522},
            new Real {Name = "Cove_Launch_Site", Shown = "Vandenberg", Lat = 34.6322, Lon = -120.6106},
            new Real {Name = "GlacierLake_Launch_Site", Shown = "Plesetsk", Lat = 62.92, Lon = 40.46694}
        };
        // the ground station dishes, by the object name each carries, with their real places
        private static readonly Dictionary<string, Real> dishes = new Dictionary<string, Real>
        {
            {"Harvester Massif", new Real {Shown = "Goldstone", Lat = 35.42667, Lon = -116.89}},
            {"Nye Island", new Real {Shown = "Madrid", Lat = 40.42917, Lon = -4.24972}},
            {"Mesa South", new Real {Shown = "Canberra", Lat = -35.40139, Lon = 148.98167}},
            {"Crater Rim", new Real {Shown = "Malargüe", Lat = -35.776, Lon = -69.3982}},
            {"North Station One", new Real {Shown = "Usuda", Lat = 36.13306, Lon = 138.36222}}
        };
        /// <summary>
        /// Stock Kerbin's radius in metres. It is used only to turn the stock offsets between a
        /// site and its dressing into metres.
        /// </summary>
        private const double KerbinRadius = 600000.0;
        // the localization tags of the sites' and stations' names, set to their real names
        private static readonly Dictionary<string, string> words = new Dictionary<string, string>
        {
            {"#autoLOC_8006103", "Woomera"},
            {"#autoLOC_8002104", "Island Lagoon"},
            {"#autoLOC_8002112", "Baikonur Cosmodrome"},
            {"#autoLOC_8002113", "Baikonur"},
            {"#autoLOC_8002114", "Yubileyniy Airfield"},
            {"#autoLOC_6006117", "Kourou"},
            {"#autoLOC_6006118", "Mahia"},
            {"#autoLOC_6006119", "Vandenberg"},
            {"#autoLOC_6006120", "Plesetsk"},
            {"#autoLOC_6002148", "Goldstone"},
            {"#autoLOC_6002149", "Earth: Goldstone"},
            {"#autoLOC_6002150", "Madrid"},
            {"#autoLOC_6002151", "Earth: Madrid"},
            {"#autoLOC_6002152", "Earth: Canberra"},
            {"#autoLOC_6002153", "Canberra"},
            {"#autoLOC_6002154", "Earth: Malargüe"},
            {"#autoLOC_6002155", "Malargüe"},
            {"#autoLOC_6002156", "Earth: Usuda"},
            {"#autoLOC_6002157", "Usuda"},
            {"#autoLOC_6002159", "Earth: KSC"}
        };
        // what the ground stations that are not dishes are called
        private static readonly Dictionary<string, string> stationShown = new Dictionary<string, string>
        {
            {"Larkes", "Earth: Island Lagoon"},
            {"Desert_Launch_Site", "Earth: Baikonur"},
            {"KSC", "Earth: KSC"}
        };
        private static bool named;
        private static readonly MethodInfo reset = typeof(PQSCity2).GetMethod("Reset",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null, Type.EmptyTypes, null);
        private static readonly MethodInfo fullHeight = typeof(PQS).GetMethod("GetSurfaceHeight",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null, new[] {typeof(Vector3d), typeof(bool)}, null);
        private static readonly FieldInfo completed = typeof(PQSCity2).GetField("positioningCompleted",
            BindingFlags.Instance | BindingFlags.NonPublic);
        // a ground station's place and its network node, kept in its private fields
        private static readonly FieldInfo homeLat = typeof(CommNet.CommNetHome).GetField("lat",
            BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo homeLon = typeof(CommNet.CommNetHome).GetField("lon",
            BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo homeAlt = typeof(CommNet.CommNetHome).GetField("alt",
            BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo homeComm = typeof(CommNet.CommNetHome).GetField("comm",
            BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Move()
        {
            CelestialBody body = FlightGlobals.GetHomeBody();
            PQS pqs = body?.pqsController;
            if (pqs == null) return;
            if (!named) Words();
            Dictionary<string, Stock> stockPlaces = new Dictionary<string, Stock>();
            foreach (Stock f in stock) stockPlaces[f.Name] = f;
            Dictionary<string, Real> real = new Dictionary<string, Real>();
            foreach (Real r in sites) real[r.Name] = r;
            int moved = 0;
            int placed = 0;
            foreach (PQSCity2 city in pqs.GetComponentsInChildren<PQSCity2>(true))
            {
                double lat, lon;
                double? rotation = null;
                if (real.TryGetValue(city.name, out Real site))
                {
                    lat = site.Lat;
                    lon = site.Lon;
                    rotation = site.Rotation;
                }
                else if (stockPlaces.TryGetValue(city.name, out Stock dressing) && dressing.Site != null
                    && stockPlaces.TryGetValue(dressing.Site, out Stock stockSite) && real.TryGetValue(dressing.Site, out Real where))
                {
                    // set dressing keeps its offset from its site, in metres on stock Kerbin
                    double north = (dressing.Lat - stockSite.Lat) * Math.PI / 180 * KerbinRadius;
                    // The east offset is measured along the stock site's circle of latitude, so it
                    // is scaled by the cosine of the stock latitude. The longitude below divides by the
                    // cosine of the real latitude. For example, Woomerang_GroundObjects sits
                    // 0.00999424° east of its site at 45.29°: that is 0.00999424 × π/180 × 600000
                    // × cos 45.29° ≈ 73.6 m. At Woomera (−30.97°, cos ≈ 0.857) on a 6,371 km
                    // radius, the same 73.6 m becomes about 0.00077°.
                    double east = (dressing.Lon - stockSite.Lon) * Math.PI / 180 * KerbinRadius * Math.Cos(stockSite.Lat * Math.PI / 180);
                    // The north offset in metres is turned back into degrees on the home world's
                    // own radius. The buildings keep their distance in metres, not in degrees.
                    lat = where.Lat + north / body.Radius * 180 / Math.PI;
                    lon = where.Lon + east / (body.Radius * Math.Cos(where.Lat * Math.PI / 180)) * 180 / Math.PI;
                }
                else if (city.name == "CommNetDish" && city.objectName != null && dishes.TryGetValue(city.objectName, out Real r))
                {
                    lat = r.Lat;
                    lon = r.Lon;
                    // Dishes are snapped straight to the ground at their new place, with no extra
                    // height.
                    city.snapHeightOffset = 0;
                }
                else continue;
                // a city holding other cities is not reset or placed on its own
                bool layered = city.GetComponentsInChildren<PQSCity2>(true).Length > 1;
                // Move runs at the main menu and again in every scene, so a city already at its
                // real place is not reset again. The tolerances are 1e-4° for position and 0.01°
                // for rotation. A rotation is compared only when the site gives one.
                if (Math.Abs(city.lat - lat) > 1e-4 || Math.Abs(city.lon - lon) > 1e-4
                    || (rotation != null && Math.Abs(city.rotation - rotation.Value) > 0.01))
                {
                    city.lat = lat;
                    city.lon = lon;
                    if (rotation != null) city.rotation = rotation.Value;
                    // a flattened area goes with the city, levelled to the ground at its new place
                    if (city.GetComponent<PQSMod_FlattenArea>() is PQSMod_FlattenArea f && f.useLatLon)
                    {
                        f.lat = lat;
                        f.lon = lon;
                        // flattenTo is a height above the body's radius. If the terrain cannot be
                        // sampled, flattening is switched off rather than levelling to a wrong
                        // height.
                        try { f.flattenTo = pqs.GetSurfaceHeight(body.GetRelSurfaceNVector(lat, lon)) - body.Radius; }
                        catch (Exception) { f.modEnabled = false; }
                    }
                    // Reset is looked up by reflection and may be null, in which case the city is
                    // only given its new numbers. A city with child cities is never reset here.
                    if (!layered) reset?.Invoke(city, null);
                    moved++;
                }
                // a city whose sphere is already started is stood at its place directly
                if (!layered && city.sphere != null && city.sphere.isStarted && !Stands(city, lat, lon))
                {
                    // Each city is tried on its own, so one failure does not stop the others.
                    try { Place(city, pqs); placed++; }
                    catch (Exception e) { Debug.Log("[Real Worlds] " + city.name + " could not be placed: " + e.Message); }
                }
            }
            if (moved > 0 || placed > 0)
                Debug.Log("[Real Worlds] Making History's sites, their buildings and the ground stations: " + moved + " given real places, " + placed + " placed there");
            // Stations runs even when nothing moved, because names and network places must be set
            // in every scene.
            Stations(body);
        }

        // whether the city already stands at the given latitude and longitude
        private static bool Stands(PQSCity2 c, double lat, double lon)
        {
            Vector3d where = c.transform.localPosition;
            // A position under one unit from the body's centre means the city has not been
            // positioned yet, so it counts as not standing.
            if (where.sqrMagnitude < 1) return false;
            where = where.normalized;
            // These take the Y axis as the pole and Atan2(z, x) as the longitude, matching Place's
            // zero-rotation frame. The difference is wrapped into −180..180, so −179.9 against
            // 179.9 counts as 0.2° apart.
            double cityLat = Math.Asin(where.y) * 180 / Math.PI;
            double dlon = Math.Atan2(where.z, where.x) * 180 / Math.PI - lon;
            if (dlon > 180) dlon -= 360;
            else if (dlon < -180) dlon += 360;
            // 1e-3° is about 110 m of latitude on a 6,371 km radius. Anything closer counts as
            // already standing.
            return Math.Abs(cityLat - lat) < 1e-3 && Math.Abs(dlon) < 1e-3;
        }

        // stands the city at its latitude, longitude and height, as the game does when it positions it
        private static void Place(PQSCity2 c, PQS pqs)
        {
            // A frame with no rotation gives a unit vector in the body's own axes. That is the
            // same space as the city's localPosition.
            Planetarium.CelestialFrame frame = default;
            Planetarium.CelestialFrame.SetFrame(0, 0, 0, ref frame);
            Vector3d n = LatLon.GetSurfaceNVector(frame, c.lat, c.lon);
            // The non-public overload with the bool is preferred when reflection finds it, and the
            // public GetSurfaceHeight is the fallback. Without snapping, the city keeps its
            // altitude above the sphere's radius.
            double level = c.snapToSurface
                ? (fullHeight != null ? (double)fullHeight.Invoke(pqs, new object[] {n, true}) : pqs.GetSurfaceHeight(n)) + c.snapHeightOffset
                : pqs.radius + c.alt;
            // alt is rewritten so that it always agrees with the height the city was just stood
            // at.
            c.alt = level - pqs.radius;
            c.transform.localPosition = n * level;
            if (!c.baseRotFacesNorthPole) c.transform.localRotation = Quaternion.FromToRotation(c.up, n) * Quaternion.AngleAxis((float)c.rotation, Vector3.up);
            // Marking positioning as complete stops the game from positioning the city again over
            // this placement. The field may not be found, in which case this is skipped.
            completed?.SetValue(c, true);
            // Spawn points are taken from the launch site's new place, so craft appear at the
            // moved pad.
            if (c.launchSite != null) c.launchSite.SetSpawnPointsLatLonAlt();
        }

        // sets the real names over the localization tags and the launch sites' shown names, once
        private static void Words()
        {
            // This is set before trying, so Words runs at most once, even if the tags cannot be
            // written.
            named = true;
            try
            {
                if (KSP.Localization.Localizer.Tags != null)
                    foreach (var w in words) KSP.Localization.Localizer.Tags[w.Key] = w.Value;
            }
            catch (Exception e) { Debug.Log("[Real Worlds] the sites' names were left as Kerbin's: " + e.Message); }
            // The launch sites' shown names are set by matching their internal names against
            // sites. Sites not in that list keep their names.
            if (PSystemSetup.Instance != null && PSystemSetup.Instance.LaunchSites != null)
                foreach (LaunchSite site in PSystemSetup.Instance.LaunchSites)
                    foreach (Real r in sites)
                        if (r.Name == site.name) site.launchSiteName = r.Shown;
        }

        // names each ground station by its dish or its site, and sets its network node's name and place to where it now stands
        private static void Stations(CelestialBody home)
        {
            foreach (var station in home.GetComponentsInChildren<CommNet.CommNetHome>(true))
            {
                string name = null;
                PQSCity2 c = station.GetComponentInParent<PQSCity2>();
                // A dish takes its name from its object name. Any other station is looked up by
                // its city's name, or by its own name when it has no city. A station matching none
                // of these is left unnamed and unmoved.
                if (c != null && c.name == "CommNetDish" && c.objectName != null && dishes.TryGetValue(c.objectName, out Real r))
                    name = "Earth: " + r.Shown;
                else if (c != null) stationShown.TryGetValue(c.name, out name);
                else stationShown.TryGetValue(station.name, out name);
                if (name != null)
                {
                    station.displaynodeName = name;
                    // The node's place is written only when the private comm field holds a node.
                    // Each field is written only if reflection found it.
                    if (homeComm?.GetValue(station) is CommNet.CommNode node)
                    {
                        node.displayName = name;
                        Transform from = station.nodeTransform != null ? station.nodeTransform : station.transform;
                        double lat = 0, lon = 0, alt = 0;
                        // The station's place is read from where its transform now stands. This
                        // must come after the cities are moved, or the network node keeps the
                        // stock place.
                        home.GetLatLonAlt(from.position, ref lat, ref lon, ref alt);
                        homeLat?.SetValue(station, lat);
                        homeLon?.SetValue(station, lon);
                        homeAlt?.SetValue(station, alt);
                    }
                }
            }
        }
        private struct Stock
        {
            public string Name;
            public string Site;
            public double Lat;
            public double Lon;
        }
        private struct Real
        {
            public string Name;
            public string Shown;
            public double Lat;
            public double Lon;
            public double? Rotation;
        }
    }
    /// <summary>
    /// Off Windows, keeps KSPTextureLoader from loading compressed textures through asset bundles, which leaves them black there.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class TextureFix : MonoBehaviour
    {
        private void Awake()
        {
            try { Apply(); }
            catch (Exception e) { Debug.Log("[RealWorlds] the texture loader was left as it is: " + e.Message); }
            // The object is only a start-up hook and is removed once the patch is applied or
            // refused.
            Destroy(gameObject);
        }

        private static void Apply()
        {
            // On Windows the bundle path is left as KSPTextureLoader has it.
            if (Application.platform == RuntimePlatform.WindowsPlayer) return;
            Type d = AccessTools.TypeByName("KSPTextureLoader.Format.DDSLoader");
            if (d == null) return;
            MethodInfo via = AccessTools.Method(d, "ShouldLoadViaBundle");
            if (via == null || via.ReturnType != typeof(bool))
            {
                Debug.Log("[RealWorlds] this KSPTextureLoader has no ShouldLoadViaBundle: its compressed textures are loaded as it chooses (on a Mac they may draw black)");
                return;
            }
            new Harmony("RealWorlds.TextureFix").Patch(via,
                prefix: new HarmonyMethod(typeof(TextureFix), nameof(NotViaBundle)));
            Debug.Log("[RealWorlds] KSPTextureLoader makes compressed textures directly here (its asset-bundle way leaves them black off Windows)");
        }

        /// <summary>
        /// Returning false skips the original method, so ShouldLoadViaBundle always reports false.
        /// </summary>
        private static bool NotViaBundle(ref bool __result)
        {
            __result = false;
            return false;
        }
    }

    /// <summary>Registers the mod and its settings at start: see Worlds.Setup</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class WorldsAtStart : MonoBehaviour
    {
        private void Awake()
        {
            Worlds.Setup();
            Destroy(gameObject);
        }
    }

    /// <summary>Decides whether the worlds are the real ones, replaces Jupiter's far look, moves the sites and sets the clock</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class WorldsAtMenu : MonoBehaviour
    {
        private void Start()
        {
            Worlds.Look();
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// In each scene sets the time warp rates and a new game's date, then, once the home world's terrain has started, moves the sites again
    /// </summary>
    [KSPAddon(KSPAddon.Startup.FlightEditorAndKSC, false)]
    public sealed class WorldsInScene : MonoBehaviour
    {
        private IEnumerator Start()
        {
            // Warp and Today run before the real-worlds check, so the stock rates are written back
            // when the worlds are not the real ones.
            Worlds.Warp();
            Worlds.Today();
            if (!Worlds.Real) yield break;
            // This waits at most 600 frames for the home terrain to start. After that the sites
            // are moved anyway, and Move places only cities whose sphere has started.
            for (int i = 0; i < 600; i++)
            {
                PQS pqs = FlightGlobals.GetHomeBody()?.pqsController;
                if (pqs != null && pqs.isStarted) break;
                yield return null;
            }
            try { Sites.Move(); }
            catch (Exception e) { Debug.Log("[Real Worlds] the launch sites were not looked at in this scene: " + e.Message); }
        }
    }

    /// <summary>
    /// The mod's settings, the real calendar, the time warp rates and the checks on whether the worlds are the real ones
    /// </summary>
    public static class Worlds
    {
        public const string Version = "0.2.0";
        private static Mod mod;
        internal static Toggle calendar;
        internal static Toggle warp;
        internal static Toggle today;
        internal static Choice centre;
        // whether the real worlds are what this is playing with
        internal static bool Real;
        private static readonly RealCalendar ours = new RealCalendar();
        // the game's own warp rates, and the faster ones for the real distances
        private static readonly float[] stockRates = {1, 5, 10, 50, 100, 1000, 10000, 100000};
        private static readonly float[] fastRates = {1, 10, 100, 1000, 10000, 100000, 1000000, 10000000};
        // the rates each body's altitude limits were last made for
        private static readonly Dictionary<string, float[]> madeFor = new Dictionary<string, float[]>();

        /// <summary>
        /// Registers the mod and its settings, unless the kit already holds this registration
        /// </summary>
        public static void Setup()
        {
            // If the kit no longer holds this registration, the mod is registered again and its
            // handlers are hooked up afresh.
            if (mod == null || Kit.Find("Real Worlds") != mod)
            {
                mod = Kit.Register("Real Worlds", Version,
                    "The real Solar System at its real size, from NASA's and JPL's figures.");
                calendar = mod.Toggle("calendar", "Real dates", true,
                    "The clock shows the real date and time (UTC), from noon on 1 January 2000; days are 24 hours and years 365 days. Off: the game's own clock.");
                today = mod.Toggle("today", "New games begin today", true,
                    "A new game's clock begins at today's date and time (UTC), so that the planets and moons stand where they stand in the real sky that day. Off: it begins at noon on 1 January 2000, the clock's nought. Games already begun are left as they are.");
                warp = mod.Toggle("warp", "Time warp to 10,000,000x", true,
                    "Time warp's rates on rails go 1, 10, 100 ... 10,000,000 times, for the real distances (Neptune is 30 years from Earth by the cheapest path). Off: the game's own rates, to 100,000 times.");
                centre = mod.Choice("centre", "Space centre", 0, Centre.Names,
                    "Where the space centre stands on Earth: at Tokyo (the flat reclaimed land at Haneda, on Tokyo Bay) or at one of the real launch sites. Taken at the next start of the game, when the worlds are made and its ground made flat; craft left at the old place stay where they are.");
                calendar.Changed += Clock;
                warp.Changed += Warp;
                centre.Changed += () => Centre.Write(centre.Value);
                // The centre choice is written once at start as well as on every change.
                Centre.Write(centre.Value);
                mod.Panel = Readout;
            }
        }

        /// <summary>
        /// Sets a new game's clock to today's date and time, so that the bodies stand where they stand in the real sky;
        /// a game past its first ten minutes, or with any vessel other than space objects, is left as it is.
        /// </summary>
        internal static void Today()
        {
            if (!Real || today == null || !today.Value
                || HighLogic.CurrentGame == null || !HighLogic.LoadedSceneHasPlanetarium || Planetarium.fetch == null) return;
            // 600 seconds of game time is the ten minutes after which a game counts as begun.
            if (Planetarium.GetUniversalTime() > 600) return;
            List<ProtoVessel> all = HighLogic.CurrentGame.flightState?.protoVessels;
            // Space objects, such as asteroids, appear on their own in a new game, so they do not
            // mark it as played.
            if (all != null) foreach (ProtoVessel pv in all) if (pv.vesselType != VesselType.SpaceObject) return;
            double ut = RealCalendar.UtOf(DateTime.UtcNow);
            Planetarium.SetUniversalTime(ut);
            Debug.Log("[Real Worlds] a new game: its clock set to today, " + RealCalendar.Date(ut, true, false));
        }

        /// <summary>Decides from the home world's size whether the worlds are the real ones; if so, replaces Jupiter's far look and moves the sites. Then sets the clock.</summary>
        internal static void Look()
        {
            CelestialBody body = FlightGlobals.GetHomeBody();
            // The radius limit is 6,000 km. Stock Kerbin's 600 km falls far below it, and a
            // full-size Earth lies above it.
            Real = body != null && body.Radius > 6e6;
            if (!Real)
                Debug.Log("[Real Worlds] the home world is " + (body != null ? (body.Radius / 1e3).ToString("0") + " km across its radius" : "not found")
                    + ": not the real worlds (is Kopernicus installed?); the clock and time warp are left as the game has them");
            else
            {
                try { Jupiter(); }
                catch (Exception e) { Debug.Log("[Real Worlds] Jupiter's far look was left as Jool's: " + e.Message); }
                try { Sites.Move(); }
                catch (Exception e) { Debug.Log("[Real Worlds] the launch sites were left where Kerbin has them: " + e.Message); }
            }
            // The clock is set whether or not the worlds are real. Clock uses the stock formatter
            // when they are not.
            Clock();
        }

        /// <summary>
        /// Gives Jool's far look (its scaled body) a plain scaled-planet material carrying its own textures; its graphics-setting and
        /// gas giant material components are removed, since either would put its own material back
        /// </summary>
        private static void Jupiter()
        {
            CelestialBody jool = FlightGlobals.Bodies.Find(b => b.bodyName == "Jool");
            if (jool == null || jool.scaledBody == null) return;
            GameObject go = jool.scaledBody;
            // Either component would put its own material back on the scaled body, so both are
            // removed before the material is replaced.
            foreach (MaterialBasedOnGraphicsSetting mb in go.GetComponents<MaterialBasedOnGraphicsSetting>()) UnityEngine.Object.Destroy(mb);
            foreach (GasGiantMaterialControls gg in go.GetComponents<GasGiantMaterialControls>()) UnityEngine.Object.Destroy(gg);
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            if (r == null || r.sharedMaterials.Length == 0) return;
            CelestialBody saturn = FlightGlobals.Bodies.Find(b => b.bodyName == "Saturn");
            Material steal = saturn != null && saturn.scaledBody != null ? saturn.scaledBody.GetComponent<MeshRenderer>()?.sharedMaterial : null;
            // The simple scaled-planet shader is used if it exists, otherwise Saturn's far shader.
            // Without either, Jool's far look is left as it is.
            Shader plain = Shader.Find("Terrain/Scaled Planet (Simple)") ?? (steal != null ? steal.shader : null);
            if (plain == null) return;
            // The renderer hands back a copy, so the changed array must be assigned back below.
            Material[] mats = r.sharedMaterials;
            Material theirs = mats[0];
            Material far = new Material(plain);
            far.name = "Jupiter (Real Worlds)";
            far.SetColor("_Color", Color.white);
            far.SetColor("_SpecColor", Color.black);
            far.SetFloat("_Shininess", 0.03f);
            far.SetFloat("_Opacity", 1f);
            foreach (string t in new[] {"_MainTex", "_BumpMap"})
                if (theirs != null && theirs.HasProperty(t) && theirs.GetTexture(t) != null) far.SetTexture(t, theirs.GetTexture(t));
            mats[0] = far;
            r.sharedMaterials = mats;
        }

        // the formatter the game had before the real calendar was put in, put back when it is switched off
        private static IDateTimeFormatter gameFormatter;
        private static void Clock()
        {
            // The game's formatter is captured only once, and never while the real calendar is the
            // one in place. That way, switching the calendar off always restores the stock
            // formatter.
            if (gameFormatter == null && !(KSPUtil.dateTimeFormatter is RealCalendar)) gameFormatter = KSPUtil.dateTimeFormatter;
            if (Real && calendar)
                KSPUtil.dateTimeFormatter = ours;
            else if (KSPUtil.dateTimeFormatter is RealCalendar && gameFormatter != null)
                KSPUtil.dateTimeFormatter = gameFormatter;
        }

        /// <summary>
        /// Writes the wanted warp rates into the game's array, dropping out of high warp first, and rescales each body's altitude limits to them
        /// </summary>
        internal static void Warp()
        {
            TimeWarp tw = TimeWarp.fetch;
            // The rates are written only into the game's eight-entry rate array. Any other length
            // is left alone.
            if (tw == null || tw.warpRates == null || tw.warpRates.Length != stockRates.Length) return;
            float[] want = Real && warp ? fastRates : stockRates;
            // Comparing the top rate is enough to see that the wanted set is already in place.
            if (tw.warpRates[tw.warpRates.Length - 1] == want[want.Length - 1]) return;
            // Rates are dropped to 1× before the array changes under a running high warp.
            if (TimeWarp.CurrentRateIndex > 0 && TimeWarp.WarpMode == TimeWarp.Modes.HIGH) TimeWarp.SetRate(0, true, true);
            Array.Copy(want, tw.warpRates, want.Length);
            foreach (CelestialBody b in FlightGlobals.Bodies) Limits(b, want);
        }

        /// <summary>
        /// Rescales a body's warp altitude limits from the rates they were last made for to the given ones, taking each limit as
        /// linear in its rate
        /// </summary>
        private static void Limits(CelestialBody b, float[] rates)
        {
            float[] t = b.timeWarpAltitudeLimits;
            if (t == null || t.Length != rates.Length) return;
            float[] measure = madeFor.TryGetValue(b.bodyName, out float[] made) ? made : stockRates;
            // This compares references. stockRates and fastRates are the only arrays ever passed,
            // so the same array means the limits are already made for these rates.
            if (measure == rates) return;
            // A line is fitted through entries 1 and 7. For example, with limits of 30,000 m at 5×
            // and 6,000,000 m at 100,000×, k = 5,970,000 / 99,995 ≈ 59.7 and from ≈ 29,701. Under
            // the fast rates, entry 1 (10×) then becomes ≈ 30,298 m.
            float k = (t[7] - t[1]) / (measure[7] - measure[1]);
            float from = t[1] - measure[1] * k;
            // A falling or negative line cannot be a real set of limits, so the body is left as it
            // is and is not recorded.
            if (k <= 0 || from < 0) return;
            for (int j = 1; j < t.Length; j++) t[j] = from + rates[j] * k; // j == 0 is left as it is
            // The rates are recorded so the next switch rescales from these rates, not from the
            // stock ones.
            madeFor[b.bodyName] = rates;
        }

        private static void Readout()
        {
            if (!Real) { GUILayout.Label("The worlds are not the real ones (Kopernicus or Real Worlds' configs are missing): nothing is changed."); return; }
            GUILayout.Label("Today in the game: " + RealCalendar.Date(Planetarium.GetUniversalTime(), true, true));
            if (centre != null) GUILayout.Label(Centre.Said(centre.Value));
        }
    }
}
