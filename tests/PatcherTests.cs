/*
 * Exercises the Cecil patcher on the game assembly shipped beside the test binaries under Managed.
 * Each test reads its own in-memory copy and patches it. The first test checks the added members
 * through Cecil's metadata. It then loads the patched bytes into a collectible AssemblyLoadContext
 * and calls those members by reflection. The other tests check that a second patch leaves the
 * bytes identical, and that a missing game method aborts the patch with its signature and leaves
 * the module as it was.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using JALTANIX.Compatibility;
using Mono.Cecil;
using Xunit;

public class PatcherTests
{
    private static readonly string GamePath = Path.Combine(AppContext.BaseDirectory, "Managed", "Assembly-CSharp.dll");

    /// <summary>
    /// Each call reads the file's bytes into memory and returns a separate definition, so the patch
    /// in one test does not carry into another.
    /// </summary>
    private static AssemblyDefinition Read() => AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(GamePath)));

    /// <summary>
    /// Writes the definition as it stands in memory. The tests compare these bytes to show whether
    /// a patch changed anything, and load them to run the patched code.
    /// </summary>
    private static byte[] Bytes(AssemblyDefinition assembly)
    {
        var stream = new MemoryStream();
        assembly.Write(stream);
        return stream.ToArray();
    }

    [Fact]
    public void PatchRestoresTheLegacyIslandAbiAndItsWrappersForward()
    {
        var assembly = Read();
        Patcher.Patch(assembly);
        var module = assembly.MainModule;
        var runtime = module.GetType("JaltanixCompatibility.Runtime");
        // The patched runtime type carries its version as a constant field, read here without
        // loading the assembly.
        Assert.Equal("1.1.3/v2", runtime.Fields.Single(f => f.Name == "Version").Constant);
        var spawn = module.GetType("SpawnManager");
        foreach (var name in new[] { "PlayerSpawnPos", "BoatSpawnPos", "PlayerSpawnRot", "BoatSpawnRot" })
            Assert.Contains(spawn.Fields, f => f.Name == name && f.IsStatic && f.IsPublic);
        var total = module.GetType("IslandManager").Fields.Single(f => f.Name == "TotalIslands");
        Assert.True(total.IsPublic && total.IsStatic);

        // Loads the patched bytes rather than the file on disk, so the reflection calls below run
        // the patched code.
        var game = new AssemblyLoadContext("patched", true).LoadFromStream(new MemoryStream(Bytes(assembly)));
        var island = game.GetType("IslandManager");
        // Writing the TotalIslands property and then reading the field of the same name shows that
        // the property writes through to the static field: 9 goes in and 9 comes out.
        island.GetProperty("TotalIslands").SetValue(null, 9);
        Assert.Equal(9, island.GetField("TotalIslands").GetValue(null));

        var online = game.GetType("OnlineIslandManager");
        // Toggling players on must set only TeleportPlayers; TeleportBoats keeps its default of
        // false.
        online.GetMethod("ToggleTeleportPlayers", new[] { typeof(bool) }).Invoke(null, new object[] { true });
        Assert.Equal(true, online.GetField("TeleportPlayers").GetValue(null));
        Assert.Equal(false, online.GetField("TeleportBoats").GetValue(null));
        var manager = Activator.CreateInstance(online);
        online.GetMethod("SpawnIsland", new[] { typeof(byte) }).Invoke(manager, new object[] { (byte)8 });
        // A bare manager has no server to spawn on; the wrapper hands its island on, unforced, to the game's spawn.
        var wrapper = module.GetType("OnlineIslandManager").Methods.Single(m => m.Name == "SpawnIsland" && m.Parameters.Count == 1).Body.Instructions;
        // The wrapper makes one call, to a four-parameter method. Its first four instructions push
        // this, the island byte, 0 (false) and null, which fill the two extra parameters.
        var call = wrapper.Single(i => i.OpCode == Mono.Cecil.Cil.OpCodes.Call);
        Assert.Equal(4, ((MethodReference)call.Operand).Parameters.Count);
        Assert.Equal(new[] { "ldarg.0", "ldarg.1", "ldc.i4.0", "ldnull" }, wrapper.Take(4).Select(i => i.OpCode.Name));

        var projectiles = game.GetType("ProjectileManager");
        // The patched type must expose exactly two eight-parameter methods whose names start with
        // AddProjectile. The one named exactly AddProjectile is then called and must add one entry
        // to the Projectiles list.
        var eight = projectiles.GetMethods().Where(m => m.Name.StartsWith("AddProjectile") && m.GetParameters().Length == 8).ToArray();
        Assert.Equal(2, eight.Length);
        var owner = Activator.CreateInstance(projectiles);
        var single = eight.Single(m => m.Name == "AddProjectile");
        single.Invoke(owner, new object[] { null, null, true, default(UnityEngine.Vector3), default(UnityEngine.Vector3), 1u, 2u, true });
        Assert.Single((System.Collections.IEnumerable)projectiles.GetField("Projectiles").GetValue(owner));
    }

    [Fact]
    public void ASecondPassChangesNothing()
    {
        var assembly = Read();
        // Patching the same definition twice must be a no-op the second time, checked byte for
        // byte.
        Patcher.Patch(assembly);
        var once = Bytes(assembly);
        Patcher.Patch(assembly);
        Assert.Equal(once, Bytes(assembly));
    }

    [Fact]
    public void AMissingApiThrowsWithItsNameAndLeavesTheModuleUnchanged()
    {
        var assembly = Read();
        var island = assembly.MainModule.GetType("IslandManager");
        // The method is removed before the reference bytes are taken, so the final comparison
        // shows that Patch threw before changing anything.
        island.Methods.Remove(island.Methods.Single(m => m.Name == "IsMainIsland"));
        var before = Bytes(assembly);
        var error = Assert.Throws<InvalidOperationException>(() => Patcher.Patch(assembly));
        Assert.Contains("IslandManager.IsMainIsland(System.Byte)", error.Message);
        Assert.Equal(before, Bytes(assembly));
    }
}
