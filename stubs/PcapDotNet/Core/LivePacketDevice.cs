// Stand-in for PcapDotNet (PcapDotNet.Core): the machine's capture devices and their IPv4 and IPv6 addresses, handed
// on to SharpPcap over libpcap.
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.IpV6;
using SharpPcap.LibPcap;

namespace PcapDotNet.Core
{
    public enum SocketAddressFamily
    {
        Internet = 2,
        Internet6 = 23
    }

    public class SocketAddress
    {
        internal SocketAddress(SocketAddressFamily family)
        {
            Family = family;
        }

        public SocketAddressFamily Family { get; }
    }

    public sealed class IpV4SocketAddress : SocketAddress
    {
        internal IpV4SocketAddress(IpV4Address address) : base(SocketAddressFamily.Internet)
        {
            Address = address;
        }

        public IpV4Address Address { get; }

        public override string ToString() => Family + " " + Address;
    }

    public sealed class IpV6SocketAddress : SocketAddress
    {
        internal IpV6SocketAddress(IpV6Address address) : base(SocketAddressFamily.Internet6)
        {
            Address = address;
        }

        public IpV6Address Address { get; }

        public override string ToString() => Family + " " + Address;
    }

    /// <summary>
    /// This stub keeps only the address. PcapDotNet's DeviceAddress also carries the netmask,
    /// broadcast and destination addresses.
    /// </summary>
    public sealed class DeviceAddress
    {
        internal DeviceAddress(SocketAddress address)
        {
            Address = address;
        }

        public SocketAddress Address { get; }

        public override string ToString() => "Address: " + Address;
    }

    public interface IPacketDevice
    {
        string Name { get; }

        string Description { get; }

        ReadOnlyCollection<DeviceAddress> Addresses { get; }
    }

    public abstract class PacketDevice : IPacketDevice
    {
        public abstract string Name { get; }

        public abstract string Description { get; }

        public abstract ReadOnlyCollection<DeviceAddress> Addresses { get; }

        /// <summary>Opens the device for capture and injection.</summary>
        /// <param name="snapshotLength">the most bytes kept of a captured frame</param>
        /// <param name="readTimeout">milliseconds a receive waits at most</param>
        public abstract PacketCommunicator Open(int snapshotLength, int readTimeout);
    }

    /// <summary>A network interface as libpcap lists it.</summary>
    public sealed class LivePacketDevice : PacketDevice
    {
        private readonly PcapInterface pcapInterface;

        private LivePacketDevice(PcapInterface pcapInterface)
        {
            this.pcapInterface = pcapInterface;
            Addresses = new ReadOnlyCollection<DeviceAddress>(pcapInterface.Addresses
                .Where(address => address.Addr?.ipAddress?.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => new DeviceAddress(new IpV4SocketAddress(new IpV4Address(address.Addr.ipAddress.ToString()))))
                .Concat(pcapInterface.Addresses
                    .Where(address => address.Addr?.ipAddress?.AddressFamily == AddressFamily.InterNetworkV6)
                    .Select(address => new DeviceAddress(new IpV6SocketAddress(new IpV6Address(address.Addr.ipAddress.ToString())))))
                .ToList());
        }

        public static ReadOnlyCollection<LivePacketDevice> AllLocalMachine =>
            new ReadOnlyCollection<LivePacketDevice>(PcapInterface.GetAllPcapInterfaces().Select(i => new LivePacketDevice(i)).ToList());

        public override string Name => pcapInterface.Name;

        public override string Description => pcapInterface.Description;

        /// <summary>The IPv4 addresses, then the IPv6 ones.</summary>
        public override ReadOnlyCollection<DeviceAddress> Addresses { get; }

        /// <summary>
        /// PcapDotNet's Open also takes a PacketDeviceOpenAttributes argument between these two
        /// values. This stub has no such argument.
        /// </summary>
        public override PacketCommunicator Open(int snapshotLength, int readTimeout) => new PacketCommunicator(pcapInterface, snapshotLength, readTimeout);
    }
}
