/*
 * Relays traffic between the hub and the local agents and manages the agent processes behind each
 * tenant. Hub text enters MsgWebsocketSocketServer, which finds or creates the tenant's channel,
 * binds its first account to a chat on RECEIVE_CHAT, resets every account when a chat ends, builds
 * staged conversations on BROADCAST_CHAT and then hands the text to each account. Agent text
 * arrives from the loopback websocket server or the publish queue and enters AgentOnMessage. It
 * records the reporting agent, merges channel settings into gConf.channelM or forwards everything
 * else to the hub through SocketServerSend. All handlers share the static fields here and gConf's
 * lists.
 */
using ChatManagerShared;
using Fleck;
using System.Diagnostics;
using System.Text.Json;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Obsalin;
using RabbitMQ.Client;
using ChatManagerShared.ChatM;
using RabbitMQ.Client.Events;
using static ChatManagerShared.ChatM.ChatUser;
using ChatManagerShared.ChatM.ObsalinSignalR;
using Websocket.Client;
using Serilog;
using System.Runtime.InteropServices;
using ChatManagerShared.ChatM.RabbitMsgs;
using System.Security.Principal;
using ChatManagerShared.ChatM.Whatsapp;
using Newtonsoft.Json.Linq;
using static PeldeZa.Program.WebsocketChatManager;
using System.Runtime.Intrinsics.X86;


namespace PeldeZa
{
    public partial class Program
    {
        #region Public Variable
        /// <summary>
        /// Set once by the update callback when a newer version exists but a channel is busy;
        /// DetailObsalinUpdate keeps that channel.
        /// </summary>
        public static bool IsNeedUpdate = false;
        public static Channel DetailObsalinUpdate = null;
        public static AutoUpdate ObsalinAutoUpdate = null;
        public static RunNdalu ObsalinNdalu = null;
        public static int reconnectCountdownDurationStart = 5;
        public static int reconnectCountdownStateMax = 24;
        public static int reconnectCountdownState = 0;
        public static int reconnectProgress = 0;
        public static int? serverPort = null;
        public static bool IsStandalone = false;


        public static List<int> ignoreChannels = new List<int> {
            7
        };

        public static WebsocketClient socketServer;
        #endregion


