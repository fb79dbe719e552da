// Stand-in for Xamarin.Essentials Connectivity: network access from this machine's interfaces, with a switch for the host.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        None,
        Internet
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    /// <summary>
    /// Internet when a network interface other than loopback is up, else None. ConnectivityChanged
    /// is raised, on the thread that noticed it, whenever that value changes.
    /// </summary>
    public static class Connectivity
    {
        private static readonly object _lock = new object();
        private static NetworkAccess? _hostSwitch;
        private static NetworkAccess _lastAccess;

        static Connectivity()
        {
            _lastAccess = NetworkAccess;
            NetworkChange.NetworkAddressChanged += (sender, e) => RaiseIfChanged();
        }

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        public static NetworkAccess NetworkAccess => _hostSwitch ?? GetMachineAccess();

        /// <summary>
        /// The host's switch, as the phone's airplane mode: a value (e.g. None, then Internet)
        /// overrides the machine's network state until null hands it back to the machine.
        /// ConnectivityChanged is raised when the resulting access changes.
        /// </summary>
        public static void SetNetworkAccess(NetworkAccess? access)
        {
            lock (_lock)
            {
                _hostSwitch = access;
            }
            RaiseIfChanged();
        }

        private static void RaiseIfChanged()
        {
            NetworkAccess access;
            lock (_lock)
            {
                access = NetworkAccess;
                if (access == _lastAccess)
                {
                    return;
                }
                _lastAccess = access;
            }
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(access));
        }

        private static NetworkAccess GetMachineAccess()
        {
            var isUp = NetworkInterface.GetAllNetworkInterfaces().Any(networkInterface =>
                networkInterface.OperationalStatus == OperationalStatus.Up &&
                networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return isUp ? NetworkAccess.Internet : NetworkAccess.None;
        }
    }
}
