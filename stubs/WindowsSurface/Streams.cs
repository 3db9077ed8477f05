// Stands in for Windows.Storage.Streams (random access streams, DataReader) and the
// System.IO AsRandomAccessStream bridge: each is a view over a .NET Stream.
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable;

    /// <summary>
    /// Lacks the WinRT interface's Position, CloneStream, GetOutputStreamAt and Size setter.
    /// </summary>
    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        void Seek(ulong position);
        IInputStream GetInputStreamAt(ulong position);
        internal Stream Stream { get; }
    }

    internal sealed class StreamRandomAccess(Stream stream) : IRandomAccessStream
    {
        public ulong Size => (ulong)stream.Length;
        public void Seek(ulong position) => stream.Position = (long)position;
        public IInputStream GetInputStreamAt(ulong position) => new InputStreamAt(stream, (long)position);
        Stream IRandomAccessStream.Stream => stream;
        public void Dispose() => stream.Dispose();
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        private readonly MemoryStream _memory = new();
        public ulong Size => (ulong)_memory.Length;
        public void Seek(ulong position) => _memory.Position = (long)position;
        public IInputStream GetInputStreamAt(ulong position) => new InputStreamAt(_memory, (long)position);
        Stream IRandomAccessStream.Stream => _memory;
        public void Dispose() => _memory.Dispose();
    }

    internal sealed class InputStreamAt(Stream source, long position) : IInputStream
    {
        public int Read(byte[] buffer, int offset, int count)
        {
            source.Position = position;
            var read = source.Read(buffer, offset, count);
            position += read;
            return read;
        }
        public void Dispose() { }
    }

    public sealed class DataReader(IInputStream inputStream) : IDisposable
    {
        /// <summary>
        /// Any other IInputStream is rejected with ArgumentException, unlike
        /// Windows.Storage.Streams, whose DataReader takes any input stream.
        /// </summary>
        private readonly InputStreamAt _input = inputStream as InputStreamAt ?? throw new ArgumentException("Unknown stream.", nameof(inputStream));
        private byte[] _buffer = [];
        private int _start, _end;

        /// <summary>
        /// Returns a Task&lt;uint&gt; here, where the WinRT DataReader returns a
        /// DataReaderLoadOperation.
        /// </summary>
        public Task<uint> LoadAsync(uint count)
        {
            var buffer = new byte[_end - _start + count];
            Array.Copy(_buffer, _start, buffer, 0, _end - _start);
            var filled = _end - _start;
            int read;
            while (filled < buffer.Length && (read = _input.Read(buffer, filled, buffer.Length - filled)) > 0) filled += read;
            var loaded = (uint)(filled - (_end - _start));
            (_buffer, _start, _end) = (buffer, 0, filled);
            return Task.FromResult(loaded);
        }

        public void ReadBytes(byte[] value)
        {
            if (value.Length > _end - _start) throw new InvalidOperationException("Not enough data loaded.");
            Array.Copy(_buffer, _start, value, 0, value.Length);
            _start += value.Length;
        }

        public void Dispose() => _input.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) =>
            stream.CanSeek ? new StreamRandomAccess(stream) : throw new NotSupportedException("The stream must be seekable.");
    }
}
