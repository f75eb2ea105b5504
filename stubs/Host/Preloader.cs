// Stand-in for BepInEx's preloader: patches the game's assembly with the preloader patcher and loads the result.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Mono.Cecil;

namespace JALTANIX.Host
{
    public static class Preloader
    {
        private static Assembly _game;

        /// <summary>
        /// For each file the patcher's TargetDLLs names in <paramref name="managed"/>, reads it with Mono.Cecil,
        /// runs Patch on it and loads the patched bytes into the default load context, which then answers
        /// every request for that assembly with them. Runs once a process; a patcher failure throws.
        /// </summary>
        public static Assembly Run(string managed)
        {
            if (_game != null) return _game;
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(managed);
            resolver.AddSearchDirectory(AppContext.BaseDirectory);
            foreach (var file in JALTANIX.Compatibility.Patcher.TargetDLLs)
            {
                using var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(managed, file), new ReaderParameters { AssemblyResolver = resolver });
                JALTANIX.Compatibility.Patcher.Patch(assembly);
                using var patched = new MemoryStream();
                assembly.Write(patched);
                patched.Position = 0;
                _game = AssemblyLoadContext.Default.LoadFromStream(patched);
            }
            AssemblyLoadContext.Default.Resolving += (context, name) => name.Name == _game.GetName().Name ? _game : null;
            return _game;
        }
    }
}
