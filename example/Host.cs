// The example: plays the game's part, since the game can't be had. On the stand-ins of stubs/ it makes a small
// solar system, starts the mod's classes in the game's order, sets the mod's page as the player would there and
// shows what the mod did:
//   dotnet run --project example -- GAME SAVE [stock] [key=value ...]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using CommNet;
using Keystone;
using KSP.Localization;
using RealWorlds;
using UnityEngine;

/// <summary>
/// Host runs everything through static state that Build resets and fills (KSPUtil, HighLogic,
/// PSystemSetup, TimeWarp, Planetarium, FlightGlobals). Build therefore has to run before
/// ToMainMenu, SpaceCentre, Choose or Save, and Main keeps that order.
/// </summary>
public static class Host
{
    /// <summary>
    /// Addons and Load pick the mod's classes out of this array by their attribute, so every type
    /// in the assembly that holds Worlds is a candidate.
    /// </summary>
    private static readonly Type[] mod = typeof(Worlds).Assembly.GetTypes();
    // the shaders the game has
    private static readonly Shader rim = new Shader("Terrain/Scaled Planet (RimAerial)"), simple = new Shader("Terrain/Scaled Planet (Simple)"),
        lights = new Shader("EVE/PlanetCityLight");
    /// <summary>
    /// NonPublic lets Call and Field reach private Start, Update and Reset methods and private
    /// fields such as posNorm and lat. Without Static, static members of those names are not found.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static void Main(string[] args)
    {
        if (args.Length < 2) { Console.WriteLine("usage: example GAME SAVE [stock] [key=value ...]"); return; }
        // "stock" is looked for among all the arguments, GAME and SAVE included. It gives a
        // Kerbin-sized home world named Kerbin instead of Earth.
        CelestialBody home = Build(args[0], args.Contains("stock"));
        Console.WriteLine("== the game starts, up to its main menu");
        ToMainMenu();
        Console.WriteLine("== the space centre");
        var scene = SpaceCentre(home, args[1]);
        Console.WriteLine("== the mod's page");
        // Each key=value argument is split at every '=' and only the first two pieces are used, so
        // "a=b=c" sets a to b. A key that the page lacks makes First throw. These run only after
        // the scene's frames, as a player's choices would.
        foreach (var set in args.Skip(2).Where(a => a.Contains('=')).Select(a => a.Split('='))) Choose(set[0], set[1]);
        Kit.Find("Real Worlds").Draw();
        Console.WriteLine("== what the game shows");
        Show(home);
        Save((ScenarioModule)scene[0]);
    }

    /// <summary>The game's start: its Instantly classes, then the main menu's.</summary>
    public static void ToMainMenu()
    {
        Addons(KSPAddon.Startup.Instantly);
        Frames(Addons(KSPAddon.Startup.MainMenu));
    }

    /// <summary>The space centre: the save is loaded, the home terrain starts, then the scene runs, the mod's scenario first.</summary>
    public static List<MonoBehaviour> SpaceCentre(CelestialBody home, string save)
    {
        // Loading first puts the scenario at scene[0], which Main hands to Save, and it runs
        // OnLoad before the terrain starts or any space-centre addon wakes.
        var scene = new List<MonoBehaviour> { Load(save) };
        // The terrain mods and ground stations are set up before the scene's addons are made, so
        // those addons find them already started.
        StartSphere(home);
        scene.AddRange(Addons(KSPAddon.Startup.FlightAndKSC, KSPAddon.Startup.FlightEditorAndKSC));
        Frames(scene);
        return scene;
    }

    /// <summary>A setting of the mod's page, set as the player does there.</summary>
    public static void Choose(string key, string value) { Kit.Find("Real Worlds").Settings.First(s => s.Key == key).Set(value); }

