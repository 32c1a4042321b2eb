// Stand-in for the game itself, Kerbal Space Program: not the game, only the members that Real Worlds, its
// example and its tests use, each doing the plain work that the mod's code needs in order to run and be seen.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// Only four startups exist here; the game's enum has more, such as EveryScene.
    /// </summary>
    public enum Startup { Instantly, MainMenu, FlightAndKSC, FlightEditorAndKSC }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

/// <summary>
/// The game's enum has other options besides AddToAllGames.
/// </summary>
public enum ScenarioCreationOptions { AddToAllGames }
/// <summary>
/// The game has more scenes, such as LOADING and SETTINGS.
/// </summary>
public enum GameScenes { MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public readonly ScenarioCreationOptions createOptions;
    public readonly GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; this.tgtScenes = tgtScenes; }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

/// <summary>A node's values, by name, in the order they were first set.</summary>
public class ConfigNode
{
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

    public bool HasValue(string name) { return values.Exists(v => v.Key == name); }
    public string GetValue(string name) { return values.Find(v => v.Key == name).Value; }

    public bool SetValue(string name, string value, bool createIfNotFound = false)
    {
        int i = values.FindIndex(v => v.Key == name);
        if (i < 0 && !createIfNotFound) return false;
        if (i < 0) values.Add(new KeyValuePair<string, string>(name, value));
        else values[i] = new KeyValuePair<string, string>(name, value);
        return true;
    }

    /// <summary>One "name = value" line a value.</summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var v in values) sb.Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        return sb.ToString();
    }
}

public enum VesselType { Debris, SpaceObject, Ship, Flag }
public class ProtoVessel { public VesselType vesselType; }
public class FlightState { public List<ProtoVessel> protoVessels = new List<ProtoVessel>(); }
public class Game { public FlightState flightState = new FlightState(); }
public class UISkinDef { }

public static class HighLogic
{
    public static Game CurrentGame;
    public static string SaveFolder;
    public static bool LoadedSceneHasPlanetarium;
    public static UISkinDef UISkin = new UISkinDef();
}

public static class GameSettings
{
    /// <summary>Whether the game counts Kerbin days (6 hours) and years (426 days), as it does by default.</summary>
    public static bool KERBIN_TIME = true;
}

public interface IDateTimeFormatter
{
    string PrintTimeLong(double time);
    string PrintTimeStamp(double time, bool days = false, bool years = false);
    string PrintTimeStampCompact(double time, bool days = false, bool years = false);
    string PrintTime(double time, int valuesOfInterest, bool explicitPositive);
    string PrintTime(double time, int valuesOfInterest, bool explicitPositive, bool logEnglish);
    string PrintTimeCompact(double time, bool explicitPositive);
    string PrintDateDelta(double time, bool includeTime, bool includeSeconds, bool useAbs);
    string PrintDateDeltaCompact(double time, bool includeTime, bool includeSeconds, bool useAbs);
    string PrintDateDeltaCompact(double time, bool includeTime, bool includeSeconds, bool useAbs, int interestedPlaces);
    string PrintDate(double time, bool includeTime, bool includeSeconds = false);
    string PrintDateNew(double time, bool includeTime);
    string PrintDateCompact(double time, bool includeTime, bool includeSeconds = false);
    int Minute { get; }
    int Hour { get; }
    int Day { get; }
    int Year { get; }
}

public static class KSPUtil
{
    /// <summary>The game folder, ending in "/".</summary>
    public static string ApplicationRootPath = "";
    public static IDateTimeFormatter dateTimeFormatter = new DefaultDateTimeFormatter();

    /// <summary>The game's own formatter: dates from Year 1, Day 1; Kerbin days and years while GameSettings.KERBIN_TIME is set, else Earth's.</summary>
    public class DefaultDateTimeFormatter : IDateTimeFormatter
    {
        private static readonly string[] shortUnits = { "y", "d", "h", "m", "s" };
        private static readonly string[] longUnits = { "Year", "Day", "Hour", "Minute", "Second" };

