// Stands in for Pcap.Net's PcapDotNet.Core: only the members that killabit calls.
// Capture is handed to SharpPcap, over libpcap; each frame goes on as a Packet.
using System;
using System.Collections.Generic;
using System.Linq;

using PcapDotNet.Packets;
using SharpPcap;
using SharpPcap.LibPcap;

namespace PcapDotNet.Core
{
    [Flags]
    public enum PacketDeviceOpenAttributes
    {
        None = 0,
        Promiscuous = 1
    }

    public delegate void HandlePacket(Packet packet);

    public abstract class PacketDevice
    {
        public abstract String Name { get; }
        public abstract String Description { get; }
        public abstract PacketCommunicator Open(int snapshotLength, PacketDeviceOpenAttributes attributes, int readTimeout);
    }

    public class LivePacketDevice : PacketDevice
    {
        private readonly LibPcapLiveDevice device;

        private LivePacketDevice(LibPcapLiveDevice device)
        {
            this.device = device;
        }

        // every live device that libpcap finds, in its order
        public static IList<LivePacketDevice> AllLocalMachine
        {
            get { return LibPcapLiveDeviceList.Instance.Select(d => new LivePacketDevice(d)).ToList(); }
        }

        public override String Name
        {
            get { return device.Name; }
        }

        public override String Description
        {
            get { return device.Description; }
        }

        public override PacketCommunicator Open(int snapshotLength, PacketDeviceOpenAttributes attributes, int readTimeout)
        {
            DeviceConfiguration configuration = new DeviceConfiguration();
            configuration.Snaplen = snapshotLength;
            configuration.ReadTimeout = readTimeout;
            if ((attributes & PacketDeviceOpenAttributes.Promiscuous) != 0)
                configuration.Mode = DeviceModes.Promiscuous;
            device.Open(configuration);
            return new PacketCommunicator(device);
        }
    }

    public class PacketCommunicator : IDisposable
    {
        private readonly LibPcapLiveDevice device;

        internal PacketCommunicator(LibPcapLiveDevice device)
        {
            this.device = device;
        }

        // hands each frame read to the callback; count 0 goes on for as long as the program runs
        public void ReceivePackets(int count, HandlePacket callback)
        {
            // Returns nothing and ends at once on a negative count, unlike Pcap.Net, whose
            // ReceivePackets returns a receive result and loops until an error on a negative
            // count.
            for (int received = 0; count == 0 || received < count; )
            {
                PacketCapture capture;
                if (device.GetNextPacket(out capture) != GetPacketStatus.PacketRead)
                    continue;
                callback(new Packet(capture.Data.ToArray()));
                received++;
            }
        }

        public void Dispose()
        {
            device.Close();
        }
    }
}
