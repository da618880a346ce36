// Stands in for Pcap.Net's PcapDotNet.Packets: only the members that killabit calls.
// A frame's bytes are read by PacketDotNet.
using System;
using System.Net;
using System.Net.NetworkInformation;

using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;

namespace PcapDotNet.Packets
{
    public class Packet
    {
        /// <summary>
        /// Takes only the bytes and always reads them as Ethernet, with no Timestamp, unlike
        /// Pcap.Net's Packet, whose constructor also takes a timestamp and a data link kind.
        /// </summary>
        public Packet(byte[] data)
        {
            Length = data.Length;
            Ethernet = new EthernetDatagram(new PacketDotNet.EthernetPacket(new PacketDotNet.Utils.ByteArraySegment(data)));
        }

        public int Length { get; private set; }
        public EthernetDatagram Ethernet { get; private set; }
    }

    // an IP datagram of either version, with its TCP or UDP payload where it has one
    public abstract class IpDatagram
    {
        protected readonly PacketDotNet.IPPacket packet;

        protected IpDatagram(PacketDotNet.IPPacket packet)
        {
            this.packet = packet;
        }

        public IPAddress Source
        {
            get { return packet.SourceAddress; }
        }

        public Transport.TcpDatagram Tcp
        {
            get
            {
                PacketDotNet.TcpPacket tcp = packet.PayloadPacket as PacketDotNet.TcpPacket;
                return tcp == null ? null : new Transport.TcpDatagram(tcp);
            }
        }

        public Transport.UdpDatagram Udp
        {
            get
            {
                PacketDotNet.UdpPacket udp = packet.PayloadPacket as PacketDotNet.UdpPacket;
                return udp == null ? null : new Transport.UdpDatagram(udp);
            }
        }
    }
}

namespace PcapDotNet.Packets.Ethernet
{
    public enum EthernetType
    {
        IpV4 = 0x0800,
        IpV6 = 0x86DD
    }

    public class MacAddress
    {
        private readonly PhysicalAddress address;

        public MacAddress(PhysicalAddress address)
        {
            this.address = address;
        }

        // six colon-separated hex bytes, such as 02:FC:00:00:00:01
        public override String ToString()
        {
            return String.Join(":", Array.ConvertAll(address.GetAddressBytes(), b => b.ToString("X2")));
        }
    }

    public class EthernetDatagram
    {
        private readonly PacketDotNet.EthernetPacket packet;

        public EthernetDatagram(PacketDotNet.EthernetPacket packet)
        {
            this.packet = packet;
        }

        public MacAddress Source
        {
            get { return new MacAddress(packet.SourceHardwareAddress); }
        }

        public MacAddress Destination
        {
            get { return new MacAddress(packet.DestinationHardwareAddress); }
        }

        public EthernetType EtherType
        {
            get { return (EthernetType)packet.Type; }
        }

        public IpV4.IpV4Datagram IpV4
        {
            get
            {
                PacketDotNet.IPv4Packet ip = packet.PayloadPacket as PacketDotNet.IPv4Packet;
                return ip == null ? null : new IpV4.IpV4Datagram(ip);
            }
        }

        public IpV6.IpV6Datagram IpV6
        {
            get
            {
                PacketDotNet.IPv6Packet ip = packet.PayloadPacket as PacketDotNet.IPv6Packet;
                return ip == null ? null : new IpV6.IpV6Datagram(ip);
            }
        }

        public IpDatagram Ip
        {
            get { return EtherType == EthernetType.IpV4 ? (IpDatagram)IpV4 : IpV6; }
        }
    }
}

namespace PcapDotNet.Packets.IpV4
{
    public enum IpV4Protocol
    {
        Tcp = 6,
        Udp = 17
    }

    public class IpV4Datagram : IpDatagram
    {
        public IpV4Datagram(PacketDotNet.IPv4Packet packet) : base(packet)
        {
        }

        public IPAddress Destination
        {
            get { return packet.DestinationAddress; }
        }

        public IpV4Protocol Protocol
        {
            get { return (IpV4Protocol)packet.Protocol; }
        }
    }
}

namespace PcapDotNet.Packets.IpV6
{
    public class IpV6Datagram : IpDatagram
    {
        public IpV6Datagram(PacketDotNet.IPv6Packet packet) : base(packet)
        {
        }

        public IPAddress CurrentDestination
        {
            get { return packet.DestinationAddress; }
        }

        public IpV4Protocol NextHeader
        {
            get { return (IpV4Protocol)packet.Protocol; }
        }
    }
}

namespace PcapDotNet.Packets.Transport
{
    public abstract class TransportDatagram
    {
        protected TransportDatagram(PacketDotNet.TransportPacket packet)
        {
            SourcePort = packet.SourcePort;
            DestinationPort = packet.DestinationPort;
        }

        public ushort SourcePort { get; private set; }
        public ushort DestinationPort { get; private set; }
    }

    public class TcpDatagram : TransportDatagram
    {
        public TcpDatagram(PacketDotNet.TcpPacket packet) : base(packet)
        {
        }
    }

    public class UdpDatagram : TransportDatagram
    {
        public UdpDatagram(PacketDotNet.UdpPacket packet) : base(packet)
        {
        }
    }
}
