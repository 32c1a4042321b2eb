using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RealWorlds;
using UnityEngine;
using Xunit;

// The game's static state is shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the game afresh, on a game folder of its own and the example's world (Earth, or Kerbin's size with
/// stock), and catches the log.
/// </summary>
public abstract class Start : IDisposable
{
    protected readonly string game = Path.Combine(Path.GetTempPath(), "real-worlds-" + Guid.NewGuid().ToString("N"));
    protected CelestialBody home;
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    protected Start(bool stock = false)
    {
        NewStart(stock);
        Console.SetOut(log);
    }

    /// <summary>A new start of the game: the mod's static state as loading it leaves it, and the world made anew.</summary>
    protected void NewStart(bool stock = false)
    {
        foreach (var t in typeof(Worlds).Assembly.GetTypes())
        {
            foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsLiteral) f.SetValue(null, null);
            t.TypeInitializer?.Invoke(null, null);
        }
        home = Host.Build(game, stock);
    }

    protected string Log { get { return log.ToString(); } }
    protected string SaveFolder { get { return game + "/saves/test/"; } }
    protected PQSCity2 City(string name) { return home.GetComponentsInChildren<PQSCity2>(true).First(c => c.name == name || c.objectName == name); }
    protected List<MonoBehaviour> SpaceCentre() { return Host.SpaceCentre(home, "test"); }

    protected void WriteSave(params string[] lines)
    {
        Directory.CreateDirectory(SaveFolder);
        File.WriteAllLines(SaveFolder + "persistent.sfs", lines);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        if (Directory.Exists(game)) Directory.Delete(game, true);
    }
}
