/*
 * Wraps a BepInEx log source so every info, warning and error line carries one fixed tag, with
 * errors appending the exception after a colon.
 */
using System;

namespace TORTENEX.DLC.JALTANIX.Core
{
    /// <summary>Safe runtime logging; no console handles or UI blocking operations.</summary>
    public sealed class CoreLog
    {
        private const string Prefix = "[TORTENEX DLC JALTANIX] ";
        private readonly BepInEx.Logging.ManualLogSource _source;
        internal CoreLog(BepInEx.Logging.ManualLogSource source) { _source = source; }
        public void Info(string message) { _source.LogInfo(Prefix + message); }
        public void Warning(string message) { _source.LogWarning(Prefix + message); }
        /// <summary>
        /// Concatenating the exception calls its ToString, so the logged line includes its type,
        /// message and stack trace.
        /// </summary>
        public void Error(string message, Exception error) { _source.LogError(Prefix + message + ": " + error); }
    }
}
