using System.Net;
using System.Net.NetworkInformation;

namespace Zenrolix;

/// <summary>
/// Where a friend reaches the host.
/// </summary>
public static class SessionEndpoint
{
    public const int Port = 27715;

    /// <summary>First non-loopback IPv4 address, or loopback if the machine has none.</summary>
    public static string Address()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces are checked in enumeration order and the first match wins, so a machine
            // with several adapters reports whichever comes first.
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var ip in nic.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    continue;
                if (IPAddress.IsLoopback(ip.Address)) continue;
                return $"{ip.Address}:{Port}";
            }
        }
        // The loopback fallback is only reachable from the same machine.
        return $"127.0.0.1:{Port}";
    }
}
