// Stand-in for the chat manager hub that the back end connects to: it accepts the back end's
// WebSocket connection on ws://127.0.0.1:PORT (first argument, else 8181), prints each message it
// receives on a line, and sends each line typed on its standard input.
using Fleck;

var port = args.Length > 0 ? args[0] : "8181";
IWebSocketConnection backEnd = null;
new WebSocketServer($"ws://127.0.0.1:{port}").Start(socket =>
{
    socket.OnOpen = () =>
    {
        backEnd = socket;
        Console.WriteLine("hub: back end connected");
    };
    socket.OnMessage = Console.WriteLine;
    socket.OnClose = () =>
    {
        if (backEnd == socket)
            backEnd = null;
        Console.WriteLine("hub: back end disconnected");
    };
});
Console.WriteLine($"hub: listening on ws://127.0.0.1:{port}");
while (Console.ReadLine() is string line)
{
    if (backEnd != null)
        await backEnd.Send(line);
}
await Task.Delay(Timeout.Infinite);
