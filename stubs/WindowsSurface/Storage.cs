// Stands in for Windows.Storage (StorageFile, StorageFolder), Windows.Storage.Pickers and
// WinRT.Interop: with no dialog, a picker answers with the next path the host added to
// WindowsSurface.PickerAnswers (none: the user cancelled); files and folders are local paths.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace WindowsSurface
{
    /// <summary>The host adds one answer per `file PATH` command; the next picker that asks, of any kind, takes it.</summary>
    public static class PickerAnswers
    {
        private static readonly ConcurrentQueue<string> _answers = new();
        public static void Add(string path) => _answers.Enqueue(path);
        public static string? Take() => _answers.TryDequeue(out var path) ? path : null;
    }

    /// <summary>A picker that must be tied to a window handle before it is shown.</summary>
    internal interface IWindowOwned
    {
        nint Owner { get; set; }
    }

    internal static class PickerOwner
    {
        // A desktop picker shown without an owner window fails with "Invalid window handle".
        internal static void Require(IWindowOwned picker)
        {
            if (picker.Owner == 0) throw new COMException("Invalid window handle.", unchecked((int)0x80070578));
        }
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        internal StorageFile(string path) => Path = global::System.IO.Path.GetFullPath(path);
        public string Path { get; }
        public string Name => global::System.IO.Path.GetFileName(Path);

        public Task<Stream> OpenStreamForWriteAsync() =>
            Task.FromResult<Stream>(new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, true));
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path) => Path = global::System.IO.Path.GetFullPath(path);
        public string Path { get; }
        public string Name => global::System.IO.Path.GetFileName(Path.TrimEnd(global::System.IO.Path.DirectorySeparatorChar));
    }
}

namespace Windows.Storage.Pickers
{
    using WindowsSurface;

    public enum PickerLocationId { Desktop }

    public sealed class FileSavePicker : IWindowOwned
    {
        nint IWindowOwned.Owner { get; set; }
        public string SuggestedFileName { get; set; } = "";
        public PickerLocationId SuggestedStartLocation { get; set; }
        public IDictionary<string, IList<string>> FileTypeChoices { get; } = new Dictionary<string, IList<string>>();

        public Task<StorageFile?> PickSaveFileAsync()
        {
            PickerOwner.Require(this);
            if (FileTypeChoices.Count == 0) throw new COMException("No file type choices.", unchecked((int)0x80004005));
            var path = PickerAnswers.Take();
            if (string.IsNullOrWhiteSpace(path)) return Task.FromResult<StorageFile?>(null);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            return Task.FromResult<StorageFile?>(new StorageFile(path));
        }
    }

    public sealed class FolderPicker : IWindowOwned
    {
        nint IWindowOwned.Owner { get; set; }
        public IList<string> FileTypeFilter { get; } = new List<string>();

        public Task<StorageFolder?> PickSingleFolderAsync()
        {
            PickerOwner.Require(this);
            var path = PickerAnswers.Take();
            if (string.IsNullOrWhiteSpace(path)) return Task.FromResult<StorageFolder?>(null);
            // The folder dialog lets a user make the folder he chooses.
            Directory.CreateDirectory(path);
            return Task.FromResult<StorageFolder?>(new StorageFolder(path));
        }
    }
}

namespace WinRT.Interop
{
    using WindowsSurface;

    public static class WindowNative
    {
        public static nint GetWindowHandle(object? target) =>
            target is Microsoft.UI.Xaml.Window window ? window.Handle : throw new ArgumentException("Not a window.", nameof(target));
    }

    public static class InitializeWithWindow
    {
        public static void Initialize(object target, nint hwnd)
        {
            if (target is not IWindowOwned picker) throw new InvalidCastException("The object cannot be tied to a window.");
            picker.Owner = hwnd;
        }
    }
}