        public int Minute { get { return 60; } }
        public int Hour { get { return 3600; } }
        public int Day { get { return GameSettings.KERBIN_TIME ? 6 * Hour : 24 * Hour; } }
        public int Year { get { return GameSettings.KERBIN_TIME ? 426 * Day : 365 * Day; } }

        /// <summary>The years, days, hours, minutes and seconds of a time.</summary>
        private long[] Split(double time)
        {
            long s = (long)Math.Floor(Math.Abs(time));
            return new[] { s / Year, s % Year / Day, s % Day / Hour, s % Hour / Minute, s % Minute };
        }

        private static string Sign(double time, bool explicitPositive) { return time < 0 ? "-" : explicitPositive ? "+" : ""; }

        /// <summary>At most `places` units down to the unit at `last`, from the largest that is not nought: "1 Year, 2 Days" or "1y, 2d".</summary>
        private string Units(double time, int places, bool full, int last)
        {
            long[] v = Split(time);
            var parts = new List<string>();
            for (int i = 0; i <= last && parts.Count < places; i++)
                if (v[i] != 0 || parts.Count > 0 || i == last)
                    parts.Add(full ? v[i] + " " + longUnits[i] + (v[i] == 1 ? "" : "s") : v[i] + shortUnits[i]);
            return string.Join(", ", parts);
        }

        private string Clock(double time, bool seconds)
        {
            long[] v = Split(time);
            return v[2].ToString("00") + ":" + v[3].ToString("00") + (seconds ? ":" + v[4].ToString("00") : "");
        }

        private static int Last(bool includeTime, bool includeSeconds) { return includeTime ? includeSeconds ? 4 : 3 : 1; }

        public string PrintTimeLong(double time) { return Units(time, 5, true, 4); }
        public string PrintTimeStamp(double time, bool days = false, bool years = false)
        {
            long[] v = Split(time);
            return (years ? "Year " + v[0] + ", " : "") + (days ? "Day " + v[1] + " - " : "") + Clock(time, true);
        }
        public string PrintTimeStampCompact(double time, bool days = false, bool years = false)
        {
            long[] v = Split(time);
            return (years ? v[0] + "y, " : "") + (days ? v[1] + "d, " : "") + Clock(time, true);
        }
        public string PrintTime(double time, int valuesOfInterest, bool explicitPositive) { return Sign(time, explicitPositive) + Units(time, valuesOfInterest, false, 4); }
        public string PrintTime(double time, int valuesOfInterest, bool explicitPositive, bool logEnglish) { return PrintTime(time, valuesOfInterest, explicitPositive); }
        public string PrintTimeCompact(double time, bool explicitPositive)
        {
            long[] v = Split(time);
            return Sign(time, explicitPositive) + (v[0] * (Year / Day) + v[1]) + "d, " + Clock(time, true);
        }
        public string PrintDateDelta(double time, bool includeTime, bool includeSeconds, bool useAbs)
        {
            return (useAbs ? "" : Sign(time, false)) + Units(time, 5, true, Last(includeTime, includeSeconds));
        }
        public string PrintDateDeltaCompact(double time, bool includeTime, bool includeSeconds, bool useAbs)
        {
            return PrintDateDeltaCompact(time, includeTime, includeSeconds, useAbs, 5);
        }
        public string PrintDateDeltaCompact(double time, bool includeTime, bool includeSeconds, bool useAbs, int interestedPlaces)
        {
            return (useAbs ? "" : Sign(time, false)) + Units(time, interestedPlaces, false, Last(includeTime, includeSeconds));
        }
        public string PrintDate(double time, bool includeTime, bool includeSeconds = false)
        {
            long[] v = Split(time);
            return "Year " + (v[0] + 1) + ", Day " + (v[1] + 1) + (includeTime ? " - " + Clock(time, includeSeconds) : "");
        }
        public string PrintDateNew(double time, bool includeTime) { return PrintDate(time, includeTime, true); }
        public string PrintDateCompact(double time, bool includeTime, bool includeSeconds = false)
        {
            long[] v = Split(time);
            return "Y" + (v[0] + 1) + ", D" + (v[1] + 1).ToString("00") + (includeTime ? ", " + Clock(time, includeSeconds) : "");
        }
    }
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public double magnitude { get { return Math.Sqrt(sqrMagnitude); } }
    public Vector3d normalized { get { double m = magnitude; return m > 0 ? this * (1 / m) : this; } }
    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
}