    /// <summary>The game on its folder: the home world (Earth, or Kerbin's size without the real worlds' configs) with its cities, Jool and Saturn.</summary>
    public static CelestialBody Build(string game, bool stock)
    {
        KSPUtil.ApplicationRootPath = Path.GetFullPath(game) + "/";
        KSPUtil.dateTimeFormatter = new KSPUtil.DefaultDateTimeFormatter();
        Localizer.Tags = new Dictionary<string, string>();
        PSystemSetup.Instance = new PSystemSetup();
        TimeWarp.fetch = new TimeWarp();
        TimeWarp.SetRate(0, true);
        Planetarium.fetch = new Planetarium();
        Planetarium.SetUniversalTime(0);
        HighLogic.CurrentGame = null;
        HighLogic.LoadedSceneHasPlanetarium = false;

        CelestialBody home = Body(stock ? "Kerbin" : "Earth", stock ? 600000 : 6371000);
        home.isHomeWorld = true;
        var cityLights = new Material(lights) { name = "city lights" };
        cityLights.SetTexture("_MainTex", new Texture { name = "EVE's copy of the surface" });
        var surface = home.scaledBody.GetComponent<MeshRenderer>();
        // The lights material goes after Body's single rim material, so Show finds it at
        // sharedMaterials[1].
        surface.sharedMaterials = surface.sharedMaterials.Append(cityLights).ToArray();
        home.pqsController = new GameObject(home.bodyName).AddComponent<PQS>();
        PQS pqs = home.pqsController;
        pqs.transform.parent = home.transform;
        pqs.radius = home.Radius;
        // With this relief the stub's ground lies at the radius plus 2000 times the sine of the
        // latitude. Woomerang at 45.29° is about 1421 m above the radius, and the Desert site at
        // -6.56° is about 228 m below it.
        pqs.relief = 2000;
        PQSCity2 woomerang = City(home, pqs.transform, "Woomerang_Launch_Site", 45.29000474, 136.11000295);
        // The flatten area copies the city's lat, lon and local position, so after OnSetup its
        // posNorm points at the city.
        Flatten(woomerang.gameObject.AddComponent<PQSMod_FlattenArea>(), woomerang);
        Site(woomerang, "Woomerang Launch Site");
        City(home, pqs.transform, "Woomerang_GroundObjects", 45.28999788, 136.11999719);
        PQSCity2 desert = City(home, pqs.transform, "Desert_Launch_Site", -6.56000037, -143.94999942);
        Site(desert, "Desert Launch Site");
        Station(desert.transform, "Desert");
        City(home, pqs.transform, "Desert_Airfield", -6.6, -144.0);
        Station(City(home, pqs.transform, "Larkes", 40.2, 120.1).transform, "Larkes");
        // Both dishes share the object name CommNetDish. Only objectName, which Show prints in
        // brackets, tells them apart.
        Station(City(home, pqs.transform, "CommNetDish", 1.2, -89.6, "Harvester Massif").transform, "Harvester Massif");
        Station(City(home, pqs.transform, "CommNetDish", 20.0, -12.0, "Nye Island").transform, "Nye Island");
        // This station hangs from the terrain itself at exactly the radius, not at the ground
        // height. At -0.1° latitude the ground is about 3.5 m below it.
        Station(pqs.transform, "KSC").transform.localPosition = home.GetRelSurfaceNVector(-0.1, -74.6) * home.Radius;
        var decal = new GameObject("Decal");
        decal.transform.parent = pqs.transform;
        decal.AddComponent<PQSMod_MapDecal>().position = new Vector3(1e6f, 2e6f, 3e6f);
        decal.AddComponent<PQSMod_MapDecalTangent>().position = new Vector3(-3e6f, 1e6f, 2e6f);
        // Three terrain mods share one object, each with a raw position that OnSetup normalises;
        // (1e6, 2e6, 3e6) becomes about (0.2673, 0.5345, 0.8018).
        decal.AddComponent<PQSMod_FlattenAreaTangential>().position = new Vector3(2e6f, -1e6f, 5e6f);

        CelestialBody jool = Body("Jool", 6000000);
        jool.scaledBody.AddComponent<MaterialBasedOnGraphicsSetting>();
        jool.scaledBody.AddComponent<GasGiantMaterialControls>();
        // Show reads Jool as Bodies[1], so this order matters.
        FlightGlobals.Bodies = new List<CelestialBody> { home, jool, Body("Saturn", 58232000) };
        return home;
    }

    private static CelestialBody Body(string name, double radius)
    {
        var body = new GameObject(name).AddComponent<CelestialBody>();
        body.bodyName = name;
        body.Radius = radius;
        // There are eight limits, one for each of the eight rates in TimeWarp.warpRates, and Show
        // prints both lists.
        body.timeWarpAltitudeLimits = new float[] { 0, 20300, 20600, 23000, 26000, 80000, 620000, 6020000 }; // 20 km and 60 m a time the rate
        body.scaledBody = new GameObject(name + " (scaled)");
        var m = new Material(rim) { name = name };
        m.SetTexture("_MainTex", new Texture { name = name + " colours" });
        m.SetTexture("_BumpMap", new Texture { name = name + " normals" });
        body.scaledBody.AddComponent<MeshRenderer>().sharedMaterials = new[] { m };
        return body;
    }

