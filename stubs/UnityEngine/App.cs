// Stand-in for the Unity engine: application, time, screen, saved settings and JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Application
    {
        private static string dataPath = Path.GetFullPath("player-data");

        // Settable in the stand-in, so the player's --data and the tests choose where saves go.
        public static string persistentDataPath
        {
            get => dataPath;
            set
            {
                dataPath = Path.GetFullPath(value);
                Directory.CreateDirectory(dataPath);
            }
        }

        /// <summary>
        /// This is always false here, even when the player runs with --touch, whereas Unity reports
        /// true in iOS and Android players.
        /// </summary>
        public static bool isMobilePlatform => false;
        public static int targetFrameRate = -1;
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, int> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        // Read again whenever the data folder changed, so each test or player run sees its own file.
        private static Dictionary<string, int> Values
        {
            get
            {
                if (loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, int>();
                }
                return values;
            }
        }

        internal static void Forget() => loadedFrom = null;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    public static class JsonUtility
    {
        // Unity serializes public fields only: properties are dropped (Vector2.normalized would
        // otherwise recurse), and so are readonly and [NonSerialized] fields.
        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        foreach (var p in info.Properties.ToList())
                        {
                            // Only public fields reach this resolver, so a private field marked
                            // [SerializeField] is left out here, while Unity's JsonUtility writes
                            // it.
                            if (!(p.AttributeProvider is FieldInfo f) || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)))
                            {
                                info.Properties.Remove(p);
                            }
                        }
                    }
                }
            }
        };
        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions(Compact) { WriteIndented = true };

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            return obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);
        }

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Compact);
    }

    public static class Time
    {
        public static float deltaTime = 1f / 60f, fixedDeltaTime = 0.02f, time;
        public static int frameCount;
        // The stand-in's clock is the frame clock, so runs repeat exactly.
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
    }

    public enum ScreenOrientation { Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static ScreenOrientation orientation = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait, autorotateToPortraitUpsideDown, autorotateToLandscapeLeft, autorotateToLandscapeRight;

        /// <summary>
        /// The new size applies at once and fullscreen is ignored, whereas Unity switches
        /// resolution only when the current frame ends.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen) => (width, height) = (w, h);
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is a plain string that starts empty, whereas Unity reads and writes the system
        /// clipboard through it.
        /// </summary>
        public static string systemCopyBuffer = "";
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public readonly RuntimeInitializeLoadType loadType;

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) => this.loadType = loadType;
    }
}
