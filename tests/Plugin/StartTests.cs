using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using JALTANIX.Host;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using UnityEngine;
using Xunit;

public class StartTests
{
    private sealed class Lines : ILogListener
    {
        public readonly List<LogEventArgs> All = new List<LogEventArgs>();
        public void LogEvent(object sender, LogEventArgs e) => All.Add(e);
        public void Dispose() { }
    }

    [Fact]
    public void ThePluginStartsEveryPackAndRegistersItsContentBeforeTheHostConnects()
    {
        var log = new Lines();
        var escaped = new List<string>();
        Application.LogCallback unity = (text, trace, type) => { if (type == LogType.Exception) escaped.Add(text); };
        BepInEx.Logging.Logger.Listeners.Add(log);
        Application.logMessageReceived += unity;
        try
        {
            Assert.Single(Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins")));
            Session.Boot(120);
            var text = string.Join("\n", log.All.Select(e => e.Data));
            Assert.Contains("Core 1.0.2 loaded", text);
            Assert.DoesNotContain(log.All, e => (e.Level & (LogLevel.Error | LogLevel.Fatal)) != 0);
            Assert.True(FrostboundPack.Instance.Ready && LuminousPack.Instance.Ready && TempestPack.Instance.Ready);

            var ids = Enumerable.Range(240, 7).Concat(Enumerable.Range(220, 17)).Concat(Enumerable.Range(204, 16)).Concat(Enumerable.Range(120, 57));
            var manager = NetworkManager.Instances.Single();
            foreach (var id in ids)
            {
                var item = GameInfo.IDToItem((byte)id);
                Assert.True(item, "item " + id);
                var prefab = item.GetComponent<NetworkObject>();
                Assert.Same(prefab, manager.GetPrefabObjects<SinglePrefabObjects>(prefab.SpawnableCollectionId, false).GetObject(true, prefab.PrefabId));
            }
            Assert.True(FrostboundPack.Instance.Templates.ContainsKey(237) && FrostboundPack.Instance.Templates.ContainsKey(238));
            Assert.Contains(GameInfo.AllAttachments, a => a.name == "jaltanix.vertical_foregrip");
            Assert.Contains(GameInfo.AllAttachments, a => a.name == "jaltanix.holographic_sight");

            Assert.True(Session.Host(60));
            Assert.DoesNotContain(log.All, e => (e.Level & (LogLevel.Error | LogLevel.Fatal)) != 0);
            Assert.Empty(escaped);
            // On quit the plug-in's OnDestroy undoes its hooks; only the save guard is kept for the process.
            HostLoop.Quit();
            Assert.Equal(new[] { "jaltanix.save.content.integrity" }, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct());
        }
        finally { BepInEx.Logging.Logger.Listeners.Remove(log); Application.logMessageReceived -= unity; }
    }
}
