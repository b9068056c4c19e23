/*
 * Launches an external updater and then ends the application, and gives out process-wide IDs.
 * IdGenerator2's static constructor sets up YitIdHelper before the first NextId call.
 * PerformUpdate builds the updater, root and agent paths from ChatM.gConf, starts the updater,
 * waits, kills it and exits. stop and Dispose act on the process handle that PerformUpdate stored.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GZ.IdGenerator;
using RabbitMQ.Client.Events;
using RestSharp;
using Serilog;
using Websocket.Client;
using ILogger = Serilog.ILogger;

namespace ChatManagerShared
{
    /// <summary>
    /// Installs one generator, with worker id 1, that every NextId call draws from.
    /// </summary>
    public static class IdGenerator2
    {
        static IdGenerator2()
        {
            YitIdHelper.SetIdGenerator(new IdGeneratorOptions(1));
        }

        public static long NextId()
        {
            return YitIdHelper.NextId();
        }
    }
    //update
    public class RunNdalu
    {
        /// <summary>
        /// Stays null until PerformUpdate starts the updater.
        /// </summary>
        private System.Diagnostics.Process process;
        public async void PerformUpdate()
        {
            // The separator is appended by hand so rootFolder always ends in one: "/" on Linux and
            // "\" on other platforms.
            string separator = @"\";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                separator = @"/";
            }
            var updaterPath = Path.Combine(ChatM.gConf.PathUpdate, "ObsalinNdalu.exe");
            var agentPath = Path.Combine(ChatM.gConf.PathAgents, "ChatManagerJS");
            var rootFolder = ChatM.gConf.PathRoot + separator;

            var processStartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = updaterPath,
                UseShellExecute = true,
                RedirectStandardOutput = false,
                CreateNoWindow = true,
            };
            // The updater path goes first, then the root folder, then the agent folder; this order
            // sets the argument positions.
            processStartInfo.ArgumentList.Add(updaterPath);
            processStartInfo.ArgumentList.Add(rootFolder);
            processStartInfo.ArgumentList.Add(agentPath);
            process = new System.Diagnostics.Process
            {
                StartInfo = processStartInfo
            };
            process.Start();
            // After 10000 ms the updater is killed and this process exits with code 0, so control
            // never comes back to the caller.
            await Task.Delay(10000);
            process.Kill();
            Environment.Exit(0);
        }

        /// <summary>
        /// Kills the updater that PerformUpdate started; before that there is nothing to stop.
        /// </summary>
        public void stop()
        {
            process?.Kill();
        }

        public void Dispose()
        {
            stop();
        }
    }

}
