/*
 * Builds a multi-line text block with the OS, machine name, processor count and architecture,
 * available memory in MB and runtime, and adds one ping line when a server host is given. Get
 * assembles the lines in a fixed order and Ping sends a single echo that may not be fragmented; a
 * ping failure comes back as text rather than as an exception.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace IntegrityCheckTool
{
    /// <summary>
    /// System information about this machine, with an optional ping of a server with MTU 1472.
    /// </summary>
    internal static class HardwareInfo
    {
        /// <summary>
        /// With DontFragment set, a 1472-byte payload only gets through when the whole path carries
        /// 1500-byte packets, so the ping also probes the MTU.
        /// </summary>
        private const int PingBufferSize = 1472; // + 28 bytes of IP and ICMP headers = MTU 1500
        private const int PingTimeout = 5000;

        public static string Get(string serverHost)
        {
            var info = new StringBuilder();
            info.AppendLine($"        OS: {RuntimeInformation.OSDescription}");
            info.AppendLine($"   Machine: {Environment.MachineName}");
            info.AppendLine($"Processors: {Environment.ProcessorCount} x {RuntimeInformation.ProcessArchitecture}");
            // Integer division to whole megabytes, e.g. 8589934592 bytes gives 8192 MB.
            info.AppendLine($"    Memory: {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)} MB");
            info.AppendLine($"   Runtime: {RuntimeInformation.FrameworkDescription}");

            if (!string.IsNullOrEmpty(serverHost))
            {
                info.AppendLine(Ping(serverHost));
            }

            return info.ToString();
        }

        private static string Ping(string serverHost)
        {
            try
            {
                using (var ping = new Ping())
                {
                    var reply = ping.Send(serverHost, PingTimeout, new byte[PingBufferSize], new PingOptions { DontFragment = true });
                    return $"      Ping: {serverHost} (MTU {PingBufferSize}): {reply.Status}, {reply.RoundtripTime} ms";
                }
            }
            catch (PingException e)
            {
                // The inner exception's message is preferred when there is one, with the outer
                // message as fallback.
                return $"      Ping: {serverHost} (MTU {PingBufferSize}) failed: {e.InnerException?.Message ?? e.Message}";
            }
        }
    }
}
