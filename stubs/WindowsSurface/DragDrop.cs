// Stands in for the WinUI drag and drop arguments (Microsoft.UI.Xaml.DragStartingEventArgs and
// DragEventArgs, Windows.ApplicationModel.DataTransfer) and for the Windows-only members of MAUI's
// PlatformDragStartingEventArgs and PlatformDragEventArgs, which the net10.0 MAUI build leaves out.
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.DataTransfer;

namespace Windows.ApplicationModel.DataTransfer
{
    /// <summary>
    /// Only None and Move are defined here, while WinUI's DataPackageOperation also has Copy and
    /// Link.
    /// </summary>
    [Flags]
    public enum DataPackageOperation { None = 0, Move = 2 }

    public sealed class DataPackage
    {
        public string? Text { get; private set; }
        public void SetText(string value) => Text = value ?? throw new ArgumentNullException(nameof(value));
    }
}

namespace Microsoft.UI.Xaml
{
    public sealed class DragStartingEventArgs
    {
        public DataPackageOperation AllowedOperations { get; set; }
        public DataPackage Data { get; } = new();
    }

    public sealed class DragUIOverride
    {
        public bool IsCaptionVisible { get; set; } = true;
        public bool IsGlyphVisible { get; set; } = true;
    }

    public sealed class DragEventArgs
    {
        public DataPackageOperation AcceptedOperation { get; set; }
        public DragUIOverride DragUIOverride { get; } = new();
    }
}

namespace Microsoft.Maui.Controls
{
    public static class PlatformDragArgsExtensions
    {
        private sealed class Native<T> where T : new()
        {
            public T Args { get; } = new();
            public bool Handled { get; set; }
        }

        /// <summary>
        /// Each MAUI argument gets a fresh WinUI argument and Handled flag, kept while it lives; on
        /// Windows, MAUI instead exposes the arguments WinUI raised.
        /// </summary>
        private static readonly ConditionalWeakTable<PlatformDragStartingEventArgs, Native<Microsoft.UI.Xaml.DragStartingEventArgs>> _starting = [];
        private static readonly ConditionalWeakTable<PlatformDragEventArgs, Native<Microsoft.UI.Xaml.DragEventArgs>> _over = [];

        extension(PlatformDragStartingEventArgs platform)
        {
            public Microsoft.UI.Xaml.DragStartingEventArgs DragStartingEventArgs => _starting.GetOrCreateValue(platform).Args;
            public bool Handled
            {
                get => _starting.GetOrCreateValue(platform).Handled;
                set => _starting.GetOrCreateValue(platform).Handled = value;
            }
        }

        extension(PlatformDragEventArgs platform)
        {
            public Microsoft.UI.Xaml.DragEventArgs DragEventArgs => _over.GetOrCreateValue(platform).Args;
            public bool Handled
            {
                get => _over.GetOrCreateValue(platform).Handled;
                set => _over.GetOrCreateValue(platform).Handled = value;
            }
        }
    }
}
