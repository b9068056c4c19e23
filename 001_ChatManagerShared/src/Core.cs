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
    /// Each NextId call installs a new generator before drawing an id, always with worker id 1.
    /// Concurrent callers can replace the generator between the set and the draw.
    /// </summary>
    public static class IdGenerator2
    {
        public static long NextId()
        {
            YitIdHelper.SetIdGenerator(new IdGeneratorOptions(1));
            return YitIdHelper.NextId();
        }
    }
    //update
    public class RunNdalu
    {
        private System.Diagnostics.Process process = new System.Diagnostics.Process();
        public async void PerformUpdate()
        {
            // Ending the root path with the platform separator lets the updater append names
            // directly; Linux uses "/", every other platform "\".
            string separator = @"\";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                separator = @"/";
            }
            var batchFilePath = Path.Combine(ChatM.gConf.PathUpdate, "ObsalinNdalu.exe");
            var ndaluPath = Path.Combine(ChatM.gConf.PathAgents, "ChatManagerJS");
            var rootFolder = ChatM.gConf.PathRoot + separator;

            var processStartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = batchFilePath,
                UseShellExecute = true,
                RedirectStandardOutput = false,
                CreateNoWindow = true,
            };
            // The executable path is passed again as the first argument, ahead of the root and
            // agent folders.
            processStartInfo.ArgumentList.Add(batchFilePath);
            processStartInfo.ArgumentList.Add(rootFolder);
            processStartInfo.ArgumentList.Add(ndaluPath);
            process = new System.Diagnostics.Process
            {
                StartInfo = processStartInfo
            };
            process.Start();
            // The updater gets ten seconds, then is killed and this service exits with code 0.
            await Task.Delay(10000);
            process.Kill();
            Environment.Exit(0);
        }

        /// <summary>
        /// Before PerformUpdate starts a process, this kills a Process that was never started.
        /// </summary>
        public void stop()
        {
            process.Kill();
        }

        public void Dispose()
        {
            stop();
        }
    }

}
