// Stand-in for Unity's engine services: Debug, Application, Screen, Random (seeded xorshift with a serializable State),
// JsonUtility (Newtonsoft.Json over the fields Unity serializes), PlayerPrefs (a JSON file under persistentDataPath)
// and Resources (ScriptableObjects read from JSON beside the game's scripts; art that is not there loads as null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Debug
    {
        public static bool isDebugBuild
        {
#if DEBUG
            get => true;
#else
            get => false;
#endif
        }
        /// <summary>Where log lines go (standard error unless the player redirects them).</summary>
        public static TextWriter Output { get; set; } = Console.Error;
        public static void Log(object message) => Output.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Output.WriteLine("[warning] " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) { Output.WriteLine("[error] " + message); }
        public static void LogException(Exception exception) { Output.WriteLine("[exception] " + exception); }
    }

    public enum RuntimePlatform { LinuxPlayer = 13, WindowsPlayer = 2, Android = 11, IPhonePlayer = 8 }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Application
    {
        /// <summary>The environment variable that moves persistentDataPath and temporaryCachePath to another folder.</summary>
        public const string DataFolderVariable = "FORTRESS_DATA_DIR";
        static string DataRoot => Environment.GetEnvironmentVariable(DataFolderVariable) is string dir && dir.Length > 0
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FortressVoxelFrontier");
        public static string persistentDataPath { get { string path = DataRoot; Directory.CreateDirectory(path); return path; } }
        public static string temporaryCachePath { get { string path = Path.Combine(DataRoot, "cache"); Directory.CreateDirectory(path); return path; } }
        public static bool isPlaying => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => typeof(Application).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => StandInRuntime.Quit(exitCode);
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.Windowed;
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
    }

    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal int s0;
            [SerializeField] internal int s1;
            [SerializeField] internal int s2;
            [SerializeField] internal int s3;
        }

        static State current;
        public static State state { get => current; set => current = value; }

        public static void InitState(int seed)
        {
            unchecked
            {
                uint s = (uint)seed;
                current.s0 = (int)s;
                current.s1 = (int)(s = s * 1812433253u + 1u);
                current.s2 = (int)(s = s * 1812433253u + 1u);
                current.s3 = (int)(s * 1812433253u + 1u);
            }
        }

        static uint Next()
        {
            unchecked
            {
                uint t = (uint)current.s0, s = (uint)current.s3;
                current.s0 = current.s1; current.s1 = current.s2; current.s2 = (int)s;
                t ^= t << 11; t ^= t >> 8;
                uint result = t ^ s ^ (s >> 19);
                current.s3 = (int)result;
                return result;
            }
        }

        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return (int)(minInclusive + (long)(Next() % (uint)((long)maxExclusive - minInclusive)));
        }
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class JsonUtility
    {
        sealed class UnityContract : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
                => StandInRuntime.SerializedFields(objectType)
                    .Where(f => !typeof(Object).IsAssignableFrom(f.FieldType) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                    .Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                contract.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                contract.DefaultCreatorNonPublic = true;
                return contract;
            }
        }

        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContract(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
            => obj == null ? string.Empty : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            return JsonConvert.DeserializeObject(json, type, Settings);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (!string.IsNullOrEmpty(json)) JsonConvert.PopulateObject(json, objectToOverwrite, Settings);
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string loadedFrom;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = new Dictionary<string, object>();
                    if (File.Exists(loadedFrom))
                    {
                        var stored = JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JToken>>(File.ReadAllText(loadedFrom));
                        foreach (var pair in stored ?? new Dictionary<string, Newtonsoft.Json.Linq.JToken>())
                            values[pair.Key] = pair.Value.Type switch
                            {
                                Newtonsoft.Json.Linq.JTokenType.Integer => (object)pair.Value.ToObject<int>(),
                                Newtonsoft.Json.Linq.JTokenType.Float => pair.Value.ToObject<float>(),
                                _ => pair.Value.ToObject<string>(),
                            };
                    }
                }
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? string.Empty;
        public static void Save()
        {
            var sorted = Values.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(sorted, Formatting.Indented, new JsonSerializerSettings { FloatFormatHandling = FloatFormatHandling.DefaultValue }));
        }
        /// <summary>Forgets what was read, so that the next call reads the file again (a new start of the program).</summary>
        public static void Reload() => values = null;
    }

    public static class Resources
    {
        /// <summary>The folder that holds the game's Resources (the build copies src/Assets/Resources beside the program).</summary>
        public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets", "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Folder, path + ".json");
            if (!typeof(ScriptableObject).IsAssignableFrom(typeof(T)) || !File.Exists(file)) return null;
            var asset = ScriptableObject.CreateInstance(typeof(T));
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
            asset.name = Path.GetFileName(path);
            return (T)(Object)asset;
        }
    }
}
