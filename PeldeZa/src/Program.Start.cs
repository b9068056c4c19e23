/*
 * Starts the service and owns its RabbitMQ state. Main loads the settings file next to the binary,
 * opens the agents' loopback websocket server and connects to the hub. It then leaves the RabbitMQ
 * receiver and the update check running in the background and waits forever. The static fields
 * hold the one connection with its publish and event-bus models and consumers: ReconnectRabbitMQ
 * replaces them, then ObsalinPublishInit and ObsalinEventBusPublishInit start consuming, in that
 * order. InitAllAgent registers a channel and names its accounts.
 */
using System.Text;
using ChatManagerShared.ChatM;
using ChatManagerShared.ChatM.RabbitMsgs;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using Websocket.Client;
using static ChatManagerShared.ChatM.ChatUser;

namespace PeldeZa
{
    public partial class Program
    {
        #region Rabbit Variable
        public static bool statePublish = false;
        public static IModel channelModelPublish = null;
        public static EventingBasicConsumer consumerPublish = null;
        public static IConnection connPublish = null;
        public static IModel channelModelEventBusPublish = null;
        public static EventingBasicConsumer consumerEventBusPublish = null;
        public static bool IsRabbitInitiated = false;
        #endregion

        public static async Task Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            gConf.Load(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            // A first argument overrides the configured port and must be a number.
            serverPort = args.Length > 0 ? int.Parse(args[0]) : gConf.ServerPort;
            await StartWebSocketServer(serverPort.Value);
            Log.Information($"Agents' websocket server on port {serverPort}");
            // A null ReconnectTimeout turns off the client's reconnect after a quiet period.
            socketServer = new WebsocketClient(new Uri(gConf.HubUrl))
            {
                ReconnectTimeout = null
            };
            socketServer.MessageReceived.Subscribe(MsgWebsocketSocketServer);
            await socketServer.Start();
            _ = Task.Run(InitRabbitReceiver);
            StartCheckUpdate();
            // Keeps the process alive; the update path ends it with Environment.Exit.
            await Task.Delay(Timeout.Infinite);
        }

        public static void ObsalinPublishInit(RabbitConfigSetting setting)
        {
            ReconnectRabbitMQ();
            if (IsRabbitInitiated == false)
                return;
            // Queue messages take the same path as messages from local websocket agents, with no
            // socket. With auto-acknowledge, a message counts as delivered once it is handed to
            // the handler.
            consumerPublish.Received += (sender, e) => AgentOnMessage(null, Encoding.UTF8.GetString(e.Body.Span));
            channelModelPublish.BasicConsume(setting.QueueName, true, consumerPublish);
        }

        public static void ObsalinEventBusPublishInit(RabbitConfigSetting setting)
        {
            if (IsRabbitInitiated == false)
                return;
            consumerEventBusPublish.Received += (sender, e) =>
                MsgWebsocketSocketServer(ResponseMessage.TextMessage(Encoding.UTF8.GetString(e.Body.Span)));
            channelModelEventBusPublish.BasicConsume(setting.EventBusQueueName, true, consumerEventBusPublish);
        }

        public static void InitAllAgent(Channel channel, AgentType agentType)
        {
            if (gConf.DaftarChannel.Contains(channel) == false)
                gConf.DaftarChannel.Add(channel);
            if (channel.DaftarEmail.Count == 0)
                channel.DaftarEmail.Add(new Account
                {
                    tenantId = channel.tenantId
                });
            for (int i = 0; i < channel.DaftarEmail.Count; i++)
            {
                // Accounts are numbered by position: tenant 12 with two accounts gives keys 12_0
                // and 12_1 and BCChannelKd AGENT_12_0 and AGENT_12_1, the code that StopAgent
                // searches child processes for.
                channel.DaftarEmail[i].key = $"{channel.tenantId}_{i}";
                channel.DaftarEmail[i].BCChannelKd = $"{agentType}_{channel.tenantId}_{i}";
            }
        }
    }
}
