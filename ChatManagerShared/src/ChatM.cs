/*
 * Settings, shared state and small helpers used across Program and Obsalin. gConf is filled once
 * by Load from the settings file and then holds the runtime list of tenant channels and the last
 * reported agent. Extensions wraps Newtonsoft conversion, one-at-a-time iteration, file writing
 * and script launching. JsonTextConverter lets a message's data field arrive either as text or as
 * raw JSON. The nested namespaces define the hub command names, the message shapes exchanged with
 * the hub and the RabbitMQ connection settings.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ChatManagerShared.ChatM.RabbitMsgs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static ChatManagerShared.ChatM.ChatUser;

namespace ChatManagerShared.ChatM
{
    /// <summary>
    /// The settings, which Load sets from appsettings.json at start, and the state the service keeps.
    /// </summary>
    public static class gConf
    {
        public static string PathRoot { get; set; }
        public static string PathUpdate { get; set; }
        public static string PathAgents { get; set; }
        public static string AgentProgram { get; set; }
        public static int ServerPort { get; set; }
        public static string HubUrl { get; set; }
        public static string AutoUpdateUrl { get; set; }
        public static int AutoUpdateIntervalSecond { get; set; }
        public static string AutoUpdateSilentAutoInstallUrl { get; set; }
        public static int RabbitMQHostConnectionCheckIntervalSecond { get; set; }
        public static RabbitConfigSetting RabbitConfigSetting { get; set; }
        public static ChannelM channelM { get; set; }

        /// <summary>
        /// Channels are looked up here by tenantId, and the first match wins;
        /// MsgWebsocketSocketServer, InitAllAgent and GetChannel add to it.
        /// </summary>
        public static List<Channel> DaftarChannel { get; set; } = new List<Channel>();
        /// <summary>
        /// Recomputed on every read by flattening each channel's accounts, so it includes accounts
        /// added since the last call.
        /// </summary>
        public static IEnumerable<Account> DaftarEmail => DaftarChannel.SelectMany(ch => ch.DaftarEmail);
        public static AgentM.Agent socketAgents { get; set; }
        /// <summary>
        /// Serializing a null socketAgents gives the text null; InitRabbitReceiver waits for a
        /// non-null value before logging it.
        /// </summary>
        public static string SocketAgentsConvertToJson => socketAgents.convertToJson();

        public static void updateData(AgentM.Agent agent)
        {
            socketAgents = agent;
        }

        public static void Load(string path)
        {
            // Each top-level key must name a public static property here exactly, case included;
            // an unknown key makes GetProperty return null and SetValue throw, which ends startup.
            // Keys that are left out keep their current values. Example: "ServerPort": 8080
            // becomes the int 8080 through ToObject.
            foreach (var setting in JObject.Parse(File.ReadAllText(path)).Properties())
            {
                var property = typeof(gConf).GetProperty(setting.Name);
                property.SetValue(null, setting.Value.ToObject(property.PropertyType));
            }
        }
    }

    public static class Extensions
    {
        public static T ConvertToM<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        public static T ConvertToM<T>(this JToken token) => token.ToObject<T>();

        public static string convertToJson(this object value) => JsonConvert.SerializeObject(value);

        /// <summary>
        /// Runs the action in order; on a List&lt;T&gt;, the list's own ForEach method is chosen
        /// instead of this one.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// Awaits each action before starting the next, so actions never overlap, and the first
        /// exception stops the rest.
        /// </summary>
        public static async Task ForEachAsync<T>(this IEnumerable<T> items, Func<T, Task> action)
        {
            foreach (var item in items)
                await action(item);
        }

        public static void CreateFile(this string text, string path) => File.WriteAllText(path, text);

        public static void ExecuteFile(this string path)
        {
            // Linux runs the file through bash, other systems through cmd /c; the call returns as
            // soon as the process starts, without waiting for it.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                Process.Start("bash", new[] { path });
            else
                Process.Start("cmd", new[] { "/c", path });
        }

        public static Task<Channel.Chat> GetChat(this BotResponse response, Channel.Staged staged, string uniqueKey)
        {
            // Builds an outgoing chat whose message is the whole response as JSON, tagged with the
            // staging's id and the given key; the returned task is already complete.
            return Task.FromResult(new Channel.Chat
            {
                id = IdGenerator2.NextId().ToString(),
                status = Channel.Chat.eStatus.Outgoing,
                stagingId = staged.id,
                uniqueKey = uniqueKey,
                message = response.convertToJson()
            });
        }
    }

    /// <summary>
    /// Reads any JSON value into a string: a string as it is, an object or array as its JSON text.
    /// </summary>
    public class JsonTextConverter : JsonConverter<string>
    {
        public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            // An object or array is kept as compact JSON text, and anything else goes through the
            // string cast: {"a":1} becomes the text {"a":1}, "x" becomes x, 5 becomes "5" and null
            // stays null.
            return token.Type is JTokenType.Object or JTokenType.Array ? token.ToString(Formatting.None) : (string)token;
        }

        /// <summary>
        /// Writes the text back as a JSON string, so an object that was read in goes out quoted
        /// rather than as an object.
        /// </summary>
        public override void WriteJson(JsonWriter writer, string value, JsonSerializer serializer) => writer.WriteValue(value);
    }

    public static class misc
    {
        public static string getRandomString(int length)
        {
            // Draws each of the length characters independently, with repeats allowed, from 26
            // capitals, 26 small letters and 10 digits; length 10 gives a 10-character id.
            return new string(Random.Shared.GetItems<char>("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length));
        }
    }

    public class AgentM
    {
        public class Agent
        {
            public long id { get; set; }
            public string name { get; set; }
            public long tenantId { get; set; }
        }
    }

    public enum AgentType
    {
        AGENT
    }
}

namespace ChatManagerShared.ChatM.ObsalinSignalR
{
    /// <summary>
    /// The command names of the messages that the hub and the agents send.
    /// </summary>
    public static class ObsalinHub
    {
        /// <summary>
        /// AgentOnMessage matches agent commands with Contains, so AGENTS also matches
        /// AGENTS_ONLINE and AGENTS_OFFLINE, while AGENTS_CHANNEL is excluded in that test.
        /// </summary>
        public const string Agents = "AGENTS";
        public const string SendMessage = "SEND_MESSAGE";
        public const string AgentsChannel = "AGENTS_CHANNEL";
        public const string AgentsOnline = "AGENTS_ONLINE";
        public const string AgentsOffline = "AGENTS_OFFLINE";
    }

    public class HubM
    {
        public class HubParam
        {
            public string cmd { get; set; }
            public long tenantId { get; set; }
            /// <summary>
            /// Lets data arrive as a JSON object or array and still be held as its text.
            /// </summary>
            [Newtonsoft.Json.JsonConverter(typeof(JsonTextConverter))]
            public string data { get; set; }
            public long agentId { get; set; }
            public long adminId { get; set; }
            public string uniqueKey { get; set; }
            public ChatUser receiver { get; set; }

            public Channel.Chat CreateChatMessage(ChannelM channel, string id = null)
            {
                var chat = new Channel.Chat
                {
                    id = id ?? IdGenerator2.NextId().ToString(),
                    status = Channel.Chat.eStatus.Incoming,
                    message = data
                };
                // The incoming chat carries data unchanged as its message and is appended to the
                // given channel; without an id, a generated one is used.
                channel.Chats.Add(chat);
                return chat;
            }
        }
    }
}

namespace ChatManagerShared.ChatM.Whatsapp
{
    public class HubChatModel
    {
        public class ReceiveChat
        {
            public long tenantId { get; set; }
            public Data data { get; set; }
        }

        public class Data
        {
            public ChatUser channel { get; set; }
            public Channel.Staged staged { get; set; }
        }

        public class Broadcast
        {
            public ChatUser channel { get; set; }
            public string message { get; set; }
        }
    }
}

namespace ChatManagerShared.ChatM.RabbitMsgs
{
    public class RabbitConfigSetting
    {
        public string HostName { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string QueueName { get; set; }
        public string EventBusQueueName { get; set; }
    }
}
