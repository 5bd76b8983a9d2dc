// Stand-in for the Windows Runtime's Windows.Networking (host names, stream sockets), Windows.Storage.Streams
// and Windows.Security.Cryptography, which do not run off Windows: a socket connects to a stand-in scanner's
// serial port (Stubs.Scanner) and its streams carry the bytes of that link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Stubs;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public class HostName
    {
        public HostName(string hostName)
        {
            RawName = hostName;
        }

        public string RawName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public class StreamSocketInformation
    {
        public HostName RemoteAddress { get; internal set; }

        public string RemoteServiceName { get; internal set; }
    }

    public class StreamSocket : IDisposable
    {
        private SerialLink link;

        public StreamSocketInformation Information { get; } = new StreamSocketInformation();

        public IInputStream InputStream => link;

        public IOutputStream OutputStream => link;

        // Throws when no classic scanner in range has that host name and service
        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            Scanner scanner = Scanner.Find(remoteHostName.RawName, false);
            if (scanner == null || remoteServiceName != Scanner.SerialPortService)
            {
                // The stub throws from the call itself, while the real ConnectAsync returns an
                // IAsyncAction that fails when awaited.
                throw new IOException("No such service is known: " + remoteHostName.RawName + " " + remoteServiceName);
            }
            link = new SerialLink(scanner);
            Information.RemoteAddress = remoteHostName;
            Information.RemoteServiceName = remoteServiceName;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            link?.Dispose();
        }
    }
}

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions
    {
        None,
        Partial
    }

    public sealed class Buffer
    {
        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }
    }

    public interface IInputStream : IDisposable
    {
        // The next bytes, up to count, as soon as there are any; none once the stream is closed
        Task<byte[]> ReadAsync(uint count);
    }

    public interface IOutputStream : IDisposable
    {
        void Write(byte[] bytes);
    }

    public class DataWriter : IDisposable
    {
        private readonly IOutputStream stream;
        private readonly List<byte> buffer = new List<byte>();

        public DataWriter(IOutputStream outputStream)
        {
            stream = outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            buffer.AddRange(value);
        }

        public IAsyncOperation<uint> StoreAsync()
        {
            byte[] bytes = buffer.ToArray();
            buffer.Clear();
            stream.Write(bytes);
            return new AsyncOperation<uint>((uint)bytes.Length);
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    // Reads as InputStreamOptions.Partial does, the one option the SDK uses
    public class DataReader : IDisposable
    {
        private readonly IInputStream stream;
        private readonly List<byte> loaded = new List<byte>();

        public DataReader(IInputStream inputStream)
        {
            stream = inputStream;
        }

        /// <summary>
        /// The stub stores this value but never reads it. With None, the real DataReader waits for
        /// the full count.
        /// </summary>
        public InputStreamOptions InputStreamOptions { get; set; }

        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return new AsyncOperation<uint>(Load(count));
        }

        private async Task<uint> Load(uint count)
        {
            byte[] bytes = await stream.ReadAsync(count);
            loaded.AddRange(bytes);
            return (uint)bytes.Length;
        }

        public void ReadBytes(byte[] value)
        {
            loaded.CopyTo(0, value, 0, value.Length);
            loaded.RemoveRange(0, value.Length);
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static Windows.Storage.Streams.Buffer CreateFromByteArray(byte[] value)
        {
            return new Windows.Storage.Streams.Buffer((byte[])value.Clone());
        }

        public static void CopyToByteArray(Windows.Storage.Streams.Buffer buffer, out byte[] value)
        {
            value = (byte[])buffer.Bytes.Clone();
        }
    }
}
