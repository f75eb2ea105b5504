// The start: does what BepInEx and the game do, in order: preloader, chainloader, the game's frames.
using System;
using System.IO;

namespace JALTANIX.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try { Preloader.Run(Path.Combine(AppContext.BaseDirectory, "Managed")); }
            catch (Exception) { return 1; }
            return 0;
        }
    }
}