        #region Socket Server
        public static async Task StartWebSocketServer(int port)
        {
            // Bound to the loopback address, so only processes on this machine can connect;
            // Fleck's Start returns at once, so the awaited task is already complete.
            var server = new WebSocketServer($"ws://127.0.0.1:{port}");
            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    Log.Information("Websocket Server Socket On Open");
                };
                socket.OnMessage = data =>
                {
                    // AgentOnMessage does not use the socket; anything it forwards goes out over
                    // the hub connection.
                    AgentOnMessage(socket, data);
                };
                socket.OnClose = () =>
                {
                    Log.Information("Websocket Server Socket On Close");
                };
                socket.OnError = (ex) =>
                {
                    Log.Logger.Error(ex, "Websocket Server Socket On Error");
                };
                socket.OnPing = (b) =>
                {
                };
            });
        }

        /// <summary>
        /// Called for every hub message and every event-bus message. Because it is async void,
        /// nothing awaits it, so a later message can start while an earlier one still waits on
        /// RunAgent or StopAgent.
        /// </summary>
        public static async void MsgWebsocketSocketServer(ResponseMessage msg)
        {
            // The same text is read twice: as ChannelM for the routing flag, request type and
            // settings, and as HubParam for the ids, uniqueKey, receiver and data.
            var channelM = msg.Text.ConvertToM<ChannelM>();
            // Only an explicit value of 1 counts; a missing field or any other number leads to the
            // plain relay branch.
            var isChatManager = channelM.isChatManager.HasValue && channelM.isChatManager.Value == 1;
            var hubParam = msg.Text.ConvertToM<HubM.HubParam>();
            var tenantId = channelM.tenantId;
            if (isChatManager == false)
            {
                tenantId = hubParam.tenantId;
            }
            var tenantChannel = gConf.DaftarChannel.FirstOrDefault(ch => ch.tenantId == tenantId);
            if (tenantChannel == null)
            {
                if (isChatManager)
                {
                    // A chat-manager message builds the channel from its settings, and
                    // InitAllAgent both registers it and numbers its accounts; other messages get
                    // a bare channel with one account.
                    tenantChannel = new Channel(channelM);
                    InitAllAgent(tenantChannel, AgentType.AGENT);
                }
                else
                {
                    tenantChannel = new Channel
                    {
                        tenantId = tenantId,
                        DaftarEmail = new List<Account>()
                    };
                    Log.Logger.Information($"Add New channel tenantId {tenantId}");
                    tenantChannel.DaftarEmail.Add(new Account
                    {
                        tenantId = tenantChannel.tenantId
                    });
                    gConf.DaftarChannel.Add(tenantChannel);
                }
            }
            else if (isChatManager)
            {
                // An existing channel is renumbered on every chat-manager message, so keys always
                // follow account positions.
                InitAllAgent(tenantChannel, AgentType.AGENT);
            }
            // Non-chat-manager messages stop here: their data goes back over the hub connection
            // under the AGENTS command, serialized again by SocketServerSend.
            if (isChatManager == false)
            {
                SocketServerSend(ObsalinHub.Agents, hubParam.data);
                return;
            }
            // The session key is the connection id when requestType is 1 and responsePublic
            // otherwise; RunAgent later finds the account by this value.
            var chatSession = channelM.requestType == 1 ? channelM.Connection?.connectionId : channelM.responsePublic;
            // The marker is searched for in the whole text, data included; RECEIVE_CHAT wins over
            // BROADCAST_CHAT when both appear.
            if (msg.Text.Contains("RECEIVE_CHAT"))
            {

                var receiveChat = msg.Text.ConvertToM<HubChatModel.ReceiveChat>();
                var chat = receiveChat.data.channel;
                // A sender means a chat is starting; no sender means it has ended, and every
                // account of the tenant is reset.
                if (chat.sender != null)
                {
                    if (tenantChannel.DaftarEmail.Count == 0)
                        tenantChannel.DaftarEmail.Add(new Account
                        {
                            tenantId = tenantChannel.tenantId
                        });
                    // Only the first account serves the chat; a tenant with no accounts gets one
                    // first.
                    var akun = tenantChannel.DaftarEmail.First();

                    // The account is bound to the chat before RunAgent, which needs webSession set
                    // to find it; untilDatetime is set ten minutes ahead.
                    akun.IsBusy = true;
                    akun.tenantId = receiveChat.tenantId;
                    akun.agentId = hubParam.agentId;
                    akun.adminId = hubParam.adminId;
                    akun.requestType = channelM.requestType;
                    akun.webSession = chatSession;
                    akun.UniqueString = hubParam.uniqueKey;
                    akun.uniqueKey = hubParam.uniqueKey;
                    chat.requestType = akun.requestType;
                    akun.untilDatetime = DateTime.Now.AddMinutes(10);
                    hubParam.data = receiveChat.data.convertToJson();
                    await RunAgent(chatSession);
                    // The channel counts as active from here, which holds back the silent install
                    // in StartCheckUpdate.
                    tenantChannel.IsActive = true;
                }
                else
                {
                    // Accounts are reset one after another: queued threads are interrupted, a
                    // running worker is stopped through its process, and every chat field returns
                    // to its starting value, with nextStageId at 1.
                    await tenantChannel.DaftarEmail.ForEachAsync(async akun =>
                    {
                        akun.IsBusy = false;
                        akun.BalasanKe = 0;
                        if (akun.QueuedThread.Count > 0)
                        {
                            // Interrupt throws inside a thread only when it is, or later becomes,
                            // blocked in a wait, sleep or join; the list is then replaced by an
                            // empty one.
                            akun.QueuedThread.ForEach(thr => thr.Interrupt());
                            akun.QueuedThread = new();
                        }
                        // StopAgent is called without byChannel, so it kills the account's own
                        // process rather than searching by channel code.
                        if (akun.worker != null)
                            await StopAgent(akun);
                        akun.nextStageId = 1;
                        akun.NaiveBayesThresholdKe = 0;
                        akun.uniqueKey = null;
                        akun.NaiveBayesThreshold = 0;
                        akun.workerTask = null;
                        tenantChannel.IsActive = false;
                        akun.requestType = 0;
                        akun.webSession = null;
                        akun.UniqueString = null;
                        akun.Step = 0;
                    });
                }
            }
            else if (msg.Text.Contains("BROADCAST_CHAT"))
            {
                var broadcast = msg.Text.ConvertToM<HubChatModel.Broadcast>();
                var chat = broadcast.channel;
                if (tenantChannel.DaftarEmail.Count == 0)
                    tenantChannel.DaftarEmail.Add(new Account
                    {
                        tenantId = tenantChannel.tenantId
                    });
                var akun = tenantChannel.DaftarEmail.First();

                akun.IsBusy = true;
                // Unlike RECEIVE_CHAT, the tenant comes from the broadcast's channel, so a
                // broadcast without a channel throws here.
                akun.tenantId = broadcast.channel.tenantId;
                akun.agentId = hubParam.agentId;
                akun.adminId = hubParam.adminId;
                akun.requestType = channelM.requestType;
                akun.webSession = chatSession;
                akun.UniqueString = hubParam.uniqueKey;
                akun.uniqueKey = hubParam.uniqueKey;

                chat.requestType = akun.requestType;
                akun.untilDatetime = DateTime.Now.AddMinutes(10);
                hubParam.data = broadcast.convertToJson();
                ChannelM createChannel = null;
                // The message must carry nextStaging; a missing list throws from ToList.
                var nextStagingInstance = channelM.nextStaging.ToList();
                var nextStaging = nextStagingInstance.FirstOrDefault();
                // This is lazy: each staging's first NaiveBayesCompare is taken when the loop
                // reaches it, and a staging with an empty list throws there.
                var stagingNaiveBayesCompares = nextStagingInstance.Select(ns => ns.naiveBayesCompares.First());
                // One conversation is made per staging, each holding only its compare, yet every
                // one gets the menu of the first staging. Example: stagings A with compares a1 and
                // a2, and B with b1, give two conversations, for a1 and b1, both with A's menu;
                // createChannel ends as the b1 one.
                await stagingNaiveBayesCompares.ForEachAsync(async staging =>
                {
                    createChannel = channelM.CreateChannel(new HubChatModel.ReceiveChat
                    {
                        data = new HubChatModel.Data
                        {
                            channel = hubParam.receiver,
                            staged = new ChatUser.Channel.Staged
                            {
                                naiveBayesCompares = new List<ChatUser.Channel.Staged.NaiveBayesCompare>
                                {
                                    staging
                                }
                            }
                        }
                    });
                    // The incoming message is stored twice: in the new conversation under a random
                    // 10-character id, and in channelM under a generated id.
                    _ = hubParam.CreateChatMessage(createChannel, misc.getRandomString(10));
                    _ = hubParam.CreateChatMessage(channelM);
                    // Initiative always points at the newest conversation.
                    channelM.Initiative = createChannel;
                    var jawaban = channelM.KirimPesanMenu(nextStaging);
                    // The menu chat is tagged with the first staging's id and the account's
                    // uniqueKey; the outgoing staging chat carries the compare's id.
                    createChannel.Chats.Add(await jawaban.GetChat(nextStaging, akun.uniqueKey));
                    createChannel.CreateOutgoingChat(Channel.Chat.eStatus.OutgoingStaging, staging.id);
                    tenantChannel.DaftarChannel.Add(createChannel);
                });
                // Only one broadcast goes out, to the receiver of the last conversation; with no
                // stagings, nothing is published.
                if (createChannel != null)
                    await createChannel.Broadcast(broadcast.message);
                tenantChannel.IsActive = true;
            }

            // Online and offline notices carry an object whose data field is an array of agents.
            // The first agent, or null for an empty array, becomes gConf.socketAgents, which lets
            // InitRabbitReceiver go on.
            if (msg.Text.Contains(ObsalinHub.AgentsOnline) || msg.Text.Contains(ObsalinHub.AgentsOffline))
            {
                dynamic payload = JObject.Parse(
                hubParam.data
                );
                JArray data = payload["data"];
                var agents = data.ConvertToM<List<AgentM.Agent>>();
                var agent = agents.FirstOrDefault();
                gConf.updateData(agent);
            }
            // Every account then gets the full text, one at a time, whichever branch ran above.
            await tenantChannel.DaftarEmail.ForEachAsync(async akun =>
                akun.OnMessage(msg.Text));
        }

        public static void SocketServerSend(string cmd, string data)
        {
            // Only SEND_MESSAGE data goes out as given; other data is serialized first. Example:
            // cmd AGENTS with data {"a":1} sends {"cmd":"AGENTS","data":"\"{\\\"a\\\":1}\""}, a
            // quoted string inside the data string.
            Dictionary<string, string> param = new()
            {
                {
                    "cmd",cmd
                },
                {
                    "data", cmd == ObsalinHub.SendMessage
                    ? data : data.convertToJson()
                }
            };
            socketServer.Send(
                JObject.FromObject(param)
                .convertToJson());
        }

        public static void AgentOnMessage(IWebSocketConnection socket, string data)
        {
            try
            {
                // The message must have a cmd and a data string; a missing cmd or object-valued
                // data throws, is logged below, and the message is dropped.
                WebsocketChatManager.MessageChatManager hubParam = data.ConvertToM<MessageChatManager>();

                // AGENTS, AGENTS_ONLINE, AGENTS_OFFLINE and any other cmd containing AGENTS record
                // the first listed agent, except AGENTS_CHANNEL.
                if (hubParam.cmd.Contains(ObsalinHub.Agents) && hubParam.cmd != ObsalinHub.AgentsChannel)
                {
                    dynamic payload = JObject.Parse(
    hubParam.data
    );
                    JArray dataParam = payload["data"];
                    var agents = dataParam.ConvertToM<List<AgentM.Agent>>();
                    var agent = agents.FirstOrDefault();
                    gConf.updateData(agent);
                }
                else if (gConf.channelM != null && hubParam.cmd == ObsalinHub.AgentsChannel)
                {
                    dynamic payload = JObject.Parse(
    hubParam.data
    );
                    JObject param = payload["data"];
                    var channelM = param.ConvertToM<ChannelM>();

                    // Two merge rules apply. Ids, flags, numbers and a few texts (channelAgents,
                    // responsePublic, ChannelLivechatModule, ratingInDetail, internalName,
                    // channelAgentRoute) keep their old value when the incoming one is missing or
                    // blank. The other texts are cleared to null. Example: Merchant given as
                    // spaces becomes null, while an empty internalName leaves the old name in
                    // place.
                    if (channelM.orgId.HasValue)
                        gConf.channelM.orgId = channelM.orgId;

                    if (string.IsNullOrWhiteSpace(channelM.channelAgents) == false)
                        gConf.channelM.channelAgents = channelM.channelAgents;

                    if (string.IsNullOrWhiteSpace(channelM.Merchant) == false)
                        gConf.channelM.Merchant = channelM.Merchant;
                    else
                        gConf.channelM.Merchant = null;

                    if (channelM.isActive.HasValue)
                        gConf.channelM.isActive = channelM.isActive;

                    if (string.IsNullOrWhiteSpace(channelM.responsePublic) == false)
                        gConf.channelM.responsePublic = channelM.responsePublic;

                    if (channelM.enableAt.HasValue)
                        gConf.channelM.enableAt = channelM.enableAt;

                    if (string.IsNullOrWhiteSpace(channelM.NimdaAnswer) == false)
                        gConf.channelM.NimdaAnswer = channelM.NimdaAnswer;
                    else
                        gConf.channelM.NimdaAnswer = null;

                    if (string.IsNullOrWhiteSpace(channelM.NimdaQuestion) == false)
                        gConf.channelM.NimdaQuestion = channelM.NimdaQuestion;
                    else
                        gConf.channelM.NimdaQuestion = null;

                    if (string.IsNullOrWhiteSpace(channelM.AgentStartWord) == false)
                        gConf.channelM.AgentStartWord = channelM.AgentStartWord;
                    else
                        gConf.channelM.AgentStartWord = null;

                    if (string.IsNullOrWhiteSpace(channelM.AgentStopWord) == false)
                        gConf.channelM.AgentStopWord = channelM.AgentStopWord;
                    else
                        gConf.channelM.AgentStopWord = null;

                    if (string.IsNullOrWhiteSpace(channelM.AgentStartWords) == false)
                        gConf.channelM.AgentStartWords = channelM.AgentStartWords;
                    else
                        gConf.channelM.AgentStartWords = null;

                    if (string.IsNullOrWhiteSpace(channelM.AgentStopWords) == false)
                        gConf.channelM.AgentStopWords = channelM.AgentStopWords;
                    else
                        gConf.channelM.AgentStopWords = null;

                    if (string.IsNullOrWhiteSpace(channelM.ChannelLivechatModule) == false)
                        gConf.channelM.ChannelLivechatModule = channelM.ChannelLivechatModule;

                    if (string.IsNullOrWhiteSpace(channelM.channelBot) == false)
                        gConf.channelM.channelBot = channelM.channelBot;
                    else
                        gConf.channelM.channelBot = null;

                    if (string.IsNullOrWhiteSpace(channelM.ChannelData) == false)
                        gConf.channelM.ChannelData = channelM.ChannelData;
                    else
                        gConf.channelM.ChannelData = null;

                    if (string.IsNullOrWhiteSpace(channelM.ratingInDetail) == false)
                        gConf.channelM.ratingInDetail = channelM.ratingInDetail;

                    if (string.IsNullOrWhiteSpace(channelM.ratingType) == false)
                        gConf.channelM.ratingType = channelM.ratingType;
                    else
                        gConf.channelM.ratingType = null;

                    if (string.IsNullOrWhiteSpace(channelM.ratingInterval) == false)
                        gConf.channelM.ratingInterval = channelM.ratingInterval;
                    else
                        gConf.channelM.ratingInterval = null;

                    if (channelM.lastTemplateCategoryId.HasValue)
                        gConf.channelM.lastTemplateCategoryId = channelM.lastTemplateCategoryId;

                    if (channelM.lastTemplateId.HasValue)
                        gConf.channelM.lastTemplateId = channelM.lastTemplateId;

                    if (channelM.defaultWhenLogout.HasValue)
                        gConf.channelM.defaultWhenLogout = channelM.defaultWhenLogout;

                    if (string.IsNullOrWhiteSpace(channelM.internalName) == false)
                        gConf.channelM.internalName = channelM.internalName;

                    if (string.IsNullOrWhiteSpace(channelM.ratingValidity) == false)
                        gConf.channelM.ratingValidity = channelM.ratingValidity;
                    else
                        gConf.channelM.ratingValidity = null;

                    if (string.IsNullOrWhiteSpace(channelM.ratingCommands) == false)
                        gConf.channelM.ratingCommands = channelM.ratingCommands;
                    else
                        gConf.channelM.ratingCommands = null;

                    if (string.IsNullOrWhiteSpace(channelM.ratingPeriod) == false)
                        gConf.channelM.ratingPeriod = channelM.ratingPeriod;
                    else
                        gConf.channelM.ratingPeriod = null;

                    if (channelM.ratingCsatBitLength.HasValue)
                        gConf.channelM.ratingCsatBitLength = channelM.ratingCsatBitLength;


                    if (channelM.ratingCsatMaxCount.HasValue)
                        gConf.channelM.ratingCsatMaxCount = channelM.ratingCsatMaxCount;

                    if (string.IsNullOrWhiteSpace(channelM.ratingOption) == false)
                        gConf.channelM.ratingOption = channelM.ratingOption;
                    else
                        gConf.channelM.ratingOption = null;

                    if (string.IsNullOrWhiteSpace(channelM.ratingTimer) == false)
                        gConf.channelM.ratingTimer = channelM.ratingTimer;
                    else
                        gConf.channelM.ratingTimer = null;

                    if (string.IsNullOrWhiteSpace(channelM.ratingThanks) == false)
                        gConf.channelM.ratingThanks = channelM.ratingThanks;
                    else
                        gConf.channelM.ratingThanks = null;

                    if (channelM.enableRecord.HasValue)
                        gConf.channelM.enableRecord = channelM.enableRecord;

                    if (string.IsNullOrWhiteSpace(channelM.ObsalinResponse) == false)
                        gConf.channelM.ObsalinResponse = channelM.ObsalinResponse;
                    else
                        gConf.channelM.ObsalinResponse = null;

                    if (string.IsNullOrWhiteSpace(channelM.channelAgentRoute) == false)
                        gConf.channelM.channelAgentRoute = channelM.channelAgentRoute;

                    if (channelM.isChatManager.HasValue)
                        gConf.channelM.isChatManager = channelM.isChatManager;
                }
                else SocketServerSend(hubParam.cmd, hubParam.data);
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "AgentOnMessage");
            }
        }
        #endregion


        #region Rabbit Publish
        /// <summary>
        /// Every interval, each channel's CheckExpired runs in turn on a copy of the list, so
        /// channels added meanwhile don't disturb the pass; an error is logged and the loop goes
        /// on. An interval of 0 leaves no pause between passes.
        /// </summary>
        public static async Task GetRabbitExpired()
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(gConf.RabbitMQHostConnectionCheckIntervalSecond));
                try
                {
                    await (gConf.DaftarChannel?.ToList() ?? new()).ForEachAsync(channel => channel.CheckExpired());
                }
                catch (Exception ex)
                {
                    Log.Logger.Error(ex, "GetRabbitExpired");
                }
            }
        }

        public static void ReconnectRabbitMQ()
        {
            // Cleared first so that a failed connect leaves it false, and both init methods then
            // skip consuming.
            IsRabbitInitiated = false;
            // Closing the old connection also closes the event-bus model that lives on it.
            TutupRabbitMQ();
            try
            {
                statePublish = ObsalinImbasPublish.RabbitConfig.Connect(gConf.RabbitConfigSetting, out channelModelPublish,
                out consumerPublish, out connPublish, true,
                out channelModelEventBusPublish,
                out consumerEventBusPublish);
                IsRabbitInitiated = true;
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "ReconnectRabbitMQ");
            }
        }

        public static async Task InitRabbitReceiver()
        {
            // No RabbitMQ connection is made until an agent has been reported through the AGENTS
            // or online and offline messages; until then a warning is logged every second.
            while (gConf.socketAgents == null)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                if (gConf.socketAgents == null)
                    Log.Logger.Warning($"gConf.socketAgents is null");
            }
            Log.Logger.Information(gConf.SocketAgentsConvertToJson);
            // ObsalinPublishInit must run first: it makes the connection and models that the
            // event-bus init then uses.
            ObsalinPublishInit(gConf.RabbitConfigSetting!);
            ObsalinEventBusPublishInit(gConf.RabbitConfigSetting!);
            _ = Task.Run(() => GetRabbitExpired());
        }

        public static void TutupRabbitMQ()
        {
            ObsalinImbasPublish.RabbitConfig.ClosePublishModel(channelModelPublish);
            ObsalinImbasPublish.RabbitConfig.ShutdownConnection(connPublish);
        }
        #endregion


        #region Auto Update
        public static void StartCheckUpdate()
        {
            // Keeps to one checker; StopCheckUpdate clears it so that a new one can start.
            if (ObsalinAutoUpdate != null)
                return;
            ObsalinAutoUpdate = new AutoUpdate((success, message) =>
            {
                Log.Information($"{message}");
            }, result =>
            {
                // The callback checks for an active channel itself. With none, it fetches the
                // install script, stops the checker, disposes ObsalinNdalu, writes the script to
                // startup2.bat under PathRoot, starts it and exits. Otherwise it only marks the
                // update as pending, once.
                if (gConf.DaftarChannel.Any(dc => dc.IsActive) == false)
                {
                    var silentAutoInstallUrl = gConf.AutoUpdateSilentAutoInstallUrl;
                    Log.Information($"silentAutoInstallUrl: {silentAutoInstallUrl}");

                    // Runs on the checker's loop, so a failure here is caught by AutoUpdate.Run,
                    // reported, and tried again at the next interval.
                    var installScript = HttpUtility.Get(silentAutoInstallUrl);
                    Log.Information(installScript!);

                    ObsalinAutoUpdate?.Stop();
                    ObsalinNdalu?.Dispose();

                    var pathRoot = gConf.PathRoot;
                    var pathStartup = Path.Combine(pathRoot, "startup2.bat");
                    installScript.CreateFile(pathStartup);
                    // ExecuteFile picks bash or cmd by platform and does not wait, so the exit
                    // below follows at once.
                    pathStartup.ExecuteFile();

                    Environment.Exit(0);
                }

                if (IsNeedUpdate)
                    return;
                IsNeedUpdate = true;
                DetailObsalinUpdate = result;
                Log.Information($"IsNeedUpdate true");
            });
            // The check loop runs in the background, and Run performs its first check right away.
            _ = Task.Run(ObsalinAutoUpdate.Run);
        }

        public static void StopCheckUpdate()
        {
            if (ObsalinAutoUpdate != null)
            {
                ObsalinAutoUpdate?.Stop();
                ObsalinAutoUpdate = null;
            }
        }
        #endregion


        #region Run Agent
        public static async Task RunAgent(string chatSession)
        {
            // Searches every tenant's accounts for the first whose webSession equals chatSession;
            // with no match, null is passed on.
            var newAkun = await gConf.DaftarEmail.FirstOrDefault(da => da.webSession == chatSession)
                .ConvertToObsalinAgent(gConf.RabbitConfigSetting);
            // The result of Run is kept as workerTask, which the reset path clears.
            var workTask = await newAkun.Run();
            newAkun.workerTask = workTask;
        }

        public static async Task KillByChannel(Account akun, string channelKd)
        {
            try
            {
                // A blank channel code leaves nothing to match, so nothing is killed.
                if (string.IsNullOrWhiteSpace(channelKd))
                    return;

                var currentProcess = Process.GetCurrentProcess();
                var currProcessId = currentProcess.Id;

                // A child process of this service matches only when its command line holds both
                // the channel code and the account's UniqueString.
                var pids = await BashUtils.GetPidForKillByChTokenId(currProcessId, channelKd, akun.UniqueString);
                if (string.IsNullOrWhiteSpace(pids))
                    return;
                var pidsSplitted = pids.Split(' ');
                Process[] processes = new Process[pidsSplitted.Length];
                int i = 0;
                akun.IsRunWorker = false;
                // Each pid text becomes a process, with i shared by the lambda to fill the array
                // in order. A process that has exited since the lookup throws here, which abandons
                // the whole kill and logs it.
                pidsSplitted.ForEach(s => processes[i++] = Process.GetProcessById(Int32.Parse(s)));
                processes.ForEach(s =>
                {
                    Log.Logger.Information($"{akun.key} Killing: {s.Id} {s.ProcessName}");
                    s.Kill();
                });
            }
            catch (Exception ex)
            {
                // The inner exception, when there is one, is logged in place of the outer one.
                Log.Logger.Error(ex!.InnerException ?? ex, $"KillByChannel {akun.key}");
            }
        }

        public static async Task StopAgent(Account akun, bool byChannel = false)
        {
            try
            {
                // When stopping by channel, a blank BCChannelKd leaves nothing to search for, so
                // nothing is stopped.
                if (byChannel && string.IsNullOrWhiteSpace(akun.BCChannelKd))
                    return;

                bool alreadyDidCancelByChannel = false;
                var currentProcess = Process.GetCurrentProcess();
                var currProcessId = currentProcess.Id;

                if (byChannel)
                {
                    // Matches children by BCChannelKd alone; any match skips the kill of the
                    // account's own process below.
                    var pids = await BashUtils.GetPidForStopAgentByChOpenAIv2(currProcessId, akun.BCChannelKd!);
                    if (string.IsNullOrWhiteSpace(pids))
                        Log.Logger.Information($"StopAgent: No process to exit");
                    else
                    {
                        var pidsSplitted = pids.Split(' ');
                        alreadyDidCancelByChannel = true;
                        int[] processesId = new int[pidsSplitted.Length];
                        int i = 0;
                        akun.IsRunWorker = false;
                        pidsSplitted.ForEach(s => processesId[i++] = Int32.Parse(s));
                        // Each pid is killed in its own try, so one vanished process does not
                        // spare the others.
                        processesId.ForEach((s) =>
                        {
                            try
                            {
                                Process process = Process.GetProcessById(s);
                                Log.Logger.Information($"{akun.key} Exiting: {process.Id} {process.ProcessName}");
                                process.Kill();
                            }
                            catch (Exception ex)
                            {
                                Log.Logger.Error(ex, "StopAgent2");
                                string stackTrace = '\r' + ex.StackTrace;
                                Log.Logger.Error(stackTrace);
                            }
                        });
                    }
                }

                // Without byChannel, or when the search found nothing, the account's own process
                // is killed; when there is none, that is logged and nothing else happens.
                if (alreadyDidCancelByChannel == false)
                {
                    if (akun.process == null)
                    {
                        string stackTrace = '\r' + $"akun.process == null" + Environment.NewLine;
                        Log.Logger.Error(stackTrace);
                        return;
                    }
                    Log.Logger.Information($"akun.process is not null");
                    Log.Logger.Information($"Exiting: {akun.process.Id} {akun.process.ProcessName}");
                    akun.process.Kill();
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "StopAgent1");
                string stackTrace = '\r' + ex.StackTrace;
                Log.Logger.Error(stackTrace);
            }
        }
        #endregion


        #region Base64 Handle
        /// <summary>
        /// Encodes the UTF-8 bytes as Base64: "hi" gives aGk=.
        /// </summary>
        public static string ConvertToBase64(string input)
        {
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(inputBytes);
        }

        /// <summary>
        /// Reverses ConvertToBase64; text that is not valid Base64 throws FormatException.
        /// </summary>
        public static string DecodeFromBase64(string base64Encoded)
        {
            byte[] decodedBytes = Convert.FromBase64String(base64Encoded);
            return System.Text.Encoding.UTF8.GetString(decodedBytes);
        }
        #endregion


        /// <summary>
        /// The values follow the Windows console control codes: after the explicit 0 and 5, the
        /// other members count on, giving 1, 2 and 6.
        /// </summary>
        private enum ConsoleCtrlHandlerCode : uint
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }
        private delegate bool ConsoleCtrlHandlerDelegate(ConsoleCtrlHandlerCode eventCode);

        public class WebsocketChatManager
        {
            /// <summary>
            /// Agent messages take this shape; data has no JsonTextConverter, so it must arrive as
            /// a JSON string.
            /// </summary>
            public class MessageChatManager
            {
                public long tenantId { get; set; }
                public string cmd { get; set; }
                public string data { get; set; }
            }
        }

        public static Channel GetChannel(Account account)
        {
            // Unlike the hub path, a channel made here is registered with no accounts.
            var channel = gConf.DaftarChannel.FirstOrDefault(ch => ch.tenantId == account.tenantId);
            if (channel == null)
            {
                var newChannel = new Channel();
                newChannel.tenantId = account.tenantId;
                Log.Logger.Information($"Add New channel tenantId {newChannel.tenantId}");
                gConf.DaftarChannel.Add(newChannel);
                channel = newChannel;
            }
            return channel;
        }
    }
}
