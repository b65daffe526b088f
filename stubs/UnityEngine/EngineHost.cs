// Stand-in for the Unity engine: the frame loop, and the hands the player and the tests drive
// it with. A frame is 1/60 s of game time and runs only when asked, so every run repeats.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class EngineHost
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Doomed = new List<Object>();
        internal static readonly List<GuiItem> DrawnItems = new List<GuiItem>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();
        private static readonly Dictionary<(System.Type, string), MethodInfo> Messages = new Dictionary<(System.Type, string), MethodInfo>();
        private static double accumulator;
        internal static string Typed = "";
        internal static Vector2 Pointer;
        internal static bool PointerPressed, PointerHeld;
        public static readonly List<string> Sounds = new List<string>();
        public static IReadOnlyList<GuiItem> Drawn => DrawnItems;
        public static IReadOnlyList<GameObject> Scene => Objects;

        public static void Boot(Assembly game)
        {
            var inits = from type in game.GetTypes()
                        from m in type.GetMethods(Any | BindingFlags.Static)
                        let init = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()
                        where init != null
                        orderby init.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1
                        select m;
            foreach (MethodInfo m in inits.ToList())
            {
                m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }

        // Message methods are found by name, private or not, as Unity does.
        internal static void Send(Component c, string message)
        {
            if (!Messages.TryGetValue((c.GetType(), message), out MethodInfo m))
            {
                for (System.Type t = c.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, Any | BindingFlags.Instance, System.Type.EmptyTypes);
                }
                Messages[(c.GetType(), message)] = m;
            }
            m?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        // Enabled behaviours on active objects, taken before the calls, which may add or remove some.
        private static List<MonoBehaviour> Live()
        {
            return Objects.Where(go => go.activeInHierarchy).SelectMany(go => go.Components).OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
        }

        private static void SendAll(string message)
        {
            foreach (MonoBehaviour b in Live())
            {
                Send(b, message);
            }
        }

        public static void Frame()
        {
            foreach (MonoBehaviour b in Live().Where(Started.Add).ToList())
            {
                Send(b, "Start");
            }
            Time.deltaTime = Time.fixedDeltaTime;
            for (accumulator += FrameTime; accumulator >= Time.fixedDeltaTime; accumulator -= Time.fixedDeltaTime)
            {
                SendAll("FixedUpdate");
            }
            Time.deltaTime = FrameTime;
            SendAll("Update");
            SendAll("LateUpdate");
            ReadPointer();
            DrawnItems.Clear();
            SendAll("OnGUI");
            foreach (Object o in Doomed.ToList())
            {
                Kill(o);
            }
            Doomed.Clear();
            if (Mouse.current != null)
            {
                Mouse.current.scroll.Value = Vector2.zero;
            }
            Time.frameCount++;
            Time.time += FrameTime;
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Frame();
            }
        }

        public static void Run(float seconds) => Frames((int)Math.Round(seconds / FrameTime));

        public static void Quit()
        {
            SendAll("OnApplicationQuit");
            PlayerPrefs.Save();
        }

        // Drops the whole scene and input, so each test starts as a fresh program would.
        public static void Reset()
        {
            Objects.Clear(); Doomed.Clear(); DrawnItems.Clear(); Started.Clear(); Sounds.Clear(); Typed = "";
            Keyboard.current = null; Mouse.current = null; Touchscreen.current = null;
            Time.time = 0f; Time.frameCount = 0; Time.deltaTime = FrameTime; Time.fixedDeltaTime = 0.02f; accumulator = 0;
            GUI.Reset(); PlayerPrefs.Forget(); Random.Rng = new System.Random(1);
        }

        private static void Kill(Object o)
        {
            if (o.destroyed)
            {
                return;
            }
            if (o is MonoBehaviour b)
            {
                Send(b, "OnDestroy");
            }
            o.destroyed = true;
            if (o is GameObject go)
            {
                go.Components.ToList().ForEach(Kill);
                go.transform.Children.ToList().ForEach(child => Kill(child.gameObject));
                go.transform.parent?.Children.Remove(go.transform);
                Objects.Remove(go);
            }
            else if (o is Component c)
            {
                c.gameObject.Components.Remove(c);
            }
        }

        // The GUI pointer in IMGUI pixels (origin top-left): the mouse while its button is down,
        // else a finger that went down this frame or is held.
        private static void ReadPointer()
        {
            Vector2 p = Mouse.current?.position.Value ?? new Vector2(Pointer.x, Screen.height - Pointer.y);
            PointerPressed = Mouse.current?.leftButton.wasPressedThisFrame ?? false;
            PointerHeld = Mouse.current?.leftButton.isPressed ?? false;
            foreach (TouchControl t in Touchscreen.current?.touches.ToArray() ?? new TouchControl[0])
            {
                if (t.press.isPressed && !PointerPressed && (!PointerHeld || t.press.wasPressedThisFrame))
                {
                    p = t.position.Value;
                    PointerPressed = t.press.wasPressedThisFrame;
                    PointerHeld = true;
                }
            }
            Pointer = new Vector2(p.x, Screen.height - p.y);
        }

        // Puts finger `id` at screen pixels (origin top-left), in its own slot or a free one.
        public static void Finger(int id, float x, float y, bool down)
        {
            var touches = Touchscreen.current.touches;
            TouchControl t = touches.FirstOrDefault(f => f.touchId.Value == id) ?? touches.First(f => !f.press.isPressed);
            t.touchId.Value = id;
            t.position.Value = new Vector2(x, Screen.height - y);
            t.press.Set(down);
        }

        // Puts the pointer (a finger on a touchscreen, else the mouse) at screen pixels, origin top-left.
        public static void Point(float x, float y, bool down)
        {
            if (Touchscreen.current != null)
            {
                Finger(99, x, y, down);
                return;
            }
            Mouse.current ??= new Mouse();
            Mouse.current.position.Value = new Vector2(x, Screen.height - y);
            Mouse.current.leftButton.Set(down);
        }

        // Presses for a frame, releases the next.
        public static void Click(float x, float y)
        {
            Point(x, y, true);
            Frame();
            Point(x, y, false);
            Frame();
        }

        // Clicks the first button drawn last frame whose text holds `text`.
        public static bool Press(string text)
        {
            GuiItem item = DrawnItems.FirstOrDefault(i => i.Kind == "Button" && i.Text != null && i.Text.Contains(text));
            if (item.Kind != null)
            {
                Click(item.Rect.center.x, item.Rect.center.y);
            }
            return item.Kind != null;
        }

        // Text for the focused TextField, taken the next time it is drawn.
        public static void Type(string text)
        {
            Typed += text;
            Frame();
        }
    }
}
