// Stand-in for the Unity engine's services in UnityEngine: Time, Debug, Application, PlayerPrefs, JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>Game time: follows the frame loop's steps, not the wall clock.</summary>
    public static class Time
    {
        static double now;

        public static float deltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// Here this is the sum of frame-loop steps, the same as game time; Unity's
        /// realtimeSinceStartup follows the wall clock, even while the game is paused.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)now; } }
        public static int frameCount { get; private set; }

        internal static double timeExact { get { return now; } }

        internal static void Advance(float step)
        {
            now += step;
            frameCount++;
        }

        internal static void Restart()
        {
            now = 0;
            frameCount = 0;
            deltaTime = FrameLoop.timeStep;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>Writes to standard error and raises Application.logMessageReceived; callable from any thread.</summary>
    public static class Debug
    {
        static readonly object logLock = new object();

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        /// <summary>
        /// The context object is dropped in this stub; Unity uses it to link the message to that
        /// object in the Editor console.
        /// </summary>
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogException(Exception exception, Object context) { Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }

        static void Write(LogType type, object message, string stackTrace = null)
        {
            string text = message == null ? "Null" : message.ToString();
            if (stackTrace == null)
                stackTrace = type == LogType.Log ? "" : new System.Diagnostics.StackTrace(2, false).ToString();
            lock (logLock)
            {
                Console.Error.WriteLine(type == LogType.Log ? text : type + ": " + text);
                Application.RaiseLog(text, stackTrace, type);
            }
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised by every Debug.Log* call.</summary>
        public static event LogCallback logMessageReceived;

        static string dataPath;

        /// <summary>Settable; else the environment variable UNITY_PERSISTENT_DATA_PATH, else a folder under the temp dir.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = dataPath ?? Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Path.GetTempPath(), "Calvabex", "GemRush");
                Directory.CreateDirectory(path);
                return path;
            }
            set { dataPath = value; }
        }

        public static void Quit()
        {
            if (FrameLoop.QuitRequested)
                return;
            FrameLoop.QuitRequested = true;
            FrameLoop.Quit();
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler != null)
                handler(condition, stackTrace, type);
        }
    }

    /// <summary>Keeps its values in PlayerPrefs.json under Application.persistentDataPath, written by Save().</summary>
    public static class PlayerPrefs
    {
        internal sealed class Store
        {
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        static Store store;
        static string storePath;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Store Current
        {
            get
            {
                string path = FilePath;
                if (store == null || path != storePath)
                {
                    storePath = path;
                    store = File.Exists(path)
                        ? JsonSerializer.Deserialize<Store>(File.ReadAllText(path), JsonUtility.options) ?? new Store()
                        : new Store();
                }
                return store;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f) { return Current.floats.TryGetValue(key, out float v) ? v : defaultValue; }
        public static int GetInt(string key, int defaultValue = 0) { return Current.ints.TryGetValue(key, out int v) ? v : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { return Current.strings.TryGetValue(key, out string v) ? v : defaultValue; }

        public static void SetFloat(string key, float value) { DeleteKey(key); store.floats[key] = value; }
        public static void SetInt(string key, int value) { DeleteKey(key); store.ints[key] = value; }
        public static void SetString(string key, string value) { DeleteKey(key); store.strings[key] = value; }

        public static bool HasKey(string key)
        {
            Store s = Current;
            return s.floats.ContainsKey(key) || s.ints.ContainsKey(key) || s.strings.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            Store s = Current;
            s.floats.Remove(key);
            s.ints.Remove(key);
            s.strings.Remove(key);
        }

        /// <summary>
        /// Only this call writes the file in this stub, so values set without Save are lost when
        /// the program ends; Unity also saves PlayerPrefs on its own when the application quits.
        /// </summary>
        public static void Save()
        {
            Store s = Current;
            File.WriteAllText(storePath, JsonSerializer.Serialize(s, JsonUtility.options));
        }

        /// <summary>Drops unsaved values; the next access reads the file again (a new run of the program).</summary>
        internal static void Forget() { store = null; }
    }

    /// <summary>Public fields only (not [NonSerialized]), enums as numbers, like Unity's.</summary>
    public static class JsonUtility
    {
        internal static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
                return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                ICustomAttributeProvider member = info.Properties[i].AttributeProvider;
                // This drops private fields marked [SerializeField] as well, which Unity's
                // JsonUtility does write.
                if (!(member is FieldInfo) || ((FieldInfo)member).IsDefined(typeof(NonSerializedAttribute)))
                    info.Properties.RemoveAt(i);
            }
            // Unity builds objects without needing a public parameterless constructor.
            if (info.CreateObject == null && !info.Type.IsAbstract && !info.Type.IsInterface)
            {
                Type type = info.Type;
                ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                info.CreateObject = ctor != null ? () => ctor.Invoke(null) : () => RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        public static string ToJson(object obj)
        {
            if (obj == null)
                return "";
            // Dictionaries and null fields are written the way System.Text.Json writes them;
            // Unity's JsonUtility skips dictionaries and writes a null field of a serializable
            // class as an object with default values.
            return JsonSerializer.Serialize(obj, obj.GetType(), options);
        }

        /// <summary>Null or empty JSON gives null; JSON that doesn't parse throws ArgumentException, as Unity's does.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
                return default(T);
            try
            {
                return JsonSerializer.Deserialize<T>(json, options);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
