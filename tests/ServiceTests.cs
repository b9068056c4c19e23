/*
 * Drives the running service from the outside and checks where each message ends up: relayed to
 * the hub, kept in the static gConf, published to RabbitMQ, or turned into started and stopped
 * agent processes. Messages enter through the WebSocket server, through Program.AgentOnMessage,
 * through TestHub.Send, or through queues on a RabbitMQ broker on localhost. Because gConf and the
 * agent processes outlive each test, every test uses its own tenant ids and ports. Work that
 * finishes in the background is awaited with TestHub.Until rather than checked at once.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using ChatManagerShared.ChatM;
using ChatManagerShared.ChatM.ObsalinSignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obsalin;
using PeldeZa;
using RabbitMQ.Client;
using static ChatManagerShared.ChatM.ChatUser;

namespace Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so TestHub.Clear runs before
        /// each one.
        /// </summary>
        public ServiceTests()
        {
            TestHub.Clear();
        }

        /// <summary>
        /// Single throws when the tenant is missing or listed twice, so each test must use tenant
        /// ids that no other test touches.
        /// </summary>
        private static Channel Tenant(long tenantId) => gConf.DaftarChannel.Single(ch => ch.tenantId == tenantId);

        private static string Get(string queue)
        {
            // Polls with BasicGet, with autoAck true, until a message is there. The message leaves
            // the queue as it is read, and its body is decoded as UTF-8.
            using var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
            using var model = connection.CreateModel();
            BasicGetResult result = null;
            TestHub.Until(() => (result = model.BasicGet(queue, true)) != null);
            return Encoding.UTF8.GetString(result.Body.Span);
        }

        [Fact]
        public async Task AgentReplyIsRelayedToTheHub_SendMessageRaw()
        {
            // Port 18282 is used only by this test, and the agent connects on the loopback
            // address.
            await Program.StartWebSocketServer(18282);
            using var agent = new ClientWebSocket();
            await agent.ConnectAsync(new Uri("ws://127.0.0.1:18282"), CancellationToken.None);
            var reply = new { tenantId = 1, cmd = "REPLY", data = "{\"text\":\"hi\"}" }.convertToJson();
            await agent.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);

            // The data went in as a string of JSON and comes out encoded once more as a JSON
            // string, so it is deserialized a second time before being compared.
            var relayed = JObject.Parse(TestHub.Next());
            Assert.Equal("REPLY", (string)relayed["cmd"]);
            Assert.Equal("{\"text\":\"hi\"}", JsonConvert.DeserializeObject<string>((string)relayed["data"]));
            // Every non-loopback IPv4 address of this machine must refuse the connection, which
            // shows that the server listens on loopback only.
            var others = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && IPAddress.IsLoopback(a) == false);
            foreach (var address in others)
                await Assert.ThrowsAsync<WebSocketException>(() => new ClientWebSocket().ConnectAsync(new Uri($"ws://{address}:18282"), CancellationToken.None));

            // With SendMessage, the data is relayed exactly as given rather than encoded again as
            // the REPLY above was. The connection argument is null here.
            Program.AgentOnMessage(null, new { cmd = ObsalinHub.SendMessage, data = "{\"text\":\"raw\"}" }.convertToJson());
            Assert.Equal("{\"text\":\"raw\"}", (string)JObject.Parse(TestHub.Next())["data"]);
        }

        [Fact]
        public void AgentDataFromAnAgentOrTheHubIsKept()
        {
            // From an agent, the Agents list arrives as a JSON string under data, and the listed
            // name ends up in gConf.socketAgents.
            Program.AgentOnMessage(null, new { cmd = ObsalinHub.Agents, data = "{\"data\":[{\"id\":1,\"name\":\"ana\"}]}" }.convertToJson());
            Assert.Equal("ana", gConf.socketAgents.name);

            // From the hub, an AgentsOnline list arrives as a plain object instead, and it
            // replaces the stored agent.
            TestHub.Send(new { isChatManager = 1, tenantId = 201, cmd = ObsalinHub.AgentsOnline, data = new { data = new[] { new { id = 2, name = "bo" } } } });
            Assert.Equal("bo", gConf.socketAgents.name);
        }

        [Fact]
        public void ChannelSettingsMergeIntoChannelM_ElseAreRelayed()
        {
            var settings = new { cmd = ObsalinHub.AgentsChannel, data = "{\"data\":{\"orgId\":5,\"Merchant\":\" \",\"isChatManager\":1}}" }.convertToJson();
            // The current channelM is saved and put back before the last assertion, so later tests
            // still see it even if that assertion fails.
            var kept = gConf.channelM;
            gConf.channelM = new ChannelM { Merchant = "old", internalName = "kept" };
            // The settings are merged: orgId and isChatManager are taken over, a whitespace-only
            // Merchant becomes null, and internalName, which is absent from the payload, keeps its
            // old value.
            Program.AgentOnMessage(null, settings);
            Assert.Equal(5, gConf.channelM.orgId);
            Assert.Null(gConf.channelM.Merchant);
            Assert.Equal("kept", gConf.channelM.internalName);
            Assert.Equal(1, gConf.channelM.isChatManager);

            gConf.channelM = null;
            // When there is no channelM to merge into, the same settings are relayed to the hub
            // instead.
            Program.AgentOnMessage(null, settings);
            gConf.channelM = kept;
            Assert.Equal(ObsalinHub.AgentsChannel, (string)JObject.Parse(TestHub.Next())["cmd"]);
        }

        [Fact]
        public void HubMessageNotFromChatManagerRegistersTenantAndAnswers()
        {
            // A message without isChatManager registers tenant 301 with one account. The hub is
            // then answered with an Agents command whose data is the received data, encoded as a
            // JSON string.
            TestHub.Send(new { tenantId = 301, cmd = "CHANNEL", data = new { name = "shop" } });
            Assert.Single(Tenant(301).DaftarEmail);
            var answer = JObject.Parse(TestHub.Next());
            Assert.Equal(ObsalinHub.Agents, (string)answer["cmd"]);
            Assert.Equal("{\"name\":\"shop\"}", JsonConvert.DeserializeObject<string>((string)answer["data"]));
        }

        [Fact]
        public void ReceiveChatStartsTheAgentOfANewTenant_WithoutSenderEndsIt()
        {
            // A first RECEIVE_CHAT with a sender, for new tenant 401, marks its only account busy
            // and the tenant active. It then starts an agent whose .args file shows the account
            // code AGENT_401_0 followed by the uniqueKey.
            TestHub.Send(new { isChatManager = 1, tenantId = 401, requestType = 2, responsePublic = "s401", uniqueKey = "uk401", cmd = "RECEIVE_CHAT", data = new { channel = new { tenantId = 401, sender = "bob" } } });
            var akun = Tenant(401).DaftarEmail.Single();
            Assert.True(akun.IsBusy && Tenant(401).IsActive);
            TestHub.Until(() => File.Exists(TestHub.Agent + ".args") && File.ReadAllText(TestHub.Agent + ".args") == "AGENT_401_0 uk401\n");

            // Plain text from the hub for this tenant must reach the running agent, which the test
            // sees once the text appears in the .lines file.
            TestHub.Send(new { isChatManager = 1, tenantId = 401, text = "hello agent" });
            TestHub.Until(() => File.Exists(TestHub.Agent + ".lines") && File.ReadAllText(TestHub.Agent + ".lines").Contains("hello agent"));
            // This thread can only end through ThreadInterruptedException. Its ending within 10
            // seconds below therefore shows that closing the session interrupts the account's
            // queued threads.
            var queued = new Thread(() =>
            {
                try
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                catch (ThreadInterruptedException)
                {
                }
            });
            queued.Start();
            akun.QueuedThread.Add(queued);

            // A RECEIVE_CHAT without a sender ends the session. The process exits, the account and
            // tenant are freed, and webSession is cleared.
            TestHub.Send(new { isChatManager = 1, tenantId = 401, cmd = "RECEIVE_CHAT", data = new { channel = new { tenantId = 401 } } });
            TestHub.Until(() => akun.process.HasExited);
            Assert.False(akun.IsBusy || Tenant(401).IsActive);
            Assert.Null(akun.webSession);
            Assert.True(queued.Join(10000));
        }

        [Fact]
        public async Task StopAgentAndKillByChannelEndOnlyThatChannelsAgents()
        {
            // Three agents with distinct codes are run. Stopping the first by channel and killing
            // the second by its code must leave the third running, and the test then kills the
            // third itself so that no process outlives it.
            var accounts = new[] { "AGENT_501_0", "AGENT_502_0", "AGENT_503_0" }
                .Select(kd => new Account { BCChannelKd = kd, UniqueString = "u" + kd }).ToList();
            foreach (var akun in accounts)
                await akun.Run();
            await Program.StopAgent(accounts[0], byChannel: true);
            await Program.KillByChannel(accounts[1], accounts[1].BCChannelKd);
            TestHub.Until(() => accounts[0].process.HasExited && accounts[1].process.HasExited);
            Assert.False(accounts[2].process.HasExited);
            accounts[2].process.Kill();
        }

        [Fact]
        public async Task UnknownSessionThrows_NoProcessToStopIsLogged()
        {
            // An unknown session makes RunAgent throw NullReferenceException. Stopping or killing
            // a code that has no process only has to complete without throwing.
            await Assert.ThrowsAsync<NullReferenceException>(() => Program.RunAgent("no such session"));
            await Program.StopAgent(new Account { BCChannelKd = "AGENT_none" }, byChannel: true);
            await Program.KillByChannel(new Account(), "AGENT_none");
        }

        [Fact]
        public async Task ExpiredAccountsAreStoppedAndFreed()
        {
            var channel = new Channel { tenantId = 701, IsActive = true };
            // An untilDatetime one second in the past makes the account expired from the very
            // first check.
            var expired = new Account { IsBusy = true, untilDatetime = DateTime.Now.AddSeconds(-1), BCChannelKd = "AGENT_701_0", UniqueString = "u701" };
            await expired.Run();
            channel.DaftarEmail.Add(expired);
            gConf.DaftarChannel.Add(channel);
            // With a one-second interval, the unawaited expiry loop soon reaches this account. It
            // must end the process, mark the channel inactive and free the account.
            gConf.RabbitMQHostConnectionCheckIntervalSecond = 1;
            _ = Program.GetRabbitExpired();
            TestHub.Until(() => expired.process.HasExited && channel.IsActive == false);
            Assert.False(expired.IsBusy);
        }

        [Fact]
        public void BroadcastChatMakesConversationsAndPublishesTheMessage()
        {
            gConf.RabbitConfigSetting = TestHub.Queues("broadcast");
            // Two nextStaging entries give tenant 801 two conversations, and each conversation has
            // carol as its receiver.
            TestHub.Send(new
            {
                isChatManager = 1, tenantId = 801, requestType = 2, responsePublic = "s801", uniqueKey = "uk801", cmd = "BROADCAST_CHAT",
                channel = new { tenantId = 801 }, message = "Promo today", receiver = new { tenantId = 801, sender = "carol" },
                nextStaging = new[]
                {
                    new { id = 11, text = "Pick one", choices = new[] { new { title = "A", value = "a" } }, naiveBayesCompares = new[] { new { id = 101 } } },
                    new { id = 12, text = "Second", choices = new[] { new { title = "B", value = "b" } }, naiveBayesCompares = new[] { new { id = 102 } } }
                }
            });
            var conversations = Tenant(801).DaftarChannel;
            Assert.Equal(2, conversations.Count);
            Assert.All(conversations, c => Assert.Equal("carol", c.receiver.sender));
            // In the second conversation, the first chat has a 10-character id. The second chat
            // holds the stage's menu, with choices renamed to singleChoices. The third is an
            // OutgoingStaging chat whose stagingId, 102, comes from that stage's
            // naiveBayesCompares.
            var chats = conversations[1].Chats;
            Assert.Equal(10, chats[0].id.Length);
            var menu = JObject.Parse(chats[1].message);
            Assert.Equal("Pick one", (string)menu["text"]);
            Assert.Equal("a", (string)menu["singleChoices"][0]["value"]);
            Assert.Equal((Channel.Chat.eStatus.OutgoingStaging, 102L), (chats[2].status, chats[2].stagingId.Value));

            // The broadcast is published with the SendMessage command, and its data is a JSON
            // string that holds the message text.
            var published = JObject.Parse(Get(gConf.RabbitConfigSetting.QueueName));
            Assert.Equal(ObsalinHub.SendMessage, (string)published["cmd"]);
            Assert.Equal("Promo today", (string)JObject.Parse((string)published["data"])["message"]);

            // With an empty nextStaging, tenant 802 still becomes active, but no conversation is
            // created.
            TestHub.Send(new { isChatManager = 1, tenantId = 802, cmd = "BROADCAST_CHAT", channel = new { tenantId = 802 }, message = "None", nextStaging = new object[0] });
            Assert.True(Tenant(802).IsActive);
            Assert.Empty(Tenant(802).DaftarChannel);
        }

        [Fact]
        public async Task InitRabbitReceiverRelaysThePublishAndEventBusQueues()
        {
            // Messages on QueueName must reach the hub with their cmd kept. Messages on
            // EventBusQueueName have their data re-encoded as a JSON string, so "y" arrives as
            // "\"y\"".
            var setting = gConf.RabbitConfigSetting = TestHub.Queues("publish", "bus");
            gConf.updateData(new AgentM.Agent { name = "ana" });
            await Program.InitRabbitReceiver();
            Assert.True(Program.IsRabbitInitiated);

            ObsalinImbasPublish.RabbitConfig.Publish(setting, new { cmd = "REPLY", data = "\"x\"" }.convertToJson());
            Assert.Equal("REPLY", (string)JObject.Parse(TestHub.Next())["cmd"]);

            // Pointing QueueName at the event bus queue makes the next Publish land there.
            setting.QueueName = setting.EventBusQueueName;
            ObsalinImbasPublish.RabbitConfig.Publish(setting, new { tenantId = 901, cmd = "CHANNEL", data = "y" }.convertToJson());
            Assert.Equal("\"y\"", (string)JObject.Parse(TestHub.Next())["data"]);
        }

        [Fact]
        public void ReconnectAfterClose_FailedConnectLeavesNotInitiated()
        {
            // The sequence is reconnect, close, reconnect: closing must leave connPublish shut,
            // and reconnecting must open it again.
            gConf.RabbitConfigSetting = TestHub.Queues("reconnect", "bus");
            Program.ReconnectRabbitMQ();
            Program.TutupRabbitMQ();
            Assert.False(Program.connPublish.IsOpen);
            Program.ReconnectRabbitMQ();
            Assert.True(Program.IsRabbitInitiated && Program.connPublish.IsOpen);

            // Port 1 makes the connection fail, and ReconnectRabbitMQ then returns without
            // throwing and with IsRabbitInitiated false.
            gConf.RabbitConfigSetting.Port = 1;
            Program.ReconnectRabbitMQ();
            Assert.False(Program.IsRabbitInitiated);
        }

        [Fact]
        public void UpdateCheckWithABusyChannelMarksNeedUpdate_SameVersionDoesNothing()
        {
            // The server loop below captures this variable, so changing it changes every reply
            // after that.
            var version = "1.0.0.0";
            var checks = 0;
            // A local HTTP server on port 18090 answers every request with the current version
            // string and counts the checks.
            using var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:18090/");
            server.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await server.GetContextAsync();
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(version));
                    context.Response.Close();
                    checks++;
                }
            });
            // The account stays busy for an hour, well past the end of the test, so tenant 1001
            // keeps a busy channel throughout.
            gConf.DaftarChannel.Add(new Channel { tenantId = 1001, IsActive = true, DaftarEmail = { new Account { IsBusy = true, untilDatetime = DateTime.Now.AddHours(1) } } });
            gConf.AutoUpdateUrl = "http://127.0.0.1:18090/version";
            gConf.AutoUpdateIntervalSecond = 1;
            Program.StartCheckUpdate();
            TestHub.Until(() => checks >= 2);
            Assert.False(Program.IsNeedUpdate);

            // A reply of 9.0 must set IsNeedUpdate, and with the busy channel present
            // DetailObsalinUpdate must become active. The checks are stopped before that is
            // asserted.
            version = "9.0";
            TestHub.Until(() => Program.IsNeedUpdate);
            Program.StopCheckUpdate();
            Assert.True(Program.DetailObsalinUpdate.IsActive);
        }
    }
}
