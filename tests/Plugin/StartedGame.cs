using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using JALTANIX.Host;
using UnityEngine;
using Xunit;

/// <summary>
/// The game as the host starts it, once for every test that needs it: the plug-in loaded by the chainloader, the
/// first scene and its pre-connect frames, then a FishNet host session with the local player. It records the
/// BepInEx lines and the exceptions that escape Unity's callbacks.
/// </summary>
public sealed class StartedGame : ILogListener, IDisposable
{
    public readonly List<LogEventArgs> Lines = new List<LogEventArgs>();
    public readonly List<string> Escaped = new List<string>();
    public readonly int Plugins;
    // What the start itself logged and let escape, before any test ran.
    public readonly LogEventArgs[] StartLines;
    public readonly string[] StartEscaped;
    public Player Player { get; }

    public StartedGame()
    {
        BepInEx.Logging.Logger.Listeners.Add(this);
        Application.logMessageReceived += Unity;
        Plugins = Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins")).Count;
        Session.Boot(120);
        Player = Session.Host(60);
        StartLines = Lines.ToArray(); StartEscaped = Escaped.ToArray();
    }

    public void LogEvent(object sender, LogEventArgs e) => Lines.Add(e);
    private void Unity(string text, string trace, LogType type) { if (type == LogType.Exception) Escaped.Add(text); }
    public IEnumerable<LogEventArgs> StartFailures => StartLines.Where(e => (e.Level & (LogLevel.Error | LogLevel.Fatal)) != 0);

    public void Dispose()
    {
        BepInEx.Logging.Logger.Listeners.Remove(this);
        Application.logMessageReceived -= Unity;
        // On quit the plug-in's OnDestroy undoes its hooks; only the save guard is kept for the process.
        HostLoop.Quit();
        var left = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().Where(o => o != "jaltanix.save.content.integrity").ToArray();
        if (left.Length != 0) throw new InvalidOperationException("Hooks left after quit: " + string.Join(", ", left));
    }
}

[CollectionDefinition("started game")]
public sealed class StartedGameCollection : ICollectionFixture<StartedGame> { }
