/*
 * Holds a channel's settings as a hub message carries them, and also serves as one conversation of
 * that channel. Program reads hub text into a ChannelM, makes conversations with CreateChannel,
 * and fills their Chats through CreateOutgoingChat, GetChat and HubParam.CreateChatMessage.
 * Broadcast sends a message on by publishing an envelope on the RabbitMQ publish queue, using
 * gConf's connection settings and a connection opened just for that message.
 */
using ChatManagerShared.ChatM.ObsalinSignalR;
using ChatManagerShared.ChatM.Whatsapp;
using Newtonsoft.Json.Linq;
using Obsalin;
using static ChatManagerShared.ChatM.ChatUser;

namespace ChatManagerShared.ChatM
{
    /// <summary>
    /// A channel's settings as the hub sends them; a conversation that CreateChannel makes is one too.
    /// </summary>
    public class ChannelM
    {
        public long tenantId { get; set; }
        public int? isChatManager { get; set; }
        public int requestType { get; set; }
        public ConnectionM Connection { get; set; }
        public string responsePublic { get; set; }
        public long? orgId { get; set; }
        public string channelAgents { get; set; }
        public string Merchant { get; set; }
        public int? isActive { get; set; }
        public long? enableAt { get; set; }
        public string NimdaAnswer { get; set; }
        public string NimdaQuestion { get; set; }
        public string AgentStartWord { get; set; }
        public string AgentStopWord { get; set; }
        public string AgentStartWords { get; set; }
        public string AgentStopWords { get; set; }
        public string ChannelLivechatModule { get; set; }
        public string channelBot { get; set; }
        public string ChannelData { get; set; }
        public string ratingInDetail { get; set; }
        public string ratingType { get; set; }
        public string ratingInterval { get; set; }
        public long? lastTemplateCategoryId { get; set; }
        public long? lastTemplateId { get; set; }
        public int? defaultWhenLogout { get; set; }
        public string internalName { get; set; }
        public string ratingValidity { get; set; }
        public string ratingCommands { get; set; }
        public string ratingPeriod { get; set; }
        public int? ratingCsatBitLength { get; set; }
        public int? ratingCsatMaxCount { get; set; }
        public string ratingOption { get; set; }
        public string ratingTimer { get; set; }
        public string ratingThanks { get; set; }
        public int? enableRecord { get; set; }
        public string ObsalinResponse { get; set; }
        public string channelAgentRoute { get; set; }
        public List<Channel.Staged> nextStaging { get; set; }
        public Channel.Staged staged { get; set; }
        public ChatUser receiver { get; set; }
        public ChannelM Initiative { get; set; }
        /// <summary>
        /// Starts empty so that CreateOutgoingChat and CreateChatMessage can append without a null
        /// check.
        /// </summary>
        public List<Channel.Chat> Chats { get; set; } = new List<Channel.Chat>();

        /// <summary>
        /// Its connectionId becomes the chat session key when requestType is 1.
        /// </summary>
        public class ConnectionM
        {
            public string connectionId { get; set; }
        }

        /// <summary>
        /// A new conversation of this channel with the chat's receiver and staging.
        /// </summary>
        public ChannelM CreateChannel(HubChatModel.ReceiveChat receiveChat)
        {
            // Only tenantId, requestType, receiver and staged carry over; every other setting of
            // the new conversation stays null or zero, and its Chats list starts empty.
            return new ChannelM
            {
                tenantId = tenantId,
                requestType = requestType,
                receiver = receiveChat.data.channel,
                staged = receiveChat.data.staged
            };
        }

        /// <summary>
        /// The staging's menu: its text and its choices.
        /// </summary>
        public BotResponse KirimPesanMenu(Channel.Staged staged)
        {
            // Only the staging's text and choices are serialized, under the keys text and choices;
            // a null staging throws before anything is built.
            return new BotResponse().SetSingeChoice(JObject.FromObject(new { staged.text, staged.choices }));
        }

        public Channel.Chat CreateOutgoingChat(Channel.Chat.eStatus status, long stagingId)
        {
            var chat = new Channel.Chat
            {
                id = IdGenerator2.NextId().ToString(),
                status = status,
                stagingId = stagingId
            };
            // The chat is both returned and kept in Chats, so later changes made by the caller
            // show up in the conversation.
            Chats.Add(chat);
            return chat;
        }

        /// <summary>
        /// Publishes the message for the receiver on the publish queue in the agents' message form,
        /// so that the service relays it to the hub.
        /// </summary>
        public Task Broadcast(string message)
        {
            // data is serialized on its own, so the envelope carries it as JSON text inside JSON.
            // For example, tenant 12 with message hi gives
            // {"tenantId":12,"cmd":"SEND_MESSAGE","data":"{\"receiver\":...,\"message\":\"hi\"}"}.
            var data = new { receiver, message }.convertToJson();
            ObsalinImbasPublish.RabbitConfig.Publish(gConf.RabbitConfigSetting, new { tenantId, cmd = ObsalinHub.SendMessage, data }.convertToJson());
            // Publish runs synchronously, so the returned task is already complete, and a failed
            // publish throws to the caller instead of faulting the task.
            return Task.CompletedTask;
        }
    }
}