public class Planetarium
{
    public static Planetarium fetch;
    private static double universalTime;
    public static double GetUniversalTime() { return universalTime; }
    public static void SetUniversalTime(double ut) { universalTime = ut; }

    /// <summary>A frame's three axes, in the body's own axes: Y is the pole, and longitude 0 lies along X.</summary>
    public struct CelestialFrame
    {
        public Vector3d X, Y, Z;

        /// <summary>The frame turned by A degrees about the pole, then B about X, then C about the pole.</summary>
        public static void SetFrame(double A, double B, double C, ref CelestialFrame frame)
        {
            frame.X = Pole(Tilt(Pole(new Vector3d(1, 0, 0), A), B), C);
            frame.Y = Pole(Tilt(Pole(new Vector3d(0, 1, 0), A), B), C);
            frame.Z = Pole(Tilt(Pole(new Vector3d(0, 0, 1), A), B), C);
        }

        private static Vector3d Pole(Vector3d v, double degrees)
        {
            double r = degrees * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
            return new Vector3d(v.x * c - v.z * s, v.y, v.x * s + v.z * c);
        }

        private static Vector3d Tilt(Vector3d v, double degrees)
        {
            double r = degrees * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
            return new Vector3d(v.x, v.y * c - v.z * s, v.y * s + v.z * c);
        }
    }
}

public static class LatLon
{
    /// <summary>The unit vector at a latitude and longitude: (cos lat cos lon, sin lat, cos lat sin lon) in the frame's axes.</summary>
    public static Vector3d GetSurfaceNVector(Planetarium.CelestialFrame frame, double lat, double lon)
    {
        double a = lat * Math.PI / 180, o = lon * Math.PI / 180;
        return frame.X * (Math.Cos(a) * Math.Cos(o)) + frame.Y * Math.Sin(a) + frame.Z * (Math.Cos(a) * Math.Sin(o));
    }
}

public class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static TimeWarp fetch;
    public float[] warpRates = { 1, 5, 10, 50, 100, 1000, 10000, 100000 };
    public static int CurrentRateIndex { get; private set; }
    public static Modes WarpMode = Modes.HIGH;
    /// <summary>
    /// This stub only stores the index, ignoring instant and postScreenMessage. In the game,
    /// postScreenMessage shows the new rate on screen.
    /// </summary>
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage = true) { CurrentRateIndex = rateIndex; }
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static CelestialBody GetHomeBody() { return Bodies.Find(b => b.isHomeWorld); }
}

/// <summary>A body that does not turn: its own axes are the world's, from its centre.</summary>
public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    public bool isHomeWorld;
    public PQS pqsController;
    public GameObject scaledBody;
    public float[] timeWarpAltitudeLimits;

    public Vector3d GetRelSurfaceNVector(double lat, double lon)
    {
        var frame = default(Planetarium.CelestialFrame);
        Planetarium.CelestialFrame.SetFrame(0, 0, 0, ref frame);
        return LatLon.GetSurfaceNVector(frame, lat, lon);
    }

    /// <summary>The terrain's height above the radius, never below the sea unless allowNegative.</summary>
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false)
    {
        double h = pqsController.GetSurfaceHeight(GetRelSurfaceNVector(lat, lon)) - Radius;
        return allowNegative ? h : Math.Max(h, 0);
    }

    public void GetLatLonAlt(Vector3d worldPosition, ref double lat, ref double lon, ref double alt)
    {
        Vector3d r = worldPosition - transform.position;
        lat = Math.Asin(r.y / r.magnitude) * 180 / Math.PI;
        lon = Math.Atan2(r.z, r.x) * 180 / Math.PI;
        alt = r.magnitude - Radius;
    }
}

