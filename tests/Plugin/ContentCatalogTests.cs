/*
 * Checks that the four content packs' definitions can all be registered in one ContentCatalog, and
 * how TryGet treats malformed and unknown ids.
 */
using System.Linq;
using TORTENEX.DLC.JALTANIX.Content;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using Xunit;

public class ContentCatalogTests
{
    [Fact]
    public void EveryPacksDefinitionsRegisterUnderAKindTheCatalogKnows()
    {
        // What FaunaPack, FrostboundPack, LuminousPack and TempestPack hand the catalog as they register.
        var all = FaunaDefinition.All.Concat<IContentDefinition>(FrostboundDefinitions.All)
            .Append(FrostboundDefinitions.PetrelDefinition).Append(FrostboundDefinitions.IceCoreDefinition)
            .Concat(LuminousDefinitions.All).Concat(TempestDefinitions.All).ToArray();
        var catalog = new ContentCatalog();
        foreach (var definition in all) catalog.Register(definition);
        // The count matching the number of definitions shows that none of them was dropped or
        // merged as a duplicate.
        Assert.Equal(all.Length, catalog.Count);
        Assert.True(catalog.TryGet("jaltanix.tempest_160", out var ray) && ray.Kind == ContentKind.Encounter);
    }

    [Fact]
    public void AnIdNeedsALocalNameAfterThePrefix()
    {
        var catalog = new ContentCatalog();
        // An id that ends right after the prefix throws. A well-formed id that is not registered
        // only returns false.
        Assert.Throws<System.ArgumentException>(() => catalog.TryGet("jaltanix.", out _));
        Assert.False(catalog.TryGet("jaltanix.a", out _));
    }
}
