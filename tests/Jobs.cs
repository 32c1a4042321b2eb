/*
 * Tests of the Real Worlds mod, one class per job it does: settings, real dates, new games
 * starting today, warp, the space centre choice, Jool's look from afar, sites and ground stations,
 * the readout page, position precision, texture loading, city lights and saves. Each class
 * inherits Start, so every test begins on its own game folder with the mod's static state reset
 * and the console caught as Log. StockWorlds passes true to build the Kerbin-sized world instead.
 * A test usually writes a save, steps the game through Host to the main menu and the space centre,
 * then checks Log, files under the game folder or objects under home. NewStart inside a test
 * stands for a restart of the game on the same folder, and Log keeps its text across it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CommNet;
using Keystone;
using KSPTextureLoader.Format;
using RealWorlds;
using UnityEngine;
using Xunit;

public class Settings : Start
{
    [Fact]
    public void SetupRegistersOnceAfreshWhenLostAndKeepsAChoiceForTheNextStart()
    {
        Host.Addons(KSPAddon.Startup.Instantly);
        Mod mod = Kit.Find("Real Worlds");
        Assert.Equal("0.2.0", mod.Version);
        Assert.Equal(new[] { "calendar on", "today on", "warp on", "centre 0 (Tokyo (Haneda, on Tokyo Bay))" }, mod.Settings.Select(s => s.Key + " " + s.Shown));
        Assert.NotNull(mod.Panel);
        // A second Instantly must hand back the same Mod with still four settings, so running the
        // setup again adds no duplicate registration.
        Host.Addons(KSPAddon.Startup.Instantly);
        Assert.Same(mod, Kit.Find("Real Worlds"));
        Assert.Equal(4, mod.Settings.Count);

        Host.Choose("centre", "3");
        // Registers the same name again with version 0.1; the next Instantly must put the mod's
        // own 0.2.0 back in its place.
        Kit.Register("Real Worlds", "0.1", "another's");
        Host.Addons(KSPAddon.Startup.Instantly);
        Assert.Equal("0.2.0", Kit.Find("Real Worlds").Version);

        // NewStart wipes the static state, so centre value 3 read afterwards must have been kept
        // outside it, and the chosen-place file it wrote carries that place's latitude 34.6321.
        NewStart();
        Host.Addons(KSPAddon.Startup.Instantly);
        Assert.Equal(3, ((Choice)Kit.Find("Real Worlds").Settings[3]).Value);
        Assert.Contains("@latitude = 34.6321", File.ReadAllText(game + "/GameData/RealWorlds/Chosen/SpaceCentre.cfg"));
    }
}

public class StockWorlds : Start
{
    /// <summary>
    /// true builds the stock world, whose 600 km radius the mod must recognise as not Earth and
    /// then change nothing.
    /// </summary>
    public StockWorlds() : base(true) { }

    [Fact]
    public void EveryJobLeavesTheStockWorldsAsTheyAre()
    {
        IDateTimeFormatter formatter = KSPUtil.dateTimeFormatter;
        Material far = FlightGlobals.Bodies[1].scaledBody.GetComponent<MeshRenderer>().sharedMaterial;
        WriteSave("UT = 0");
        Host.ToMainMenu();
        SpaceCentre();
        Assert.Equal(0, Planetarium.GetUniversalTime());
        WriteSave("UT = 0", "VESSEL = Ship");
        Host.Save((ScenarioModule)SpaceCentre()[0]);
        Kit.Find("Real Worlds").Draw();

        Assert.Contains("the home world is 600 km across its radius: not the real worlds", Log);
        Assert.Same(formatter, KSPUtil.dateTimeFormatter);
        Assert.Equal(100000f, TimeWarp.fetch.warpRates[7]);
        Assert.Equal(45.29000474, City("Woomerang_Launch_Site").lat);
        Assert.Same(far, FlightGlobals.Bodies[1].scaledBody.GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Contains("The worlds are not the real ones", Log);
        var flatten = City("Woomerang_Launch_Site").GetComponent<PQSMod_FlattenArea>();
        // posNorm still equals the float normalization widened to double, whereas Ground shows
        // that on the real world the mod recomputes it in double and it differs, so the stock
        // flatten area was not touched.
        Assert.Equal((Vector3d)flatten.position.normalized, (Vector3d)Host.Field(flatten, "posNorm"));
        Assert.DoesNotContain("made without Real Worlds", Log);
        // The save held a Ship, yet it gets no warning and no madeWith stamp, since saves on stock
        // worlds are left as they are.
        Assert.DoesNotContain("madeWith", File.ReadAllText(SaveFolder + "persistent.sfs"));
    }
}

public class RealDates : Start
{
    [Fact]
    public void TheClockShowsRealDatesAndEarthDurationsUntilSwitchedOff()
    {
        Host.ToMainMenu();
        IDateTimeFormatter f = KSPUtil.dateTimeFormatter;
        Assert.IsType<RealCalendar>(f);
        // UT 0 is 1 Jan 2000, 11:58:55 UTC, the point every other UT here counts from.
        Assert.Equal("13 Dec 2026, 15:56:21 UTC", f.PrintDate(RealCalendar.UtOf(new DateTime(2026, 12, 13, 15, 56, 21)), true, true));
        Assert.Equal("1 Jan 2000, 11:58:55 UTC", f.PrintDate(0, true, true));
        // Seconds round to the nearest: 0.1 stays at :55 and 0.5 goes up to :56.
        Assert.Equal("2000-01-01 11:58:55", f.PrintDateCompact(0.1, true, true));
        Assert.Equal("2000-01-01 11:58:56", f.PrintDateCompact(0.5, true, true));
        // Durations use Earth years of 365 days: 400 days is 1 year and 400 − 365 = 35 days.
        Assert.Equal("1 Year, 35 Days, 0 Hours, 0 Minutes, 0 Seconds", f.PrintTimeLong(400 * 86400.0));
        Assert.True(GameSettings.KERBIN_TIME);

        Host.Choose("calendar", "false");
        Assert.IsType<KSPUtil.DefaultDateTimeFormatter>(KSPUtil.dateTimeFormatter);
        // Switching back on reinstalls the very same RealCalendar object rather than a new one.
        Host.Choose("calendar", "true");
        Assert.Same(f, KSPUtil.dateTimeFormatter);
    }

    [Fact]
    public void DatesAcrossTheLeapSecondsComeBackAsTheyWent()
    {
        // 23:59:59 on 31 Dec 2016 to midnight is 2 seconds of UT, because the leap second 23:59:60
        // falls between them; the 6 is the decimal precision of the check.
        Assert.Equal(2, RealCalendar.UtOf(new DateTime(2017, 1, 1)) - RealCalendar.UtOf(new DateTime(2016, 12, 31, 23, 59, 59)), 6);
        // Dates just around the leap seconds at the ends of 2005 and 2016 must survive UtOf and
        // then Utc unchanged.
        foreach (var d in new[] { new DateTime(2005, 12, 31, 23, 59, 58), new DateTime(2006, 1, 1), new DateTime(2016, 12, 31, 23, 59, 59), new DateTime(2017, 1, 1, 0, 0, 1) })
            Assert.Equal(d, RealCalendar.Utc(RealCalendar.UtOf(d)));
    }
}

public class NewGames : Start
{
    [Fact]
    public void ANewGameWithOnlySpaceObjectsBeginsToday()
    {
        // A space object is not a craft, so this save at UT 600 still counts as new and gets
        // today's clock, somewhere in the last 60 seconds.
        WriteSave("UT = 600", "VESSEL = SpaceObject");
        Host.ToMainMenu();
        SpaceCentre();
        Assert.InRange(Planetarium.GetUniversalTime(), RealCalendar.UtOf(DateTime.UtcNow) - 60, RealCalendar.UtOf(DateTime.UtcNow));
        Assert.Contains("a new game: its clock set to today, " + RealCalendar.Date(Planetarium.GetUniversalTime(), true, false), Log);
    }

    [Fact]
    public void APlayedGameOrTodaySwitchedOffKeepsItsClock()
    {
        Host.ToMainMenu();
        // UT 601 with no vessels at all keeps its clock, unlike UT 600 with only a space object in
        // the test above.
        WriteSave("UT = 601");
        SpaceCentre();
        Assert.Equal(601, Planetarium.GetUniversalTime());
        // A flag is enough for a save at UT 0 to count as played.
        WriteSave("UT = 0", "VESSEL = SpaceObject", "VESSEL = Flag");
        SpaceCentre();
        Assert.Equal(0, Planetarium.GetUniversalTime());
        Host.Choose("today", "false");
        WriteSave("UT = 0");
        SpaceCentre();
        Assert.Equal(0, Planetarium.GetUniversalTime());
    }
}

public class Warp : Start
{
    [Fact]
    public void WarpGoesToTenMillionTimesAndBack()
    {
        float[] old = (float[])home.timeWarpAltitudeLimits.Clone();
        Host.ToMainMenu();
        // Sets warp index 5 before the scene so the test can see it come back to index 0, the 1x
        // rate.
        TimeWarp.SetRate(5, true);
        SpaceCentre();
        Assert.Equal(new float[] { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000 }, TimeWarp.fetch.warpRates);
        Assert.Equal(0, TimeWarp.CurrentRateIndex);
        // Altitude limits become 20000 + 60 × rate: index 3, 1000x, gives 80,000 m; index 7,
        // 10,000,000x, gives 600,020,000 m, which float only holds to within 100.
        Assert.Equal(20000 + 60 * 1000f, home.timeWarpAltitudeLimits[3], 0.1f);
        Assert.Equal(20000 + 60 * 10000000f, home.timeWarpAltitudeLimits[7], 100f);

        Host.Choose("warp", "false");
        // Switching warp off brings back the stock rates and the earlier limits, to within 1 m.
        Assert.Equal(new float[] { 1, 5, 10, 50, 100, 1000, 10000, 100000 }, TimeWarp.fetch.warpRates);
        for (int i = 0; i < old.Length; i++) Assert.Equal(old[i], home.timeWarpAltitudeLimits[i], 1f);
    }

    [Fact]
    public void LimitsThatFallAreLeftAlone()
    {
        // Limits that do not rise with the index are left exactly as they were, while the rates
        // are still raised.
        float[] falling = { 0, 50000, 40000, 30000, 20000, 10000, 5000, 1000 };
        home.timeWarpAltitudeLimits = (float[])falling.Clone();
        Host.ToMainMenu();
        SpaceCentre();
        Assert.Equal(10000000f, TimeWarp.fetch.warpRates[7]);
        Assert.Equal(falling, home.timeWarpAltitudeLimits);
    }
}

public class Centres : Start
{
    private string Chosen { get { return game + "/GameData/RealWorlds/Chosen/SpaceCentre.cfg"; } }

    [Fact]
    public void TheChosenPlaceIsWrittenAndInUseFromTheNextStart()
    {
        Host.ToMainMenu();
        // No file while the default place is chosen; choosing 0 later removes it again.
        Assert.False(File.Exists(Chosen));
        Host.Choose("centre", "2");
        string file = File.ReadAllText(Chosen);
        Assert.Contains("@latitude = 45.92\n", file);
        Assert.Contains("@longitude = 63.3421\n", file);
        // absoluteOffset is the terrain altitude at the chosen place minus 65, written with one
        // decimal.
        Assert.Contains("@absoluteOffset = " + (home.TerrainAltitude(45.92, 63.3421, true) - 65).ToString("0.0") + "\n", file);
        Assert.Contains("the space centre at Baikonur from the next start of the game", Log);
        Kit.Find("Real Worlds").Draw();
        // Until the next start the page shows both the chosen place and the one still in use.
        Assert.Contains("\nSpace centre: at Baikonur from the next start of the game (now at Tokyo (Haneda, on Tokyo Bay))\n", Log);

        NewStart();
        Host.ToMainMenu();
        Kit.Find("Real Worlds").Draw();
        Assert.Contains("\nSpace centre: Baikonur\n", Log);
        Host.Choose("centre", "0");
        Assert.False(File.Exists(Chosen));
    }

    [Fact]
    public void AnIndexOutOfRangeAndAFileNamingNoPlace()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Chosen));
        // A file naming latitude 1 and longitude 2 matches no known place, so the default, Tokyo,
        // is reported.
        File.WriteAllText(Chosen, "@latitude = 1\n@longitude = 2\n");
        Host.ToMainMenu();
        Assert.Contains("the space centre at Tokyo (Haneda, on Tokyo Bay)\n", Log);
        // 99 is out of range and comes out as Mahia; by the rule above, an offset of −63.0 means
        // the terrain there stands at 2.0.
        Host.Choose("centre", "99");
        Assert.Contains("the space centre at Mahia (New Zealand) from the next start of the game", Log);
        Assert.Contains("@absoluteOffset = -63.0\n", File.ReadAllText(Chosen));
    }
}

public class Jupiter : Start
{
    [Fact]
    public void JoolLooksLikeJupiterFromAfar()
    {
        GameObject jool = FlightGlobals.Bodies[1].scaledBody;
        Material theirs = jool.GetComponent<MeshRenderer>().sharedMaterial;
        Host.ToMainMenu();
        // Both component kinds are gone from Jool's scaled body once the main menu is reached.
        Assert.Empty(jool.GetComponents<MaterialBasedOnGraphicsSetting>());
        Assert.Empty(jool.GetComponents<GasGiantMaterialControls>());
        Material far = jool.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal("Jupiter (Real Worlds)", far.name);
        Assert.Equal("Terrain/Scaled Planet (Simple)", far.shader.name);
        // The new material shares the original texture objects for _MainTex and _BumpMap rather
        // than copies.
        Assert.Same(theirs.GetTexture("_MainTex"), far.GetTexture("_MainTex"));
        Assert.Same(theirs.GetTexture("_BumpMap"), far.GetTexture("_BumpMap"));
    }
}

public class Sites : Start
{
    /// <summary>
    /// Turns a transform's world position into latitude, longitude and altitude on home, to check
    /// where a moved site really stands.
    /// </summary>
    private (double lat, double lon, double alt) Where(Transform t)
    {
        double lat = 0, lon = 0, alt = 0;
        home.GetLatLonAlt(t.position, ref lat, ref lon, ref alt);
        return (lat, lon, alt);
    }

    [Fact]
    public void SitesDressingAndStationsStandAtTheirRealPlaces()
    {
        Host.ToMainMenu();
        SpaceCentre();
        PQSCity2 woomera = City("Woomerang_Launch_Site"), dressing = City("Woomerang_GroundObjects");
        Assert.Equal((-30.97306, 136.47556), (woomera.lat, woomera.lon));
        Assert.Equal(-30.97306, Where(woomera.transform).lat, 4);
        Assert.Equal(136.47556, woomera.launchSite.spawnLon, 4);
        Assert.Equal("Woomera", woomera.launchSite.launchSiteName);
        Assert.Equal(-89.2, City("Desert_Airfield").rotation);
        Assert.Equal((35.42667, -116.89), (City("Harvester Massif").lat, City("Harvester Massif").lon));
        double rad = Math.PI / 180;
        // The dressing keeps its offset from the launch site, as degrees times radius: the stock
        // offset times 600,000 equals the new one times 6,371,000, so the distance in metres is
        // unchanged.
        Assert.Equal((45.28999788 - 45.29000474) * 600000, (dressing.lat - woomera.lat) * 6371000, 6);
        // East–west the same holds once each offset is scaled by the cosine of its latitude.
        Assert.Equal((136.11999719 - 136.11000295) * 600000 * Math.Cos(45.29000474 * rad), (dressing.lon - woomera.lon) * 6371000 * Math.Cos(woomera.lat * rad), 6);

        var flat = woomera.GetComponent<PQSMod_FlattenArea>();
        Assert.Equal((woomera.lat, woomera.lon), (flat.lat, flat.lon));
        // The flatten area moves with the site and flattens to the terrain height at its new
        // place.
        Assert.Equal(home.TerrainAltitude(woomera.lat, woomera.lon, true), flat.flattenTo, 6);
        Assert.Equal("Kourou", KSP.Localization.Localizer.Tags["#autoLOC_6006117"]);

        // Goldstone's station is found under Harvester Massif, and KSC's is the last station under
        // home.
        CommNetHome goldstone = City("Harvester Massif").GetComponentsInChildren<CommNetHome>(true)[0], ksc = home.GetComponentsInChildren<CommNetHome>(true).Last();
        Assert.Equal("Earth: Goldstone", goldstone.displaynodeName);
        Assert.Equal("Earth: Goldstone", ((CommNode)Host.Field(goldstone, "comm")).displayName);
        Assert.Equal(35.42667, (double)Host.Field(goldstone, "lat"), 4);
        Assert.Equal(-116.89, (double)Host.Field(goldstone, "lon"), 4);
        Assert.Equal("Earth: KSC", ksc.displaynodeName);
    }

    [Fact]
    public void StandingCitiesStayAndAStationWithoutANodeKeepsItsPlace()
    {
        Host.ToMainMenu();
        // At the main menu seven cities are given real places but none is moved yet; the space
        // centre moves all seven.
        Assert.Contains("7 given real places, 0 placed there", Log);
        PQSCity2 larkes = City("Larkes");
        var before = larkes.transform.localPosition;
        SpaceCentre();
        Assert.Contains("0 given real places, 7 placed there", Log);
        Assert.NotEqual(before, larkes.transform.localPosition);
        before = larkes.transform.localPosition;
        var spare = new GameObject("spare").AddComponent<CommNetHome>();
        spare.transform.parent = larkes.transform;
        // A frame of the FlightEditorAndKSC addons must not move Larkes again or log a third
        // placement.
        Host.Frames(Host.Addons(KSPAddon.Startup.FlightEditorAndKSC));
        Assert.Equal(before, larkes.transform.localPosition);
        Assert.Equal(2, Regex.Matches(Log, "placed there").Count);
        Assert.Equal("Earth: Island Lagoon", spare.displaynodeName);
        // The added station still gets an Earth name, but its lat field stays 0.0.
        Assert.Equal(0.0, (double)Host.Field(spare, "lat"));
    }
}

public class Readout : Start
{
    [Fact]
    public void ThePageReadsTheDateAndTheSpaceCentre()
    {
        WriteSave("UT = 1e9");
        Host.ToMainMenu();
        SpaceCentre();
        Kit.Find("Real Worlds").Draw();
        // 1e9 s is 11574 days 1 h 46 min 40 s; from 11:58:55 on 1 Jan 2000 that gives 9 Sep 2031,
        // 13:45:35, less the five leap seconds since, so 13:45:30.
        Assert.Contains("Today in the game: 9 Sep 2031, 13:45:30 UTC", Log);
        Assert.Contains("\nSpace centre: Tokyo (Haneda, on Tokyo Bay)", Log);
    }
}

public class Ground : Start
{
    [Fact]
    public void EachCentreIsItsPositionNormalizedInDoublePrecision()
    {
        Host.ToMainMenu();
        SpaceCentre();
        foreach (var m in home.GetComponentsInChildren<PQSMod>(true))
        {
            var position = (Vector3)m.GetType().GetField("position").GetValue(m);
            Assert.Equal(((Vector3d)position).normalized, (Vector3d)Host.Field(m, "posNorm"));
            // posNorm equals the position widened to double then normalized, and differs from
            // normalizing in float first, so it was recomputed in double.
            Assert.NotEqual((Vector3d)position.normalized, (Vector3d)Host.Field(m, "posNorm"));
        }
    }
}

public class Textures : Start
{
    [Fact]
    public void OffWindowsCompressedTexturesAreNotLoadedViaBundles()
    {
        Host.Addons(KSPAddon.Startup.Instantly);
        // After the Instantly addons a .dds texture is not sent through asset bundles.
        Assert.False(DDSLoader.ShouldLoadViaBundle("Earth.dds"));
        Assert.Contains("KSPTextureLoader makes compressed textures directly here", Log);
    }
}

public class Lights : Start
{
    [Fact]
    public void CityLightsTakeTheSurfaceTextureAtMostOnceASecond()
    {
        // sharedMaterials hands back a copy of the array, but its Material objects are the
        // renderer's own, so changes made through it are seen by the addon.
        Material[] mats = home.scaledBody.GetComponent<MeshRenderer>().sharedMaterials;
        var lights = Host.Addons(KSPAddon.Startup.FlightAndKSC);
        Host.Frames(lights);
        Assert.Same(mats[0].GetTexture("_MainTex"), mats[1].GetTexture("_MainTex"));
        var copy = new Texture();
        mats[1].SetTexture("_MainTex", copy);
        // Straight after the last refresh the replaced texture stays: refreshes come at most once
        // a second.
        Host.Call(lights[0], "Update");
        Assert.Same(copy, mats[1].GetTexture("_MainTex"));
        // Sleeping past a second lets the next Update copy the surface texture across again.
        System.Threading.Thread.Sleep(1100);
        Host.Call(lights[0], "Update");
        Assert.Same(mats[0].GetTexture("_MainTex"), mats[1].GetTexture("_MainTex"));
    }
}

public class Saves : Start
{
    /// <summary>
    /// Counts warnings over all of Log, which keeps its text across NewStart.
    /// </summary>
    private int Warnings { get { return Regex.Matches(Log, "This save was made without Real Worlds").Count; } }

    [Fact]
    public void ASaveWithCraftIsKeptWarnedAboutOnceAndStamped()
    {
        WriteSave("UT = 700", "VESSEL = Ship", "VESSEL = Flag");
        string was = File.ReadAllText(SaveFolder + "persistent.sfs");
        Host.ToMainMenu();
        var scene = SpaceCentre();
        Assert.Equal(was, File.ReadAllText(SaveFolder + "persistent (before Real Worlds).sfs"));
        // The Ship counts as 1 craft and the Flag does not; the copy holds the exact text of the
        // save.
        Assert.Contains("has 1 craft: telling the player, a copy kept", Log);
        Host.Save((ScenarioModule)scene[0]);
        Assert.Contains("madeWith = Real Worlds 0.2.0", File.ReadAllText(SaveFolder + "persistent.sfs"));
        // The same unstamped save met again in this start raises no second warning.
        WriteSave(was);
        SpaceCentre();
        Assert.Equal(1, Warnings);
    }

    [Fact]
    public void AnOldCopyStaysAndStampedSavesAndFlagsAreNotWarnedAbout()
    {
        WriteSave("UT = 700", "VESSEL = Ship");
        // An existing copy is not overwritten by the next one.
        File.WriteAllText(SaveFolder + "persistent (before Real Worlds).sfs", "older");
        Host.ToMainMenu();
        SpaceCentre();
        Assert.Equal("older", File.ReadAllText(SaveFolder + "persistent (before Real Worlds).sfs"));
        Assert.Equal(1, Warnings);

        NewStart();
        Host.ToMainMenu();
        // A stamped save with a Ship, then one holding only a flag and a space object, both pass
        // without a warning.
        WriteSave("UT = 700", "VESSEL = Ship", "madeWith = Real Worlds 0.2.0");
        SpaceCentre();
        WriteSave("UT = 700", "VESSEL = Flag", "VESSEL = SpaceObject");
        SpaceCentre();
        Assert.Equal(1, Warnings);
    }
}
