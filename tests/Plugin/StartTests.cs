/*
 * Checks the state the shared started game built during start: the plug-in count, the core's start
 * line, no error, fatal or escaped exception, all three packs ready, each listed item id backed by
 * a registered network prefab, two templates, the two pack attachments and a local player. It only
 * reads fixture state.
 */
using System.Linq;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using Xunit;

[Collection("started game")]
public class StartTests
{
    private readonly StartedGame game;
    public StartTests(StartedGame game) { this.game = game; }

    [Fact]
    public void ThePluginStartsEveryPackAndRegistersItsContentBeforeTheHostConnects()
    {
        Assert.Equal(2, game.Plugins); // the plug-in and the island loader beside it
        Assert.Contains(game.StartLines, e => e.Data.ToString().Contains("Core 1.0.2 loaded"));
        Assert.Empty(game.StartFailures);
        Assert.Empty(game.StartEscaped);
        Assert.True(FrostboundPack.Instance.Ready && LuminousPack.Instance.Ready && TempestPack.Instance.Ready);

        // The ranges give 240–246, 220–236, 204–219 and 120–176, which is 97 ids, all below 256,
        // so the byte cast never wraps.
        var ids = Enumerable.Range(240, 7).Concat(Enumerable.Range(220, 17)).Concat(Enumerable.Range(204, 16)).Concat(Enumerable.Range(120, 57));
        var manager = NetworkManager.Instances.Single();
        foreach (var id in ids)
        {
            var item = GameInfo.IDToItem((byte)id);
            Assert.True(item, "item " + id);
            var prefab = item.GetComponent<NetworkObject>();
            // Same demands the very object the manager holds under the prefab's own collection and
            // prefab ids, not merely an equal one.
            Assert.Same(prefab, manager.GetPrefabObjects<SinglePrefabObjects>(prefab.SpawnableCollectionId, false).GetObject(true, prefab.PrefabId));
        }
        Assert.True(FrostboundPack.Instance.Templates.ContainsKey(237) && FrostboundPack.Instance.Templates.ContainsKey(238));
        Assert.Contains(GameInfo.AllAttachments, a => a.name == "jaltanix.vertical_foregrip");
        Assert.Contains(GameInfo.AllAttachments, a => a.name == "jaltanix.holographic_sight");
        Assert.True(game.Player);
    }
}
