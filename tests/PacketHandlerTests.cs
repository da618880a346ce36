/*
 * Builds raw frames byte by byte, each helper wrapping the one inside it (Tcp or Udp inside IpV4
 * or IpV6 inside Ethernet). It passes them one at a time to Program's private static PacketHandler
 * and reads the results back from Program's static traffic totals and from the printed report. All
 * of that state is static, so the constructor resets it and captures Console.Out before each test,
 * and Dispose restores the console. Parallel runs are turned off for the whole assembly in
 * RunTests.cs, so no two tests touch these fields at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using PcapDotNet.Packets;
using Xunit;

namespace killabit.Tests
{
    // hands frames built here to Program's own PacketHandler, with its settings set as Main sets them
    public class PacketHandlerTests : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter printed = new StringWriter();

        public PacketHandlerTests()
        {
            Program.traffic.Clear();
            SetLayer(2);
            Program.combine_directions = false;
            Program.head = 0;
            Program.seconds_to_delay = 5;
            Program.nextdisplay = DateTime.Now.AddHours(1);   // no report unless a test asks for one
            Console.SetOut(printed);
        }

        public void Dispose()
        {
            Console.SetOut(console);
        }

        /// <summary>
        /// Exactly one of the three layer fields ends up true; any other number clears all three.
        /// </summary>
        private static void SetLayer(int layer)
        {
            Program.by_layer2 = layer == 2;
            Program.by_layer3 = layer == 3;
            Program.by_layer4 = layer == 4;
        }

        private static void Handle(params byte[][] frames)
        {
            // PacketHandler is looked up by name. If it is renamed or stops being a non-public
            // static method, handler is null and every test here fails with a
            // NullReferenceException.
            MethodInfo handler = typeof(Program).GetMethod("PacketHandler", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (byte[] frame in frames)
                handler.Invoke(null, new object[] { new Packet(frame) });
        }

        // MACs and addresses end in src and dst: 00:00:00:00:00:0src, 10.0.0.src, ::src
        private static byte[] Ethernet(byte src, byte dst, int type, byte[] payload)
        {
            // Destination MAC comes before source, as on the wire, then the two-byte EtherType
            // with the high byte first, for a 14-byte header.
            List<byte> frame = new List<byte>() { 0, 0, 0, 0, 0, dst, 0, 0, 0, 0, 0, src, (byte)(type >> 8), (byte)type };
            frame.AddRange(payload);
            return frame.ToArray();
        }

        private static byte[] IpV4(byte src, byte dst, byte protocol, byte[] payload)
        {
            int length = 20 + payload.Length;
            // A 20-byte header: 0x45 is version 4 with five 32-bit words, total length counts
            // header and payload, and the checksum stays zero. A UDP frame comes to 14 + 20 + 8 =
            // 42 bytes.
            List<byte> ip = new List<byte>() { 0x45, 0, (byte)(length >> 8), (byte)length, 0, 0, 0, 0, 64, protocol, 0, 0, 10, 0, 0, src, 10, 0, 0, dst };
            ip.AddRange(payload);
            return Ethernet(src, dst, 0x0800, ip.ToArray());
        }

        private static byte[] IpV6(byte src, byte dst, byte nextHeader, byte[] payload)
        {
            // A 40-byte header whose length field counts only the payload. Each address is fifteen
            // zero bytes and then src, so 1 prints as ::1.
            List<byte> ip = new List<byte>() { 0x60, 0, 0, 0, (byte)(payload.Length >> 8), (byte)payload.Length, nextHeader, 64 };
            ip.AddRange(new byte[15]);
            ip.Add(src);
            ip.AddRange(new byte[15]);
            ip.Add(dst);
            ip.AddRange(payload);
            return Ethernet(src, dst, 0x86DD, ip.ToArray());
        }

        private static byte[] Udp(int src, int dst)
        {
            return new byte[] { (byte)(src >> 8), (byte)src, (byte)(dst >> 8), (byte)dst, 0, 8, 0, 0 };
        }

        private static byte[] Tcp(int src, int dst)
        {
            byte[] tcp = new byte[20];
            // Only the two ports are copied. Setting byte 12 to 0x50 gives a data offset of five
            // words, a 20-byte header with no flags.
            Array.Copy(Udp(src, dst), tcp, 4);
            tcp[12] = 0x50;
            return tcp;
        }

        [Fact]
        public void Layer2_SumsBytesPerMacPair()
        {
            // Two frames one way and one back give two keys, and the forward key holds 2 × 42 = 84
            // bytes, the whole frame each time.
            byte[] frame = IpV4(1, 2, 17, Udp(4000, 53));
            Handle(frame, frame, IpV4(2, 1, 17, Udp(53, 4000)));

            Assert.Equal(2, Program.traffic.Count);
            Assert.Equal((UInt64)(2 * frame.Length), Program.traffic["00:00:00:00:00:01 -> 00:00:00:00:00:02"]);
        }

        [Fact]
        public void Layer3_CountsIpV4AndIpV6PairsOnly()
        {
            SetLayer(3);
            // The ARP frame (EtherType 0x0806) adds no key. Keys is compared in order, so this
            // expects them in the order the frames were handled.
            Handle(IpV4(1, 2, 17, Udp(4000, 53)), IpV6(1, 2, 17, Udp(4000, 53)), Ethernet(1, 2, 0x0806, new byte[28]));

            Assert.Equal(new[] { "10.0.0.1 -> 10.0.0.2", "::1 -> ::2" }, Program.traffic.Keys);
        }

        [Fact]
        public void Layer4_KeysTcpAndUdpOverBothVersionsAndSkipsOthers()
        {
            SetLayer(4);
            // Protocol 1 over IPv4 and next header 58 over IPv6 add nothing. IPv6 keys join
            // address and port with a bare colon, as in ::1:4002.
            Handle(IpV4(1, 2, 6, Tcp(4000, 80)), IpV4(1, 2, 17, Udp(4001, 53)), IpV4(1, 2, 1, new byte[8]),
                   IpV6(1, 2, 6, Tcp(4002, 443)), IpV6(1, 2, 17, Udp(4003, 123)), IpV6(1, 2, 58, new byte[8]));

            Assert.Equal(new[] { "TCPv4 10.0.0.1:4000 -> 10.0.0.2:80", "UDPv4 10.0.0.1:4001 -> 10.0.0.2:53",
                                 "TCPv6 ::1:4002 -> ::2:443", "UDPv6 ::1:4003 -> ::2:123" }, Program.traffic.Keys);
        }

        [Theory]
        [InlineData(2, false, "00:00:00:00:00:01 <-> 00:00:00:00:00:02")]
        [InlineData(3, false, "10.0.0.1 <-> 10.0.0.2")]
        [InlineData(3, true, "::1 <-> ::2")]
        [InlineData(4, false, "UDPv4 10.0.0.1:4000 <-> 10.0.0.2:53")]
        public void Combine_AddsBothDirectionsUnderLowerAddressFirst(int layer, bool v6, String key)
        {
            SetLayer(layer);
            Program.combine_directions = true;
            // The reply is handled first, yet the key names the lower address first (with its own
            // port at layer 4) and holds both frames' bytes.
            byte[] reply = v6 ? IpV6(2, 1, 17, Udp(53, 4000)) : IpV4(2, 1, 17, Udp(53, 4000));
            byte[] request = v6 ? IpV6(1, 2, 17, Udp(4000, 53)) : IpV4(1, 2, 17, Udp(4000, 53));
            Handle(reply, request);

            Assert.Equal(new[] { key }, Program.traffic.Keys);
            Assert.Equal((UInt64)(reply.Length + request.Length), Program.traffic[key]);
        }

        [Fact]
        public void Combine_Layer4OnOneAddressAddsBothDirectionsToOneRow()
        {
            SetLayer(4);
            Program.combine_directions = true;
            // Only the ports differ here. The one row puts port 4000 before 53, which is not
            // numeric order.
            Handle(IpV4(1, 1, 17, Udp(53, 4000)), IpV4(1, 1, 17, Udp(4000, 53)));

            Assert.Equal(new[] { "UDPv4 10.0.0.1:4000 <-> 10.0.0.1:53" }, Program.traffic.Keys);
        }

        [Fact]
        public void Report_ListsPairsBiggestFirstInWholePercentThenWaits()
        {
            SetLayer(3);
            Program.seconds_to_delay = 3;
            byte[] small = IpV4(2, 1, 17, Udp(53, 4000));
            byte[] big = IpV4(1, 2, 17, Udp(4000, 53));
            Handle(small, big);
            // The next frame triggers the report and is counted in it. Big reaches 84 of 126,
            // printed as 66% (66.7 cut to a whole number), and small shows 33%. The report then
            // moves nextdisplay three seconds ahead, so the last frame prints nothing.
            Program.nextdisplay = DateTime.MinValue;
            Handle(big);
            Handle(big);

            String report = printed.ToString();
            Assert.Matches("84 +66% 10.0.0.1 -> 10.0.0.2\n42 +33% 10.0.0.2 -> 10.0.0.1\n", report);
            Assert.Single(Regex.Matches(report, "Report at"));
            Assert.True(Program.nextdisplay > DateTime.Now.AddSeconds(2));
        }

        [Fact]
        public void Report_TopShowsOnlyThatManyRows()
        {
            SetLayer(3);
            // With head 1 only the biggest row is shown, while the constructor's head 0 shows
            // every row, as the report test relies on.
            Program.head = 1;
            Handle(IpV4(2, 1, 17, Udp(53, 4000)), IpV4(1, 2, 17, Udp(4000, 53)));
            Program.nextdisplay = DateTime.MinValue;
            Handle(IpV4(1, 2, 17, Udp(4000, 53)));

            Assert.Contains("% 10.0.0.1 -> 10.0.0.2", printed.ToString());
            Assert.DoesNotContain("% 10.0.0.2 -> 10.0.0.1", printed.ToString());
        }
    }
}
