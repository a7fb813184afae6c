/*
 * Holds the ports of the local data and print services and moves them off ports already taken on
 * this machine. ValidateServersPorts probes each port by briefly binding a listener and walks
 * upward until a free one is found. It also keeps the print port from landing on the data port.
 * HostIpByName is a separate helper that resolves a host name to IPv4 address strings.
 */
namespace Alnotor.Configuration
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Настройки локального сервера Mobile SMARTS для базы
    /// </summary>
    public class MainServerSettings
    {
        public class DataServiceSettings
        {
            public int Port { get; set; } = 10501;

            public bool UseHttps { get; set; }
        }

        public class PrintServiceSettings
        {
            public bool Enabled { get; set; }

            public int Port { get; set; } = 10502;
        }

        public DataServiceSettings DataService { get; set; } = new DataServiceSettings();

        public PrintServiceSettings PrintService { get; set; } = new PrintServiceSettings();

        /// <summary>
        /// Переносит занятые на этом ПК порты служб на следующие свободные
        /// </summary>
        public void ValidateServersPorts()
        {
            // The data port goes first, with -1 as its reserved value, which matches no real port;
            // the print port then skips whatever the data port became. Example: with 10501 busy
            // and 10502 free, the data port becomes 10502, and the print port moves from 10502
            // (now reserved) to 10503 if that one is free.
            DataService.Port = FindFreePort(DataService.Port, -1);
            if (PrintService.Enabled)
                PrintService.Port = FindFreePort(PrintService.Port, DataService.Port);
        }

        private static int FindFreePort(int port, int reserved)
        {
            while (port == reserved || IsPortBusy(port))
                port++;
            return port;
        }

        private static bool IsPortBusy(int port)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                // A SocketException from Start means the port is already held. The finally stops
                // the listener in both cases, so the probe releases a free port at once.
                listener.Start();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// IPv4-адреса узла по имени (не более max)
        /// </summary>
        public static List<string> HostIpByName(string host, int max)
        {
            // Keeps the first max IPv4 addresses in resolver order and drops IPv6 entries; max 0
            // gives an empty list.
            return Dns.GetHostAddresses(host)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .Take(max)
                .ToList();
        }
    }
}
