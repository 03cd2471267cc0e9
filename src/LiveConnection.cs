/*
 * Wraps one client WebSocket so callers can open it with a bearer token and 30-second keep-alive,
 * send UTF-8 text messages and receive whole text messages rebuilt from frames. Connect must run
 * before Send or Receive, and Dispose aborts the socket, which ends any pending call.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

[assembly: AssemblyTitle("MouseWalk")]
[assembly: AssemblyProduct("MouseWalk")]
[assembly: AssemblyVersion("1.0.14.0")]
[assembly: AssemblyFileVersion("1.0.14.0")]

namespace MouseMileage
{
    public sealed class LiveConnection : ILiveConnection, IDisposable
    {
        private readonly System.Net.WebSockets.ClientWebSocket socket = new System.Net.WebSockets.ClientWebSocket();
        
        public bool Connected { get { return socket.State == System.Net.WebSockets.WebSocketState.Open; } }

        public async System.Threading.Tasks.Task Connect(Uri uri, string token, System.Threading.CancellationToken cancellation)
        {
            // Options apply to the opening handshake, so they must be set before ConnectAsync.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
            await socket.ConnectAsync(uri, cancellation).ConfigureAwait(false);
        }

        public System.Threading.Tasks.Task Send(string text, System.Threading.CancellationToken cancellation)
        {
            return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), System.Net.WebSockets.WebSocketMessageType.Text, true, cancellation);
        }

        public async System.Threading.Tasks.Task<string> Receive(System.Threading.CancellationToken cancellation)
        {
            // The 8192-byte buffer is reused for each frame, while the stream collects the whole
            // message.
            var buffer = new byte[8192];
            using (var data = new MemoryStream())
            {
                while (true)
                {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation).ConfigureAwait(false);
                    // A close frame yields null instead of text, so callers can tell that the peer
                    // ended the session.
                    if (part.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) return null;
                    // Binary frames are rejected, and the total is capped at 2097152 bytes: 256
                    // full 8192-byte frames reach the cap exactly, and one more byte throws.
                    if (part.MessageType != System.Net.WebSockets.WebSocketMessageType.Text || data.Length + part.Count > 2097152) throw new InvalidDataException("실시간 응답을 읽지 못했어요.");
                    data.Write(buffer, 0, part.Count);
                    if (part.EndOfMessage) return Encoding.UTF8.GetString(data.ToArray());
                }
            }
        }

        public void Dispose()
        {
            // Abort errors are ignored so that Dispose still runs.
            try { socket.Abort(); } catch { }
            socket.Dispose();
        }
    }
}
