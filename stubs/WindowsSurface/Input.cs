// Stands in for WinUI keyboard and cursor input (Microsoft.UI.Input, Windows.System.VirtualKey,
// Windows.UI.Core.CoreVirtualKeyStates). The host reports key presses through SetKeyState.
using Windows.System;
using Windows.UI.Core;

namespace Microsoft.UI.Input
{
    public static class InputKeyboardSource
    {
        private static readonly HashSet<VirtualKey> _down = [];

        public static CoreVirtualKeyStates GetKeyStateForCurrentThread(VirtualKey key)
        {
            lock (_down) return _down.Contains(key) ? CoreVirtualKeyStates.Down : CoreVirtualKeyStates.None;
        }

        /// <summary>Called by the host when a key goes down or up.</summary>
        public static void SetKeyState(VirtualKey key, bool down)
        {
            lock (_down) { if (down) _down.Add(key); else _down.Remove(key); }
        }
    }

    public class InputCursor;

    public enum InputSystemCursorShape { Arrow, Hand, SizeAll }

    public sealed class InputSystemCursor : InputCursor
    {
        private InputSystemCursor(InputSystemCursorShape shape) => CursorShape = shape;
        public InputSystemCursorShape CursorShape { get; }
        public static InputSystemCursor Create(InputSystemCursorShape type) => new(type);
    }
}

namespace Windows.System
{
    public enum VirtualKey { Shift = 16 }
}

namespace Windows.UI.Core
{
    [Flags]
    public enum CoreVirtualKeyStates { None = 0, Down = 1, Locked = 2 }
}
