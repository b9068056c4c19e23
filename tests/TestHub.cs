/*
 * Sets up shared test fixtures once per run: the static constructor loads settings, starts a local
 * WebSocket server that drops every incoming message into Received, connects Program.socketServer
 * to it, and writes an executable agent script into a fresh temporary agents directory. Tests call
 * Clear before acting, drive the program with Send, then read its replies with Next or poll side
 * effects with Until. Parallel tests are disabled because all of this is shared static state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ChatManagerShared.ChatM;
using ChatManagerShared.ChatM.RabbitMsgs;
using Fleck;
using Newtonsoft.Json;
using PeldeZa;
using Serilog;
using Websocket.Client;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// What the tests share: the settings of appsettings.json, a hub of their own on 127.0.0.1 that
    /// keeps what the service sends it, an agent script that writes down its arguments and input,
    /// and a wait for what happens in the background.
    /// </summary>
    public static class TestHub
    {
        public static readonly BlockingCollection<string> Received = new BlockingCollection<string>();
        public static readonly string Agent;

        static TestHub()
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            gConf.Load(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            var received = Received;
            new WebSocketServer("ws://127.0.0.1:18181").Start(socket => socket.OnMessage = received.Add);
            Program.socketServer = new WebsocketClient(new Uri("ws://127.0.0.1:18181"));
            // Blocks until connected, so no test can send before the socket is up.
            Program.socketServer.Start().Wait();
            gConf.PathAgents = Directory.CreateTempSubdirectory().FullName;
            gConf.AgentProgram = "agent.sh";
            Agent = Path.Combine(Directory.CreateDirectory(Path.Combine(gConf.PathAgents, "ChatManagerJS")).FullName, "agent.sh");
            // The script writes its arguments to agent.sh.args, appends each stdin line to
            // agent.sh.lines, then sleeps forever so the process stays alive.
            File.WriteAllText(Agent, "#!/bin/sh\necho \"$@\" > \"$0.args\"\nwhile read -r line; do echo \"$line\" >> \"$0.lines\"; done\nwhile true; do sleep 1; done\n");
            File.SetUnixFileMode(Agent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public static void Clear()
        {
            // TryTake with no timeout returns false at once on an empty queue, so this loop ends
            // when it is empty.
            while (Received.TryTake(out _))
            {
            }
        }

        public static string Next()
        {
            // Waits up to 10000 ms for one message, otherwise fails the test.
            Assert.True(Received.TryTake(out var message, 10000), "the hub got nothing");
            return message;
        }

        public static void Send(object message)
        {
            // Feeds the JSON to the program's handler as though the hub had sent it.
            Program.MsgWebsocketSocketServer(ResponseMessage.TextMessage(JsonConvert.SerializeObject(message)));
        }

        public static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (condition() == false)
            {
                // Checks every 50 ms and fails once 10 seconds have passed.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(50);
            }
        }

        public static RabbitConfigSetting Queues(string publish, string eventBus = null)
        {
            // The Guid suffix gives each call its own queue names; a null eventBus yields a name
            // starting with ".".
            return new RabbitConfigSetting
            {
                HostName = "localhost",
                Port = 5672,
                UserName = "guest",
                Password = "guest",
                QueueName = $"{publish}.{Guid.NewGuid()}",
                EventBusQueueName = $"{eventBus}.{Guid.NewGuid()}"
            };
        }
    }
}
