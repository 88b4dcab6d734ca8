/*
 * Finds an IPv4 address of this machine so the phone-facing URL can be built from it.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MobileWaiter.Api
{
    public static class NetworkInfo
    {
        /// <summary>Первый not-loopback IPv4. QR должен вести с реального адреса сети.</summary>
        public static string GuessLanAddress()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a))?.ToString() ?? "127.0.0.1";
            }
            catch (NetworkInformationException)
            {
                // A failure to enumerate the interfaces is treated the same as finding no address.
                return "127.0.0.1";
            }
        }
    }
}
