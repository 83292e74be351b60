// Stand-in for Windows' named pipes in message mode, which Mono lacks on Linux: one Unix domain
// socket a pipe name in the temp folder, each message sent after its length.
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace System.IO.Pipes
{
    internal abstract class PipeStream : Stream
    {
        protected Socket socket;
        // bytes of the current message not read yet
        private int left;

        public bool IsConnected { get; protected set; }
        public bool IsMessageComplete { get { return left == 0; } }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (left == 0)
            {
                byte[] length = new byte[4];
                int got = 0, n = 1;
                while (got < 4 && n > 0)
                    got += n = socket.Receive(length, got, 4 - got, SocketFlags.None);
                if (n == 0)
                {
                    IsConnected = false;
                    return 0;
                }
                left = BitConverter.ToInt32(length, 0);
            }
            int len = socket.Receive(buffer, offset, Math.Min(count, left), SocketFlags.None);
            left = len == 0 ? 0 : left - len;
            return len;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            socket.Send(BitConverter.GetBytes(count));
            socket.Send(buffer, offset, count, SocketFlags.None);
        }

        protected static Socket newSocket()
        {
            return new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        }

        protected override void Dispose(bool disposing)
        {
            if (socket != null)
                socket.Close();
            IsConnected = false;
            base.Dispose(disposing);
        }
    }

    internal class NamedPipeServerStream : PipeStream
    {
        private PipeEndPoint end;
        private Socket listener;

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity, HandleInheritability inheritability)
        {
            // Every argument but the pipe name is ignored here, and nothing exists until
            // WaitForConnection. The Windows class instead creates the pipe instance in its
            // constructor and applies the direction, transmission mode, instance count and
            // security it is given.
            end = new PipeEndPoint(pipeName);
        }

        // listens until one client comes: like a pipe of one instance, it takes no other meanwhile
        public void WaitForConnection()
        {
            listener = newSocket();
            // a socket left by an earlier run
            File.Delete(end.Path);
            listener.Bind(end);
            listener.Listen(1);
            socket = listener.Accept();
            listener.Close();
            IsConnected = true;
        }

        public void Disconnect()
        {
            socket.Close();
            IsConnected = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (listener != null)
                listener.Close();
            base.Dispose(disposing);
        }
    }

    internal class NamedPipeClientStream : PipeStream
    {
        private PipeEndPoint end;

        public NamedPipeClientStream(string serverName, string pipeName, PipeAccessRights desiredAccessRights,
            PipeOptions options, TokenImpersonationLevel impersonationLevel, HandleInheritability inheritability)
        {
            // The server name is ignored, so only a pipe on this machine can be reached. The
            // Windows class connects to the server it is given.
            end = new PipeEndPoint(pipeName);
        }

        public void Connect(int timeout)
        {
            DateTime last = DateTime.Now.AddMilliseconds(timeout);
            while (!IsConnected)
            {
                socket = newSocket();
                try
                {
                    socket.Connect(end);
                    IsConnected = true;
                }
                catch (SocketException)
                {
                    socket.Close();
                    if (DateTime.Now > last)
                        throw new TimeoutException();
                    Thread.Sleep(50);
                }
            }
        }
    }

    internal class PipeEndPoint : EndPoint
    {
        public readonly string Path;

        public PipeEndPoint(string pipeName)
        {
            Path = IO.Path.Combine(IO.Path.GetTempPath(), pipeName);
        }

        public override AddressFamily AddressFamily { get { return AddressFamily.Unix; } }

        // sockaddr_un: the family, then the path ending in a zero byte
        public override SocketAddress Serialize()
        {
            byte[] path = Encoding.UTF8.GetBytes(Path);
            SocketAddress a = new SocketAddress(AddressFamily.Unix, path.Length + 3);
            for (int i = 0; i < path.Length; i++)
                a[i + 2] = path[i];
            return a;
        }
    }
}
