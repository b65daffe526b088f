// Stand-in for the Unity player: starts Feltarium as the engine would (its
// [RuntimeInitializeOnLoadMethod] methods, then frames of 1/60 s) and reads commands, one a line,
// from standard input. Frames run only on commands, so a script of commands always plays the same.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Feltarium.Player
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = "player-data", size = "1280x720";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                data = args[i] == "--data" ? args[i + 1] : data;
                size = args[i] == "--size" ? args[i + 1] : size;
            }
            Application.persistentDataPath = data;
            string[] wh = size.Split('x');
            Screen.SetResolution(int.Parse(wh[0]), int.Parse(wh[1]), false);
            if (args.Contains("--touch"))
            {
                // Devices become current here by plain assignment. In the Unity Input System,
                // Mouse.current and Touchscreen.current cannot be set from outside. A device
                // becomes current through InputSystem.AddDevice or MakeCurrent.
                Touchscreen.current = new Touchscreen();
            }
            else
            {
                Mouse.current = new Mouse();
                Keyboard.current = new Keyboard();
            }
            // Unity loads the game's assembly by name.
            EngineHost.Boot(Assembly.Load("Feltarium"));
            EngineHost.Frame();
            string line;
            while ((line = Console.ReadLine()) != null && Run(line.Trim()))
            {
            }
            EngineHost.Quit();
        }

        private static bool Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Contains(' ') ? line.Substring(line.IndexOf(' ') + 1) : "";
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            int N(int i, int otherwise) => w.Length > i ? int.Parse(w[i]) : otherwise;
            switch (w.FirstOrDefault())
            {
                case null:
                    break;
                case "quit":
                    return false;
                case "wait":
                    EngineHost.Run(F(1));
                    break;
                case "frames":
                    EngineHost.Frames(N(1, 1));
                    break;
                case "click":
                    EngineHost.Click(F(1), F(2));
                    break;
                case "press":
                    Say(EngineHost.Press(rest), "no button holds: " + rest);
                    break;
                case "drag":
                    // Pressed at the start, moved evenly over the frames, released at the end.
                    for (int i = 0, n = Math.Max(1, N(5, 10)); i <= n; i++)
                    {
                        EngineHost.Point(F(1) + (F(3) - F(1)) * i / n, F(2) + (F(4) - F(2)) * i / n, true);
                        EngineHost.Frame();
                    }
                    EngineHost.Click(F(3), F(4));
                    break;
                case "key":
                case "hold":
                case "release":
                    Keyboard.current ??= new Keyboard();
                    var key = typeof(Keyboard).GetField(w[1] + "Key", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(Keyboard.current) as KeyControl;
                    // hold and release keep the key as they set it across the commands that follow (Ctrl for a wheel zoom).
                    key?.Set(w[0] != "release");
                    if (key != null && w[0] == "key")
                    {
                        EngineHost.Frames(N(2, 1));
                        key.Set(false);
                        EngineHost.Frame();
                    }
                    Say(key != null, "no such key: " + w[1]);
                    break;
                case "type":
                    EngineHost.Type(rest);
                    break;
                case "wheel":
                    Mouse.current ??= new Mouse();
                    Mouse.current.scroll.Value = new Vector2(0f, F(1));
                    EngineHost.Frame();
                    break;
                case "touch":
                case "lift":
                    if (Touchscreen.current == null)
                    {
                        Console.WriteLine("fingers need --touch");
                    }
                    else if (w[0] == "touch")
                    {
                        EngineHost.Finger(N(1, 1), F(2), F(3), true);
                        EngineHost.Frame();
                    }
                    else
                    {
                        Touchscreen.current.touches.FirstOrDefault(t => t.touchId.Value == N(1, 1))?.press.Set(false);
                        EngineHost.Frame();
                    }
                    break;
                case "screen":
                    foreach (GuiItem item in EngineHost.Drawn)
                    {
                        Console.WriteLine(item);
                    }
                    break;
                case "scene":
                    // The ball views are the root objects named for a ball.
                    foreach (GameObject go in EngineHost.Scene.Where(g => g.transform.parent == null && g.name.Contains("ball", StringComparison.OrdinalIgnoreCase)))
                    {
                        Console.WriteLine(go.name + (go.activeSelf ? " active " : " hidden ") + go.transform.position);
                    }
                    // Then the aim preview, the cue stick and the camera.
                    foreach (LineRenderer l in EngineHost.Scene.Select(g => g.GetComponent<LineRenderer>()).Where(l => l != null && l.enabled))
                    {
                        Console.WriteLine(l.gameObject.name + " points " + l.positionCount
                            + (l.positionCount > 0 ? " " + l.GetPosition(0) + " to " + l.GetPosition(l.positionCount - 1) : ""));
                    }
                    foreach (GameObject cue in EngineHost.Scene.Where(g => g.name == "Cue stick"))
                    {
                        Console.WriteLine(cue.name + (cue.activeSelf ? " active " : " hidden ") + cue.transform.position + " up " + cue.transform.up);
                    }
                    // With no game started there is no camera, so no camera line.
                    Camera cam = Camera.main;
                    if (cam != null)
                    {
                        Console.WriteLine("Camera " + cam.transform.position + " forward " + cam.transform.forward + (cam.orthographic
                            ? " orthographic size " + cam.orthographicSize.ToString("F2", CultureInfo.InvariantCulture)
                            : " field of view " + cam.fieldOfView.ToString("F1", CultureInfo.InvariantCulture)));
                    }
                    break;
                case "sounds":
                    EngineHost.Sounds.ForEach(Console.WriteLine);
                    EngineHost.Sounds.Clear();
                    break;
                default:
                    Console.WriteLine("unknown command: " + w[0]);
                    break;
            }
            return true;
        }

        private static void Say(bool done, string otherwise)
        {
            if (!done)
            {
                Console.WriteLine(otherwise);
            }
        }
    }
}
