// Stand-in for the Unity engine: scene objects, components, camera, and the render and audio
// components, which keep what is set on them and draw or play nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (Alive(obj))
            {
                EngineHost.Doomed.Add(obj);
            }
        }

        /// <summary>
        /// Inactive objects are searched too. Unity by default skips objects that are not active in
        /// the hierarchy.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            return EngineHost.Objects.SelectMany(go => go.Components.Prepend<Object>(go)).OfType<T>().FirstOrDefault();
        }
    }

    public enum PrimitiveType { Sphere, Cylinder, Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            EngineHost.Objects.Add(this);
            transform = AddComponent<Transform>();
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable is sent. Unity sends them to the
        /// object's behaviours and those of its active children.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // Awake runs at once, as Unity does when the object is active.
        public T AddComponent<T>() where T : Component
        {
            // Awake is sent even when the object is inactive. Unity holds it back until the object
            // is first activated, and it also sends OnEnable right after Awake on an active
            // object.
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            if (c is MonoBehaviour)
            {
                EngineHost.Send(c, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Adds a plain Renderer and Collider. Unity adds a MeshFilter, a MeshRenderer and a
        /// collider matching the shape, such as a SphereCollider for a sphere.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>().material = new Material(Shader.Find("Standard"));
            go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Collider : Component
    {
    }

    // Positions and rotations are kept local to the parent, as in Unity.
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        private Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent == null ? value : Vector3.Scale(Quaternion.Inverse(parent.rotation) * (value - parent.position),
                new Vector3(1f / parent.lossyScale.x, 1f / parent.lossyScale.y, 1f / parent.lossyScale.z));
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            rotation = r;
            position = p;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            // Only world position and rotation are restored; localScale is left as it was. Unity
            // also changes localScale to keep the world scale.
            if (worldPositionStays)
            {
                SetPositionAndRotation(p, r);
            }
        }
    }

    public enum CameraClearFlags { Skybox, SolidColor }

    public sealed class Camera : Behaviour
    {
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public float fieldOfView = 60f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public Color backgroundColor;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;

        // The stand-in's scene has no tagged camera, so the first live one is the main one.
        public static Camera main => FindAnyObjectByType<Camera>();

        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        public float aspect => pixelRect.width / pixelRect.height;

        // Half the view's size at one unit in front of the lens (perspective) or in world units.
        private Vector2 HalfExtent()
        {
            float h = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            Vector2 half = HalfExtent();
            float depth = orthographic ? 1f : p.z;
            return new Vector3(0.5f + p.x / (depth * half.x) * 0.5f, 0.5f + p.y / (depth * half.y) * 0.5f, p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 v = WorldToViewportPoint(world);
            Rect px = pixelRect;
            return new Vector3(px.x + v.x * px.width, px.y + v.y * px.height, v.z);
        }

        public Ray ScreenPointToRay(Vector3 screen)
        {
            Rect px = pixelRect;
            Vector2 half = HalfExtent();
            float nx = ((screen.x - px.x) / px.width * 2f - 1f) * half.x;
            float ny = ((screen.y - px.y) / px.height * 2f - 1f) * half.y;
            Quaternion r = transform.rotation;
            if (orthographic)
            {
                return new Ray(transform.position + r * new Vector3(nx, ny, nearClipPlane), r * Vector3.forward);
            }
            Vector3 dir = new Vector3(nx, ny, 1f);
            return new Ray(transform.position + r * (dir * nearClipPlane), r * dir);
        }
    }

    public sealed class Shader
    {
        public string name;

        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public bool useWorldSpace = true;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 p) => positions[index] = p;
        public Vector3 GetPosition(int index) => positions[index];
        public void SetPositions(Vector3[] points) => Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
    }

    public enum LightType { Spot, Point }

    public enum LightShadows { None, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f, range = 10f;
        public Color color = Color.white;
        public LightShadows shadows;
    }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static readonly Texture2D whiteTexture = new Texture2D(4, 4);

        static Texture2D()
        {
            Array.Fill(whiteTexture.pixels, Color.white);
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;

        public void Apply()
        {
        }
    }

    public static class Resources
    {
        // A PNG under Resources/ beside the program loads as a blank texture of the size in its header.
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
            if (typeof(T) != typeof(Texture2D) || !File.Exists(file))
            {
                return null;
            }
            byte[] png = File.ReadAllBytes(file);
            int Int(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
            return new Texture2D(Int(16), Int(20)) { name = path } as T;
        }
    }

    public sealed class AudioClip : Object
    {
        public int samples, channels, frequency;
        private float[] data;
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] samplesIn, int offsetSamples)
        {
            Array.Copy(samplesIn, 0, data, offsetSamples * channels, Math.Min(samplesIn.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float startedAt = float.NegativeInfinity;
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public float pitch = 1f;
        public bool playOnAwake = true;

        // Nothing sounds; a clip counts as playing for its length, or until stopped when looping.
        public bool isPlaying => clip != null && (loop ? startedAt > float.NegativeInfinity : Time.time - startedAt < clip.length / Mathf.Abs(pitch));

        public void Play()
        {
            startedAt = Time.time;
            EngineHost.Sounds.Add(clip?.name + (loop ? " (loop)" : "") + " volume " + volume.ToString("F2", CultureInfo.InvariantCulture));
        }

        public void Stop() => startedAt = float.NegativeInfinity;
        public void PlayOneShot(AudioClip shot) => PlayOneShot(shot, 1f);
        public void PlayOneShot(AudioClip shot, float scale) => EngineHost.Sounds.Add(shot?.name + " volume " + (volume * scale).ToString("F2", CultureInfo.InvariantCulture));
    }
}
