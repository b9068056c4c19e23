// Stand-in for the Fleck WebSocket server library, which NuGet doesn't serve here: a real
// WebSocket server on HttpListener, with the members that the service and the hub stand-in call.
// It serves every address when the location names 0.0.0.0, else the loopback address only.
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        Action<byte[]> OnPing { get; set; }
        Task Send(string message);
    }

    public class WebSocketServer
    {
        private readonly HttpListener listener = new HttpListener();

        public WebSocketServer(string location)
        {
            var uri = new Uri(location);
            if (uri.Host == "0.0.0.0")
            {
                listener.Prefixes.Add($"http://+:{uri.Port}/");
                return;
            }
            listener.Prefixes.Add($"http://127.0.0.1:{uri.Port}/");
            listener.Prefixes.Add($"http://localhost:{uri.Port}/");
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                    _ = Serve(await listener.GetContextAsync(), config);
            });
        }

        private static async Task Serve(HttpListenerContext context, Action<IWebSocketConnection> config)
        {
            var connection = new Connection();
            config(connection);
            try
            {
                connection.socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                connection.OnOpen?.Invoke();
                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (true)
                {
                    var result = await connection.socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await connection.socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // Binary frames are also decoded as UTF-8 and passed to OnMessage here,
                        // whereas Fleck hands them to OnBinary.
                        connection.OnMessage?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                connection.OnError?.Invoke(ex);
            }
            connection.OnClose?.Invoke();
        }

        private class Connection : IWebSocketConnection
        {
            public WebSocket socket;
            public Action OnOpen { get; set; }
            public Action OnClose { get; set; }
            public Action<string> OnMessage { get; set; }
            public Action<Exception> OnError { get; set; }
            /// <summary>
            /// This stub never invokes it, whereas Fleck calls it when a ping frame arrives.
            /// </summary>
            public Action<byte[]> OnPing { get; set; }

            public Task Send(string message)
            {
                return socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
    }
}
