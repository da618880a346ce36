/*
 * Captures packets on a chosen local interface and periodically prints how many bytes each address
 * pair has carried. Main parses the options into static settings (grouping layer, direction
 * merging, report interval, row limit), prints the numbered interface list, and takes an interface
 * from the option or from a prompt. It then opens that interface in promiscuous mode and passes
 * each captured packet to PacketHandler. PacketHandler builds a text key from a MAC, IP or IP:port
 * pair and adds the packet length to the shared traffic dictionary. Once nextdisplay has passed,
 * it prints the totals sorted by bytes and schedules the next report.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using CommandLineParser;

using System.Net.NetworkInformation;


using PcapDotNet.Core;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using PcapDotNet.Packets.IpV4;
using PcapDotNet.Packets.IpV6;
using PcapDotNet.Packets.Transport;

namespace killabit
{
    class Program
    {
        /// <summary>
        /// Running byte totals keyed by the address-pair string built in PacketHandler. An entry is
        /// added for each new pair, and nothing in this code removes entries or resets the totals.
        /// </summary>
        public static Dictionary<String, UInt64> traffic = new Dictionary<String, UInt64>();
        /// <summary>
        /// Deadline for the next report. Main sets it to the launch time, so the first packet
        /// handled already triggers a report.
        /// </summary>
        public static DateTime nextdisplay = new DateTime();

        /// <summary>
        /// Main leaves exactly one of these three flags true; MAC-address pairs are the default.
        /// </summary>
        public static bool by_layer2 = true;
        public static bool by_layer3 = false;
        public static bool by_layer4 = false;

        /// <summary>
        /// Report interval in seconds, replaced by the --wait value when that option is given.
        /// </summary>
        public static int seconds_to_delay = 5;
        public static DateTime startTime = new DateTime();

        /// <summary>
        /// When true, traffic from A to B and from B to A is counted under one key, shown with "
        /// &lt;-&gt; ".
        /// </summary>
        public static bool combine_directions = false;
        /// <summary>
        /// Maximum number of rows per report; zero means every pair is printed.
        /// </summary>
        public static int head = 0;

        static void Main(string[] args)
        {
            nextdisplay = DateTime.Now;
            startTime = DateTime.Now;

            List<CommandParserOption> possibleArgs = new List<CommandParserOption>() 
                     {
                         new CommandParserOption('l', "list", "list available interfaces", null),
                         new CommandParserOption('i', "interface","use specified numbered interface from list", "1",1),
                         new CommandParserOption('w', "wait","Wait X seconds between screen prints","5",1),
                        new CommandParserOption('2', "layer2","collect data based on MAC address pairs", null),
                        new CommandParserOption('3', "layer3","collect data based on IP address pairs", null),
                        new CommandParserOption('4', "layer4","collect data based on IP address:port pairs", null),
                        new CommandParserOption('c', "combine","combine matching pairs (ignore direction)", null),
                        new CommandParserOption('t', "top","only display the top X pairs (by traffic)","10", 1),
                         new CommandParserOption('h', "help",null, new char [] {'?'}, "Display usage", null),
                         new CommandParserOption('v', "version", "print version and exit", null)
                     };

            // Parsing happens once, here. Flag and FlagValue afterwards only read results that
            // were stored on the option objects.
            Parser p = new Parser(possibleArgs, args);

            // Help is checked before every other option. It matches -h, -? (the short alias) or
            // --help, and it returns before any capture starts.
            if (p.Flag("-h"))
            {
                // The program name shown in the usage line comes from the app domain name with
                // ".exe" removed.
                Console.WriteLine("Usage: " + AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "") + " " + p.UsageShort());
                Console.WriteLine();
                Console.WriteLine(p.UsageLong());
                return;
            }

            if (p.Flag("version"))
            {
                // Prints a fixed version banner and exits without touching the interfaces.
                Console.WriteLine("Killabit.exe version 0.1 by Sam Example Apr 13 2017");
                Console.WriteLine("http://www.author.example");
                return;
            }

            // These checks run in the order layer3, layer2, layer4, and each one clears the other
            // two. When several are given, the later check wins: -3 -2 ends with layer 2, and -4
            // beats both.
            if (p.Flag("layer3"))
            {
                by_layer3 = true;
                by_layer2 = false;
                by_layer4 = false;
            }

            if (p.Flag("layer2"))
            {
                by_layer3 = false;
                by_layer2 = true;
                by_layer4 = false;
            }

            if (p.Flag("layer4"))
            {
                by_layer3 = false;
                by_layer2 = false;
                by_layer4 = true;
            }

            if (p.Flag("combine"))
            {
                combine_directions = true;
            }

            if (p.Flag("top"))
            {
                // The text collected for -t becomes the row limit; for example "-t 10" prints at
                // most ten pairs per report.
                head = Convert.ToInt32(p.FlagValue("top"));
            }

            if (p.Flag("wait"))
            {
                seconds_to_delay = Convert.ToInt32(p.FlagValue("wait"));
            }

            // The interface list is printed before --list is checked, so --list shows the list and
            // then exits.
            IList<LivePacketDevice> allDevices = LivePacketDevice.AllLocalMachine;

            if (allDevices.Count == 0)
            {
                Console.WriteLine("No interfaces found! Make sure WinPcap is installed.");
                return;
            }

            // Print the list
            for (int i = 0; i != allDevices.Count; ++i)
            {
                LivePacketDevice device = allDevices[i];
                Console.Write((i + 1) + ". " + device.Name);
                if (device.Description != null)
                    Console.WriteLine(" (" + device.Description + ")");
                else
                    Console.WriteLine(" (No description available)");
            }

            if (p.Flag("list"))
            {
                // Exiting here skips the interface choice and the capture entirely.
                Environment.Exit(0);
            }

            // Zero is the prompt loop's "no valid choice yet" marker, because valid interface
            // numbers start at 1.
            int deviceIndex = 0;

            if (p.Flag("interface"))
            {
                // The --interface value is one-based, like the printed list, and is turned into an
                // index by subtracting one below.
                deviceIndex = Convert.ToInt32(p.FlagValue("interface"));
            }
            else
            {
                do
                {
                    Console.WriteLine("Enter the interface number (1-" + allDevices.Count + "):");
                    string deviceIndexString = Console.ReadLine();
                    // Text that does not parse, or a number outside 1 to the interface count,
                    // resets the choice to zero and repeats the prompt.
                    if (!int.TryParse(deviceIndexString, out deviceIndex) ||
                        deviceIndex < 1 || deviceIndex > allDevices.Count)
                    {
                        deviceIndex = 0;
                    }
                } while (deviceIndex == 0);
            }

            // Take the selected adapter
            PacketDevice selectedDevice = allDevices[deviceIndex - 1];

            // Open the device
            using (PacketCommunicator communicator = selectedDevice.Open(65536, PacketDeviceOpenAttributes.Promiscuous, 1000))
            {
                // The device is opened with a 65536-byte snapshot length, promiscuous mode and a
                // 1000 ms read timeout; ReceivePackets then calls PacketHandler for each packet it
                // captures.
                Console.WriteLine("Listening on " + selectedDevice.Description + "...");

                // start the capture
                communicator.ReceivePackets(0, PacketHandler);
            }
        }

        /// <summary>
        /// Runs once per captured packet. It builds the pair key for the active layer, adds the
        /// packet's length to that key's total, and prints a report when the deadline has passed.
        /// </summary>
        private static void PacketHandler(Packet packet)
        {

            String traffic_src_dst = "";

            if (by_layer2)
            {
                //This syntax will access the MAC header of the packet
                String src_addr = packet.Ethernet.Source.ToString();
                String dst_addr = packet.Ethernet.Destination.ToString();
                String direction = " -> ";

                // When String.Compare returns 1, the source sorts after the destination. Swapping
                // them puts the smaller address first, so both directions produce one key: traffic
                // from B to A is counted as "A <-> B".
                if ((combine_directions) && (String.Compare(src_addr, dst_addr)) == 1)
                {
                    // swap src and dst
                    String swap = dst_addr;
                    dst_addr = src_addr;
                    src_addr = swap;
                    direction = " <-> ";
                }

                // override if args say so
                if (combine_directions)
                    direction = " <-> ";

                // combine the new string
                traffic_src_dst = src_addr + direction + dst_addr;
            }

            if (by_layer3)
            {
                // Marker for frames that are neither IPv4 nor IPv6; such packets return below
                // without being counted.
                traffic_src_dst = "neither";

                //This syntax will access the IP header of the packet
                if (packet.Ethernet.EtherType == EthernetType.IpV4)
                {
                    String src_addr = packet.Ethernet.IpV4.Source.ToString();
                    String dst_addr = packet.Ethernet.IpV4.Destination.ToString();
                    String direction = " -> ";

                    if ((combine_directions) && (String.Compare(src_addr, dst_addr)) == 1)
                    {
                        // swap src and dst
                        String swap = dst_addr;
                        dst_addr = src_addr;
                        src_addr = swap;
                        direction = " <-> ";
                    }

                    // override if args say so
                    if (combine_directions)
                        direction = " <-> ";

                    traffic_src_dst = src_addr + direction + dst_addr;

                }

                if (packet.Ethernet.EtherType == EthernetType.IpV6)
                {
                    String src_addr = packet.Ethernet.IpV6.Source.ToString();
                    String dst_addr = packet.Ethernet.IpV6.CurrentDestination.ToString();

                    String direction = " -> ";

                    if ((combine_directions) && (String.Compare(src_addr, dst_addr)) == 1)
                    {
                        // swap src and dst
                        String swap = dst_addr;
                        dst_addr = src_addr;
                        src_addr = swap;
                    }

                    // override if args say so
                    if (combine_directions)
                        direction = " <-> ";

                    traffic_src_dst = src_addr + direction + dst_addr;

                }

                // no point in logging unknown traffic, after all, since we're sorting by address pairs.
                if (traffic_src_dst == "neither")
                    return;

            } // end of by_layer3


            if (by_layer4)
            {
                // Placeholder key. Every path that leaves version at UNKNOWN returns before the
                // key is used, so a counted packet always gets a real key.
                traffic_src_dst = "key error";
                String direction = " -> ";

                int src_port = 0;
                int dst_port = 0;

                String src_addr = "";
                String dst_addr = "";

                String option = "";

                // Stays UNKNOWN unless the packet is TCP or UDP over IPv4 or IPv6; all other
                // packets are skipped at the check below.
                String version = "UNKNOWN";

                //This syntax will access the IP header of the packet
                if (packet.Ethernet.EtherType == EthernetType.IpV4)
                {
                    src_addr = packet.Ethernet.IpV4.Source.ToString();
                    dst_addr = packet.Ethernet.IpV4.Destination.ToString();


                    // If the TCP layer is null, the ports stay 0, but the packet is still counted
                    // under TCPv4.
                    if ((packet.Ethernet.IpV4.Protocol == IpV4Protocol.Tcp))
                    {
                        if (packet.Ethernet.IpV4.Tcp != null)
                        {
                            src_port = packet.Ethernet.IpV4.Tcp.SourcePort;
                            dst_port = packet.Ethernet.IpV4.Tcp.DestinationPort;
                        }

                        version = "TCPv4";
                    }

                    if ((packet.Ethernet.IpV4.Protocol == IpV4Protocol.Udp))
                    {
                        if (packet.Ethernet.IpV4.Udp != null)
                        {
                            src_port = packet.Ethernet.IpV4.Udp.SourcePort;
                            dst_port = packet.Ethernet.IpV4.Udp.DestinationPort;
                        }

                        src_addr = packet.Ethernet.IpV4.Source.ToString();
                        dst_addr = packet.Ethernet.IpV4.Destination.ToString();

                        version = "UDPv4";
                    }

                } // end of ipv4

                if (packet.Ethernet.EtherType == EthernetType.IpV6)
                {
                    src_addr = packet.Ethernet.IpV6.Source.ToString();
                    dst_addr = packet.Ethernet.IpV6.CurrentDestination.ToString();

                    if (packet.Ethernet.IpV6.NextHeader == IpV4Protocol.Tcp && packet.Ethernet.Ip.Tcp != null)
                    {
                        src_port = packet.Ethernet.IpV6.Tcp.SourcePort;
                        dst_port = packet.Ethernet.IpV6.Tcp.DestinationPort;

                        version = "TCPv6";
                    }
                                                               
                    if (packet.Ethernet.IpV6.NextHeader == IpV4Protocol.Udp && packet.Ethernet.Ip.Udp != null)
                    {
                        src_port = packet.Ethernet.IpV6.Udp.SourcePort;
                        dst_port = packet.Ethernet.IpV6.Udp.DestinationPort;

                        version = "UDPv6";
                    }

                } // end of ipv6

                // Skipping here also drops IPv4 and IPv6 packets whose protocol is neither TCP nor
                // UDP.
                if (version == "UNKNOWN")
                    return;

                // now build it                

                direction = " -> ";

                // Direction merging compares whole address:port strings, so for two equal
                // addresses the port text decides the order. The ports are swapped together with
                // the addresses so that each stays paired with its own address.
                if ((combine_directions) && (String.Compare(src_addr + ":" + src_port, dst_addr + ":" + dst_port)) == 1)
                {
                    // swap src and dst
                    String swap = dst_addr;
                    dst_addr = src_addr;
                    src_addr = swap;

                    int tmp = dst_port;
                    dst_port = src_port;
                    src_port = tmp;

                    direction = " <-> ";
                }

                // override if args say so
                if (combine_directions)
                    direction = " <-> ";


                if (option.Length > 0)
                {
                    traffic_src_dst = version + " " + src_addr + direction + dst_addr + " " + option;
                }
                else
                {
                    traffic_src_dst = version + " " + src_addr + ":" + src_port + direction + dst_addr + ":" + dst_port;
                }


            } // end of by_layer4

            // start counting bytes
            UInt64 val = 0;
            // Adds this packet's length to the pair's running total, creating the entry the first
            // time the pair is seen.
            if (traffic.ContainsKey(traffic_src_dst))
            {
                val = traffic[traffic_src_dst];
                val += Convert.ToUInt64(packet.Length);
                traffic[traffic_src_dst] = val;
            }
            else
            {
                traffic.Add(traffic_src_dst, Convert.ToUInt64(packet.Length));
            }

            // Reports are printed only from inside this handler, so while no packets arrive, no
            // report appears even after the interval has passed.
            if (nextdisplay < DateTime.Now)
            {

                // sort dictionary by value
                var myList = traffic.OrderByDescending(entry => entry.Value);

                // The sum over all pairs is the denominator for the percentage column.
                UInt64 total = 0;
                foreach (var e in myList)
                {
                    total += e.Value;
                }

                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-");
                Console.WriteLine("Started: " + startTime.ToLongDateString() + " " + startTime.ToLongTimeString());
                // Elapsed time is measured up to the deadline that just passed, not up to the
                // current moment.
                Console.WriteLine("Report at: " + (int)(nextdisplay - startTime).TotalSeconds + " seconds.");
                Console.WriteLine();

                Boolean firstrun = true;
                int len = 0;
                int counter = 0;

                foreach (var e in myList)
                {
                    // Stops after head rows; a head of 0 never stops early.
                    if (counter == head && head != 0)
                        break;

                    if (firstrun)
                    {
                        // The list is sorted in descending order, so the first value has the most
                        // digits and sets the column width, which is at least 5 to fit "bytes".
                        // For example, 1234567 gives a width of 7.
                        len = e.Value.ToString().Length;
                        if (len < 5)
                            len = 5;
                        firstrun = false;
                        Console.WriteLine("bytes".PadRight(len) + " " + "%".PadLeft(3) + " address pair");
                        Console.WriteLine("-----".PadRight(len) + " " + "---".PadLeft(3) + " ------------");
                    }

                    // Share of all bytes, computed in whole numbers before conversion: 300 of 1200
                    // bytes gives 100*300/1200 = 25.
                    float pct = ((100 * e.Value) / total);
                    Console.WriteLine(e.Value.ToString().PadRight(len) + " " + pct.ToString().PadLeft(2) + "% " + e.Key);
                    counter += 1;
                }

                // The next deadline counts from now rather than from the previous deadline, so the
                // gaps between reports are at least the full interval.
                nextdisplay = DateTime.Now.AddSeconds(seconds_to_delay);
            }


        }


    }
}