    /// <summary>
    /// The body's pqsController must already be set, because the height comes from it. The city
    /// sits at its unit vector times radius + relief·y of that vector, in the terrain's local
    /// space.
    /// </summary>
    private static PQSCity2 City(CelestialBody body, Transform under, string name, double lat, double lon, string objectName = null)
    {
        var c = new GameObject(name).AddComponent<PQSCity2>();
        c.transform.parent = under;
        c.lat = lat;
        c.lon = lon;
        c.objectName = objectName;
        c.sphere = body.pqsController;
        Vector3d n = body.GetRelSurfaceNVector(lat, lon);
        c.transform.localPosition = n * c.sphere.GetSurfaceHeight(n);
        return c;
    }

    private static void Flatten(PQSMod_FlattenArea f, PQSCity2 c)
    {
        f.useLatLon = true;
        f.lat = c.lat;
        f.lon = c.lon;
        f.position = c.transform.localPosition;
    }

    /// <summary>
    /// The spawn point is worked out from where the city stands now, so City must already have
    /// placed it under a CelestialBody. The site joins the list that Show walks.
    /// </summary>
    private static void Site(PQSCity2 c, string shown)
    {
        c.launchSite = new LaunchSite { name = c.name, launchSiteName = shown, pqsCity2 = c };
        c.launchSite.SetSpawnPointsLatLonAlt();
        PSystemSetup.Instance.LaunchSites.Add(c.launchSite);
    }

    private static CommNetHome Station(Transform under, string name)
    {
        var s = new GameObject(name).AddComponent<CommNetHome>();
        s.transform.parent = under;
        s.displaynodeName = name;
        return s;
    }

    /// <summary>Makes the mod's KSPAddon classes of these startups, each on an object of its own (Awake runs then).</summary>
    public static List<MonoBehaviour> Addons(params KSPAddon.Startup[] at)
    {
        // The once flag is not looked at. Each matching class gets an object of its own named
        // after it, in GetTypes order.
        return mod.Where(t => t.GetCustomAttribute<KSPAddon>() is KSPAddon a && at.Contains(a.startup))
            .Select(t => (MonoBehaviour)new GameObject(t.Name).AddComponent(t)).ToList();
    }

    /// <summary>The engine's frames: each Start, then a frame at a time each coroutine steps and each Update runs, until no coroutine is left.</summary>
    public static void Frames(List<MonoBehaviour> scene)
    {
        // Start is called by reflection. One that returns an IEnumerator becomes a coroutine; a
        // void one gives null and is dropped.
        var running = scene.Select(b => Call(b, "Start") as IEnumerator).Where(e => e != null).ToList();
        // The loop runs at least one frame, so every Update runs once even with no coroutine. What
        // a coroutine yields is ignored, so any wait lasts one frame: a Start that yields twice
        // gives three frames and three rounds of Update. A coroutine that never ends never ends
        // the loop.
        do
        {
            running.RemoveAll(e => !e.MoveNext());
            foreach (var b in scene) Call(b, "Update");
        } while (running.Count > 0);
    }

    /// <summary>
    /// Gives null when the type has no such method, so a missing Start or Update is skipped. Only
    /// parameterless methods can be called, and two methods of the same name make GetMethod throw.
    /// </summary>
    public static object Call(object o, string method) { return o.GetType().GetMethod(method, Any)?.Invoke(o, null); }
    /// <summary>
    /// GetField sees only the object's own type, not private fields of its bases. A missing field
    /// throws on GetValue.
    /// </summary>
    public static object Field(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }

    /// <summary>The home world's terrain starts: each of its mods is set up, then the ground stations' network.</summary>
    public static void StartSphere(CelestialBody home)
    {
        // Inactive children are included. Every mod's OnSetup runs before isStarted is set.
        // Stations are searched from the body, so the KSC station under the terrain is reached
        // too.
        foreach (var m in home.pqsController.GetComponentsInChildren<PQSMod>(true)) m.OnSetup();
        home.pqsController.isStarted = true;
        foreach (var s in home.GetComponentsInChildren<CommNetHome>(true)) Call(s, "Start");
    }

    private static string SaveFile { get { return KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder + "/persistent.sfs"; } }

