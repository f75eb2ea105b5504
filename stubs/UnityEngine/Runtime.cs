// Stand-in for Unity's runtime services (UnityEngine): Debug, Application, PlayerPrefs, Resources, layers, attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum SystemLanguage { English = 10, Russian = 30, Unknown = 43 }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            var text = message?.ToString() ?? "Null";
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine((type == LogType.Log ? "" : "[" + type + "] ") + text);
            Application.RaiseLog(text, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context argument is ignored in this stub; in Unity it links the message to that
        /// object in the Console.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
    }

    public static class Application
    {
        public static event Action quitting;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace passed to handlers is always empty here, whereas Unity can pass the
        /// captured stack trace.
        /// </summary>
        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
        internal static void RaiseQuitting() => quitting?.Invoke();
        static readonly string root = Path.Combine(Path.GetTempPath(), "unity-standin-" + Environment.ProcessId);
        static string Dir(string sub) { var d = Path.Combine(root, sub); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// The path is a new folder under the system temp directory, named after the process id, so
        /// data does not carry over between runs as it does in Unity.
        /// </summary>
        public static string persistentDataPath => Dir("persistent");
        public static string temporaryCachePath => Dir("cache");
        public static bool isPlaying => !HostLoop.Quitting;
        public static string version => "1.1.3";
        /// <summary>
        /// This property is settable here, while Unity's is read-only and reports the device
        /// language.
        /// </summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static void Quit() => HostLoop.Quit();
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory for this process; Unity writes them to disk.
        /// </summary>
        static readonly Dictionary<string, string> store = new Dictionary<string, string>();
        public static void SetString(string key, string value) => store[key] = value;
        public static string GetString(string key, string defaultValue) => store.TryGetValue(key, out var v) ? v : defaultValue;
    }

    public static class Resources
    {
        static readonly Dictionary<string, List<Object>> registry = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);
        public static void Register(string path, Object asset)
        {
            path = path.Trim('/');
            if (asset is GameObject go && go.InPlay)
            {
                if (go.activeInHierarchy) go.Deactivate();
                go.transform.SetParentSilently(null, true); go.MoveToScene(0);
            }
            if (!registry.TryGetValue(path, out var list)) registry[path] = list = new List<Object>();
            list.Add(asset);
        }
        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance) =>
            registry.TryGetValue(path.Trim('/'), out var list) && list.FirstOrDefault(o => o && Fits(o, systemTypeInstance)) is Object o ? As(o, systemTypeInstance) : null;
        static bool Fits(Object o, Type t) => t.IsInstanceOfType(o) || (o is GameObject g && typeof(Component).IsAssignableFrom(t) && g.GetComponent(t) != null);
        static Object As(Object o, Type t) => t.IsInstanceOfType(o) ? o : ((GameObject)o).GetComponent(t);
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            path = path.Trim('/');
            return registry.Where(p => path.Length == 0 || p.Key.Equals(path, StringComparison.OrdinalIgnoreCase) || p.Key.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Value).Where(o => o && Fits(o, systemTypeInstance)).Select(o => As(o, systemTypeInstance)).ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.live.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        Action<AsyncOperation> onCompleted;
        public bool isDone { get => done; internal set { done = value; if (value) { progress = 1; var c = onCompleted; onCompleted = null; c?.Invoke(this); } } }
        public float progress { get; internal set; }
        public event Action<AsyncOperation> completed { add { if (done) value?.Invoke(this); else onCompleted += value; } remove => onCompleted -= value; }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table rather than from the project's layer settings.
        /// </summary>
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            foreach (var (i, n) in new[] { (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"), (7, "ItemPart"), (10, "BoatDynamic"), (11, "Level"), (12, "Item"), (21, "Interactable") }) names[i] = n;
        }
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
}

namespace UnityEngine.Serialization
{
    /// <summary>
    /// The old name is discarded here, whereas Unity keeps it in an oldName property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}
