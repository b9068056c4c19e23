using System.Diagnostics;
using ChatManagerShared.ChatM.RabbitMsgs;

namespace ChatManagerShared.ChatM
{
    /// <summary>
    /// A chat party as the hub sends it; sender is null when the chat has ended.
    /// </summary>
    public class ChatUser
    {
        public long tenantId { get; set; }
        public int requestType { get; set; }
        public string sender { get; set; }

        /// <summary>
        /// A tenant's state: its agent slots and its conversations.
        /// </summary>
        public class Channel
        {
            public Channel()
            {

            }
            public Channel(ChannelM channelM)
            {
                tenantId = channelM.tenantId;
            }
            public long tenantId { get; set; }
            public List<Account> DaftarEmail { get; set; } = new List<Account>();
            public List<ChannelM> DaftarChannel { get; set; } = new List<ChannelM>();
            public bool IsActive { get; set; }

            /// <summary>
            /// Stops the agent of each busy account whose time is over and frees it.
            /// </summary>
            public Task CheckExpired()
            {
                foreach (var akun in DaftarEmail.Where(da => da.IsBusy && da.untilDatetime < DateTime.Now))
                {
                    akun.process?.Kill();
                    akun.IsBusy = false;
                }
                IsActive = DaftarEmail.Any(da => da.IsBusy);
                return Task.CompletedTask;
            }

            public class Staged
            {
                public long id { get; set; }
                public string text { get; set; }
                public List<BotResponseSingleChoices> choices { get; set; }
                public List<NaiveBayesCompare> naiveBayesCompares { get; set; }

                public class NaiveBayesCompare
                {
                    public long id { get; set; }
                }
            }

            public class Chat
            {
                public enum eStatus
                {
                    Incoming,
                    Outgoing,
                    OutgoingStaging
                }
                public string id { get; set; }
                public eStatus status { get; set; }
                public long? stagingId { get; set; }
                public string uniqueKey { get; set; }
                public string message { get; set; }
            }
        }
    }

    /// <summary>
    /// An agent slot of a tenant, and the agent process that runs in it.
    /// </summary>
    public class Account
    {
        public long tenantId { get; set; }
        public string key { get; set; }
        public string BCChannelKd { get; set; }
        public bool IsBusy { get; set; }
        public long agentId { get; set; }
        public long adminId { get; set; }
        public int requestType { get; set; }
        public string webSession { get; set; }
        public string UniqueString { get; set; }
        public string uniqueKey { get; set; }
        public DateTime untilDatetime { get; set; }
        public int BalasanKe { get; set; }
        public int nextStageId { get; set; }
        public int NaiveBayesThresholdKe { get; set; }
        public double NaiveBayesThreshold { get; set; }
        public int Step { get; set; }
        public List<Thread> QueuedThread { get; set; } = new List<Thread>();
        public Process process { get; set; }
        public Process worker => process;
        public Task workerTask { get; set; }
        public bool IsRunWorker { get; set; }
        public RabbitConfigSetting rabbitConfigSetting { get; set; }

        public Task<Account> ConvertToObsalinAgent(RabbitConfigSetting setting)
        {
            rabbitConfigSetting = setting;
            return Task.FromResult(this);
        }

        /// <summary>
        /// Starts the agent program with its channel code and unique string; the agent reads
        /// where to publish its replies from RABBIT_CONFIG. The inner task ends when it exits.
        /// </summary>
        public Task<Task> Run()
        {
            var startInfo = new ProcessStartInfo(Path.Combine(gConf.PathAgents, "ChatManagerJS", gConf.AgentProgram))
            {
                RedirectStandardInput = true
            };
            startInfo.ArgumentList.Add(BCChannelKd);
            startInfo.ArgumentList.Add(UniqueString);
            startInfo.Environment["RABBIT_CONFIG"] = rabbitConfigSetting.convertToJson();
            process = Process.Start(startInfo);
            IsRunWorker = true;
            return Task.FromResult(process.WaitForExitAsync());
        }

        /// <summary>
        /// Hands a hub message to the agent of a busy account while it runs.
        /// </summary>
        public void OnMessage(string message)
        {
            if (IsBusy && worker != null && worker.HasExited == false)
                worker.StandardInput.WriteLine(message);
        }
    }
}
