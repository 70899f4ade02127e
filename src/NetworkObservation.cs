/*
 * Watches network address changes for the interface whose DHCP server is the instrument, and tells
 * derived classes through two virtual hooks whether that interface is present. Each change rescans
 * every interface and stores the first match in TetheredNetworkInterface, or clears it when none
 * matches.
 */
using System;
using System.Net.NetworkInformation;

namespace NanoDropQC.Backend.Engines.InstrumentEngine
{
    public class NetworkObservation
    {
        protected NetworkInterface TetheredNetworkInterface;

        public NetworkObservation()
        {
            // Hooks the static NetworkChange event, so the check runs after each address change
            // rather than once at start-up.
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        protected virtual void OnTetheredNetworkInterfaceLost()
        {
        }

        protected virtual void OnTetheredNetworkInterfaceFound()
        {
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            if (FindTetheredNetworkInterface())
            {
                OnTetheredNetworkInterfaceFound();
            }
            else
            {
                OnTetheredNetworkInterfaceLost();
            }
        }

        private bool FindTetheredNetworkInterface()
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (IsFindFromAddresses(networkInterface.GetIPProperties().DhcpServerAddresses))
                {
                    TetheredNetworkInterface = networkInterface;
                    return true;
                }
            }

            TetheredNetworkInterface = null;
            return false;
        }

        private static bool IsFindFromAddresses(IPAddressCollection ipAddresses)
        {
            foreach (var ipAddress in ipAddresses)
            {
                // Compares the text form of each DHCP server address against the same literal the
                // connector accepts heartbeats from.
                if (ipAddress.ToString() == "169.254.153.1")
                    return true;
            }

            return false;
        }
    }
}
