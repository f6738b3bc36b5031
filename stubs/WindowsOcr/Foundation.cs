// Stands in for Windows.Foundation (the async operation types and Size), Windows.Storage.Streams
// (IBuffer, IRandomAccessStream, InMemoryRandomAccessStream), the AsTask extensions of System and
// the AsBuffer extension of System.Runtime.InteropServices.WindowsRuntime: each operation is a .NET
// Task on the pool.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncAction { }
    public interface IAsyncOperation<TResult> { }
    public interface IAsyncOperationWithProgress<TResult, TProgress> { }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    // A piece of work started on the thread pool, seen through the interface its call returns.
    internal class Work : IAsyncAction
    {
        internal Task Task;
        internal static Work Run(Action work) { return new Work { Task = Task.Run(work) }; }
        internal static Work<T> Run<T>(Func<T> work) { return new Work<T> { Task = Task.Run(work) }; }
    }

    internal sealed class Work<T> : Work, IAsyncOperation<T>, IAsyncOperationWithProgress<T, uint> { }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }
    public interface IRandomAccessStream : IDisposable { }

    internal sealed class ByteBuffer : IBuffer { internal byte[] Bytes; }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Data = new MemoryStream();

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
        {
            byte[] bytes = ((ByteBuffer)buffer).Bytes;
            return Work.Run(() => { Data.Write(bytes, 0, bytes.Length); return (uint)bytes.Length; });
        }

        public void Seek(ulong position) { Data.Position = (long)position; }
        public void Dispose() { Data.Dispose(); }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source) { return ((Work)source).Task; }
        public static Task<T> AsTask<T>(this IAsyncOperation<T> source) { return (Task<T>)((Work)source).Task; }
        public static Task<T> AsTask<T, P>(this IAsyncOperationWithProgress<T, P> source) { return (Task<T>)((Work)source).Task; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) { return new ByteBuffer { Bytes = source }; }
    }
}
