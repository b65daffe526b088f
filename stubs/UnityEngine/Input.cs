// Stand-in for the Unity Input System: devices are null until the player or a test sets them,
// and their controls are set by hand (Set, Value) between frames.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] items;

        public ReadOnlyArray(T[] items)
        {
            this.items = items;
        }

        public int Count => items.Length;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int changedFrame = -1;
        public bool isPressed { get; private set; }
        // A change made between frames belongs to the next frame.
        public bool wasPressedThisFrame => isPressed && changedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => !isPressed && changedFrame == Time.frameCount;

        public void Set(bool down)
        {
            if (down != isPressed)
            {
                isPressed = down;
                changedFrame = Time.frameCount;
            }
        }
    }

    public sealed class KeyControl : ButtonControl
    {
    }

    public sealed class Vector2Control
    {
        public Vector2 Value;
        public Vector2 ReadValue() => Value;
    }

    public sealed class IntegerControl
    {
        public int Value;
        public int ReadValue() => Value;
    }

    public sealed class TouchControl
    {
        public readonly IntegerControl touchId = new IntegerControl();
        public readonly Vector2Control position = new Vector2Control();
        public readonly ButtonControl press = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }
        // Only the keys the game reads; EngineHost.Key finds them by name.
        public readonly KeyControl spaceKey = new KeyControl(), enterKey = new KeyControl(), tabKey = new KeyControl(), leftShiftKey = new KeyControl(),
            rightShiftKey = new KeyControl(), leftCtrlKey = new KeyControl(), rightCtrlKey = new KeyControl(), leftArrowKey = new KeyControl(),
            rightArrowKey = new KeyControl(), upArrowKey = new KeyControl(), downArrowKey = new KeyControl(), aKey = new KeyControl(),
            dKey = new KeyControl(), eKey = new KeyControl(), fKey = new KeyControl(), mKey = new KeyControl(),
            qKey = new KeyControl(), rKey = new KeyControl(), sKey = new KeyControl(), wKey = new KeyControl();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; set; }
        public readonly Vector2Control position = new Vector2Control(), scroll = new Vector2Control();
        public readonly ButtonControl leftButton = new ButtonControl();
    }

    public sealed class Touchscreen
    {
        public static Touchscreen current { get; set; }
        public readonly ReadOnlyArray<TouchControl> touches = new ReadOnlyArray<TouchControl>(Array.ConvertAll(new int[10], i => new TouchControl()));

        // The finger that is down (or has just lifted) in the lowest slot.
        public TouchControl primaryTouch
        {
            // Unity's primaryTouch is a control of its own, not an entry of touches. A reference
            // comparison against touches therefore matches here but never in Unity.
            get
            {
                foreach (TouchControl t in touches)
                {
                    if (t.press.isPressed || t.press.wasReleasedThisFrame)
                    {
                        return t;
                    }
                }
                return touches[0];
            }
        }
    }
}
