/*
 * RabbitMQ plumbing, a version check, an HTTP fetch and a child-process lookup used by Program.
 * Connect hands out the long-lived connection, models and consumers that Program keeps in static
 * fields and later closes with ClosePublishModel and ShutdownConnection. Publish instead opens a
 * short-lived connection of its own for each message. AutoUpdate reads gConf for its address and
 * interval and calls back into Program when a newer version appears. BashUtils lets Program find
 * its own child processes by words in their command lines.
 */
using System.Diagnostics;
using System.Text;
using ChatManagerShared.ChatM;
using ChatManagerShared.ChatM.RabbitMsgs;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RestSharp;
using static ChatManagerShared.ChatM.ChatUser;

namespace Obsalin
{
    public static class ObsalinImbasPublish
    {
        public static class RabbitConfig
        {
            /// <summary>
            /// Connects and declares the publish queue and, with eventBus, the event-bus queue; the
            /// consumers are made but not started. Throws when the server can't be reached.
            /// </summary>
            public static bool Connect(RabbitConfigSetting setting, out IModel model, out EventingBasicConsumer consumer,
                out IConnection connection, bool eventBus, out IModel eventBusModel, out EventingBasicConsumer eventBusConsumer)
            {
                // An unreachable server throws here, so callers get an exception rather than
                // false. Both models share this one connection, and each consumer is made on its
                // own model.
                connection = CreateFactory(setting).CreateConnection();
                model = CreateModel(connection, setting.QueueName);
                consumer = new EventingBasicConsumer(model);
                eventBusModel = eventBus ? CreateModel(connection, setting.EventBusQueueName) : null;
                eventBusConsumer = eventBus ? new EventingBasicConsumer(eventBusModel) : null;
                return connection.IsOpen;
            }

            public static void Publish(RabbitConfigSetting setting, string message)
            {
                // Opens and closes a connection per message. The empty exchange name is the
                // default exchange, which routes by queue name, so the message lands straight in
                // that queue.
                using var connection = CreateFactory(setting).CreateConnection();
                using var model = CreateModel(connection, setting.QueueName);
                model.BasicPublish("", setting.QueueName, null, Encoding.UTF8.GetBytes(message));
            }

            public static void ClosePublishModel(IModel model)
            {
                if (model?.IsOpen == true)
                    model.Close();
            }

            public static void ShutdownConnection(IConnection connection)
            {
                if (connection?.IsOpen == true)
                    connection.Close();
            }

            private static ConnectionFactory CreateFactory(RabbitConfigSetting setting)
            {
                return new ConnectionFactory
                {
                    HostName = setting.HostName,
                    Port = setting.Port,
                    UserName = setting.UserName,
                    Password = setting.Password
                };
            }

            private static IModel CreateModel(IConnection connection, string queue)
            {
                var model = connection.CreateModel();
                // The queue is non-durable, non-exclusive and not auto-deleted. Declaring it again
                // with the same settings changes nothing, while an existing queue with different
                // settings makes the broker close the channel.
                model.QueueDeclare(queue, false, false, false);
                return model;
            }
        }
    }

    /// <summary>
    /// Reads the latest version from the update address now and at each interval. When it is newer
    /// than this one, onUpdate gets the busy channel that holds the install back, or null when none is busy.
    /// </summary>
    public class AutoUpdate
    {
        private readonly Action<bool, string> report;
        private readonly Action<Channel> onUpdate;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        public AutoUpdate(Action<bool, string> report, Action<Channel> onUpdate)
        {
            this.report = report;
            this.onUpdate = onUpdate;
        }

        public async Task Run()
        {
            // This is the version of the assembly holding AutoUpdate, not necessarily that of the
            // program's entry assembly.
            var running = typeof(AutoUpdate).Assembly.GetName().Version;
            while (cancel.IsCancellationRequested == false)
            {
                try
                {
                    var latest = Version.Parse(HttpUtility.Get(gConf.AutoUpdateUrl).Trim());
                    report(true, $"AutoUpdate: latest {latest}, running {running}");
                    if (latest > running)
                        onUpdate(gConf.DaftarChannel.FirstOrDefault(ch => ch.IsActive));
                }
                catch (Exception ex)
                {
                    report(false, $"AutoUpdate: {ex.Message}");
                }
                // ContinueWith swallows the cancellation, so Stop ends the wait at once and the
                // loop test then exits.
                await Task.Delay(TimeSpan.FromSeconds(gConf.AutoUpdateIntervalSecond), cancel.Token).ContinueWith(_ => { });
            }
        }

        public void Stop()
        {
            cancel.Cancel();
        }
    }

    public static class HttpUtility
    {
        public static string Get(string url)
        {
            using var client = new RestClient();
            return client.Get(new RestRequest(url)).Content;
        }
    }

    public static class BashUtils
    {
        public static Task<string> GetPidForKillByChTokenId(int parentPid, string channelKd, string token)
        {
            return GetChildPids(parentPid, channelKd, token);
        }

        public static Task<string> GetPidForStopAgentByChOpenAIv2(int parentPid, string channelKd)
        {
            return GetChildPids(parentPid, channelKd);
        }

        /// <summary>
        /// The ids, space-separated, of the child processes whose command line holds every word,
        /// the asking bash left out.
        /// </summary>
        private static async Task<string> GetChildPids(int parentPid, params string[] words)
        {
            // Each word adds one awk condition, so a line must contain every word. For example,
            // words A and B give  && index($0, "A") && index($0, "B").
            var filter = string.Concat(words.Select(word => $" && index($0, \"{word}\")"));
            var startInfo = new ProcessStartInfo("bash")
            {
                RedirectStandardOutput = true
            };
            startInfo.ArgumentList.Add("-c");
            // ps lists the direct children of parentPid with pid and command line and no header.
            // $$ sits outside the single quotes, so bash expands it to its own pid, and awk drops
            // bash itself, which is also such a child. xargs joins the remaining pids into one
            // line, for example 101 102.
            startInfo.ArgumentList.Add($"ps -o pid=,args= --ppid {parentPid} | awk -v me=$$ '$1 != me{filter} {{ print $1 }}' | xargs");
            using var bash = Process.Start(startInfo);
            // Reading all output before waiting keeps the child from blocking on a full pipe.
            var pids = await bash.StandardOutput.ReadToEndAsync();
            await bash.WaitForExitAsync();
            return pids.Trim();
        }
    }
}
