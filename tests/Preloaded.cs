using System;
using System.IO;
using System.Runtime.CompilerServices;
using JALTANIX.Host;

// The game, Unity and the plug-in keep static state, as one game process does: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class Preloaded
{
    // As in the host, the patched game assembly is loaded before any test touches a game type.
    [ModuleInitializer]
    internal static void Run() => Preloader.Run(Path.Combine(AppContext.BaseDirectory, "Managed"));
}
