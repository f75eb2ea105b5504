// The start: does what BepInEx and the game do, in order: preloader, chainloader, the game's frames.
using System;
using System.IO;

namespace JALTANIX.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var root = AppContext.BaseDirectory;
            // Nothing may touch a game type before the patched assembly is loaded.
            try { Preloader.Run(Path.Combine(root, "Managed")); }
            catch (Exception) { return 1; }
            return Run(root);
        }

        private static int Run(string root)
        {
            var failures = 0;
            BepInEx.Logging.Logger.Listeners.Add(new FailureCounter(() => failures++));
            Chainloader.Load(Path.Combine(root, "BepInEx", "plugins"));
            if (failures != 0) return 1;
            Session.Boot(120);
            Session.Host(300);
            UnityEngine.HostLoop.Quit();
            return 0;
        }
    }

    /// <summary>Counts the error and fatal lines of every log source, as BepInEx's console shows them.</summary>
    internal sealed class FailureCounter : BepInEx.Logging.ILogListener
    {
        private readonly Action _failed;
        public FailureCounter(Action failed) { _failed = failed; }
        public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e) { if ((e.Level & (BepInEx.Logging.LogLevel.Error | BepInEx.Logging.LogLevel.Fatal)) != 0) _failed(); }
        public void Dispose() { }
    }
}