/// <summary>A body's terrain sphere. Its ground is plain: it rises by `relief` metres from the equator to the north pole and sinks as much to the south.</summary>
public class PQS : MonoBehaviour
{
    public double radius;
    public double relief;
    public bool isStarted;

    public double GetSurfaceHeight(Vector3d radialVector) { return GetSurfaceHeight(radialVector, false); }
    private double GetSurfaceHeight(Vector3d radialVector, bool overrideQuadBuildCheck) { return radius + relief * radialVector.normalized.y; }
}

public class PQSMod : MonoBehaviour
{
    public bool modEnabled = true;
    public virtual void OnSetup() { }
}

// Each works out its centre the game's way, in single precision; the mod patches each OnSetup, so none is inlined.
public class PQSMod_FlattenArea : PQSMod
{
    public bool useLatLon;
    public double lat, lon, flattenTo;
    public Vector3 position;
    private Vector3d posNorm;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSetup() { posNorm = position.normalized; }
}

public class PQSMod_FlattenAreaTangential : PQSMod
{
    public Vector3 position;
    private Vector3d posNorm;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSetup() { posNorm = position.normalized; }
}

public class PQSMod_MapDecal : PQSMod
{
    public Vector3 position;
    private Vector3d posNorm;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSetup() { posNorm = position.normalized; }
}

public class PQSMod_MapDecalTangent : PQSMod
{
    public Vector3 position;
    private Vector3d posNorm;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSetup() { posNorm = position.normalized; }
}

public class PQSCity2 : MonoBehaviour
{
    public double lat, lon, alt, rotation;
    public string objectName;
    public bool snapToSurface = true;
    public double snapHeightOffset;
    public bool baseRotFacesNorthPole;
    public Vector3 up = Vector3.up;
    public PQS sphere;
    public LaunchSite launchSite;
    private bool positioningCompleted = true; // the mod reaches it, and Reset, through reflection

    /// <summary>The city is to be positioned afresh.</summary>
    private void Reset() { positioningCompleted = false; }
}

public class LaunchSite
{
    public string name;
    public string launchSiteName;
    public PQSCity2 pqsCity2;
    public double spawnLat, spawnLon, spawnAlt;

    /// <summary>Its spawn point, from where its city stands.</summary>
    public void SetSpawnPointsLatLonAlt()
    {
        pqsCity2.GetComponentInParent<CelestialBody>().GetLatLonAlt(pqsCity2.transform.position, ref spawnLat, ref spawnLon, ref spawnAlt);
    }
}

public class PSystemSetup
{
    public static PSystemSetup Instance;
    public List<LaunchSite> LaunchSites = new List<LaunchSite>();
}

namespace KSP.Localization
{
    public static class Localizer
    {
        public static Dictionary<string, string> Tags = new Dictionary<string, string>();
    }
}

namespace CommNet
{
    public class CommNode { public string displayName; }

    public class CommNetHome : MonoBehaviour
    {
        public string displaynodeName;
        public Transform nodeTransform;
        private CommNode comm;
        private double lat, lon, alt; // the mod writes these through reflection

        /// <summary>The network makes the station's node as it starts.</summary>
        private void Start() { comm = new CommNode { displayName = displaynodeName }; }
    }
}

public class MaterialBasedOnGraphicsSetting : MonoBehaviour { }
public class GasGiantMaterialControls : MonoBehaviour { }

public class PopupDialog : MonoBehaviour
{
    /// <summary>Shows the dialog: its title and message on standard output.</summary>
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, string dialogName, string title, string message,
        string buttonMessage, bool persistAcrossScenes, UISkinDef skin, bool isModal = true, string titleExtra = "")
    {
        Console.WriteLine("[" + title + "] " + message + " [" + buttonMessage + "]");
        return new GameObject(dialogName).AddComponent<PopupDialog>();
    }
}