    /// <summary>
    /// Loads the save as the game does, from its plain stand-in file of "name = value" lines: UT, a VESSEL line with
    /// each craft's type, and the mod's scenario's values; no file is a new game. The scenario is made and loaded.
    /// </summary>
    private static ScenarioModule Load(string save)
    {
        HighLogic.SaveFolder = save;
        HighLogic.CurrentGame = new Game();
        HighLogic.LoadedSceneHasPlanetarium = true;
        var node = new ConfigNode();
        // Lines without " = " are skipped, and the name is the text before the first " = ". UT
        // goes to the planetarium, and each VESSEL line adds a craft of that type (an unknown name
        // throws). Anything else goes into the node, where a repeated name keeps only its last
        // value. With no file the node stays empty.
        if (File.Exists(SaveFile))
            foreach (var line in File.ReadAllLines(SaveFile).Where(l => l.Contains(" = ")))
            {
                int at = line.IndexOf(" = ");
                string name = line.Substring(0, at), value = line.Substring(at + 3);
                if (name == "UT") Planetarium.SetUniversalTime(double.Parse(value, CultureInfo.InvariantCulture));
                else if (name == "VESSEL") HighLogic.CurrentGame.flightState.protoVessels.Add(new ProtoVessel { vesselType = (VesselType)Enum.Parse(typeof(VesselType), value) });
                else node.SetValue(name, value, true);
            }
        // The first type in the mod that has KSPScenario is made.
        var scenario = (ScenarioModule)new GameObject("scenario").AddComponent(mod.First(t => t.GetCustomAttribute<KSPScenario>() != null));
        scenario.OnLoad(node);
        return scenario;
    }

    public static void Save(ScenarioModule scenario)
    {
        var node = new ConfigNode();
        scenario.OnSave(node);
        Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
        // UT is written with "R" so that it reads back exactly. The file is overwritten and holds
        // only what OnSave put in the node, so a loaded value the scenario does not write back is
        // lost.
        File.WriteAllText(SaveFile, "UT = " + Planetarium.GetUniversalTime().ToString("R", CultureInfo.InvariantCulture) + "\n"
            + string.Concat(HighLogic.CurrentGame.flightState.protoVessels.Select(v => "VESSEL = " + v.vesselType + "\n")) + node);
    }

    private static void Show(CelestialBody home)
    {
        // The formatter is fetched here, after the mod has run, so it is whichever one is set
        // then. With the stub's own formatter and Kerbin time, 400 Earth days (34,560,000 s) print
        // as 3 Years, 322 Days, 0 Hours, 0 Minutes, 0 Seconds.
        IDateTimeFormatter f = KSPUtil.dateTimeFormatter;
        double ut = Planetarium.GetUniversalTime();
        Console.WriteLine("date: " + f.PrintDate(ut, true, true) + "; 400 days of 24 hours: " + f.PrintTimeLong(400 * 86400.0));
        Console.WriteLine("time warp: " + string.Join(", ", TimeWarp.fetch.warpRates) + "; " + home.bodyName + "'s limits: " + string.Join(", ", home.timeWarpAltitudeLimits));
        foreach (var c in home.GetComponentsInChildren<PQSCity2>(true))
            Console.WriteLine("city " + c.name + (c.objectName != null ? " (" + c.objectName + ")" : "") + " at " + c.lat.ToString("0.0000") + ", " + c.lon.ToString("0.0000") + ", turned " + c.rotation);
        foreach (var s in PSystemSetup.Instance.LaunchSites)
            Console.WriteLine("launch site " + s.launchSiteName + ": spawn point at " + s.spawnLat.ToString("0.0000") + ", " + s.spawnLon.ToString("0.0000"));
        foreach (var s in home.GetComponentsInChildren<CommNetHome>(true))
            Console.WriteLine("ground station " + s.displaynodeName + ": node at " + ((double)Field(s, "lat")).ToString("0.0000") + ", " + ((double)Field(s, "lon")).ToString("0.0000"));
        foreach (var m in home.GetComponentsInChildren<PQSMod>(true))
        {
            var n = (Vector3d)Field(m, "posNorm");
            Console.WriteLine(m.GetType().Name + " on " + m.name + ": posNorm " + n.x.ToString("R") + ", " + n.y.ToString("R") + ", " + n.z.ToString("R"));
        }
        Material far = FlightGlobals.Bodies[1].scaledBody.GetComponent<MeshRenderer>().sharedMaterial;
        Console.WriteLine("Jool's far look: " + far.name + " on " + far.shader.name + ", " + far.GetTexture("_MainTex").name + ", " + far.GetTexture("_BumpMap").name);
        Console.WriteLine("city lights: " + home.scaledBody.GetComponent<MeshRenderer>().sharedMaterials[1].GetTexture("_MainTex").name);
    }
}
