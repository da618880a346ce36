/*
 * Starts the built program under dotnet and collects its output line by line on another thread.
 * Run is used for commands that end by themselves. Start, WaitFor and Kill are used for capture
 * runs, which go on until stopped. The assembly attribute turns off parallel runs for every test
 * class, so one program or one Program test runs at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace killabit.Tests
{
    // runs the built program as its users do: dotnet killabit.dll ARGS
    public class RunTests
    {
        private static Process Start(StringBuilder output, params String[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "killabit.dll"));
            foreach (String arg in args)
                info.ArgumentList.Add(arg);
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;

            Process process = Process.Start(info);
            // Events arrive on another thread, hence the lock. At end of stream e.Data is null and
            // only a line break is added.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        private static String Run(params String[] args)
        {
            StringBuilder output = new StringBuilder();
            using (Process process = Start(output, args))
            {
                // With stdin closed, the program cannot block waiting for the test to type.
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(30000));
                // The untimed wait returns only after the asynchronous output handlers finish, so
                // the returned text is complete.
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            return output.ToString();
        }

        // waits until the output holds text, doing poke meanwhile
        private static void WaitFor(StringBuilder output, String text, Action poke)
        {
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (!output.ToString().Contains(text))
            {
                Assert.True(DateTime.Now < deadline, "no '" + text + "' in:\n" + output);
                // poke runs every 200 ms, so a capture test keeps sending traffic until the report
                // shows it.
                poke();
                Thread.Sleep(200);
            }
        }

        private static String LoopbackNumber()
        {
            // Gives an empty string when no line starts with a number, a dot and lo, which the
            // list test asserts against.
            return Regex.Match(Run("-l"), @"^(\d+)\. lo ", RegexOptions.Multiline).Groups[1].Value;
        }

        [Theory]
        [InlineData("-h")]
        [InlineData("--help")]
        [InlineData("-?")]
        [InlineData("/?")]
        public void Help_PrintsShortThenLongUsage(String arg)
        {
            String output = Run(arg);

            Assert.StartsWith("Usage: killabit [-l] [-i 1]", output);
            Assert.Contains(" --top 10\n\tonly display the top X pairs (by traffic)", output);
            Assert.DoesNotContain("(No description available)", output);
        }

        [Theory]
        [InlineData("-v")]
        [InlineData("--version")]
        public void Version_PrintsVersionLineOnly(String arg)
        {
            String output = Run(arg);

            Assert.StartsWith("Killabit.exe version 0.1", output);
            Assert.DoesNotContain("1. ", output);
        }

        [Fact]
        public void List_NumbersInterfacesWithLoopback()
        {
            Assert.NotEqual("", LoopbackNumber());
        }

        [Fact]
        public void NoInterface_AsksAgainUntilNumberInRange()
        {
            StringBuilder output = new StringBuilder();
            String lo = LoopbackNumber();
            using (Process process = Start(output))
            {
                try
                {
                    process.StandardInput.WriteLine("word");
                    process.StandardInput.WriteLine("99");
                    process.StandardInput.WriteLine(lo);
                    WaitFor(output, "Listening on", () => { });

                    // A word and an out-of-range number each bring the prompt back, so it appears
                    // three times.
                    Assert.Equal(3, Regex.Matches(output.ToString(), @"Enter the interface number \(1-\d+\):").Count);
                }
                finally
                {
                    // Kill(true) ends the whole process tree, since the capture would otherwise
                    // run on.
                    process.Kill(true);
                }
            }
        }

        [Fact]
        public void Layer4OnLoopback_ReportsUdpPair()
        {
            StringBuilder output = new StringBuilder();
            // Port 0 lets the system pick free ports, read back from LocalEndPoint.
            using (UdpClient a = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient b = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (Process process = Start(output, "-i", LoopbackNumber(), "-4", "-w", "1"))
            {
                try
                {
                    IPEndPoint from = (IPEndPoint)a.Client.LocalEndPoint;
                    IPEndPoint to = (IPEndPoint)b.Client.LocalEndPoint;
                    WaitFor(output, "Listening on", () => { });
                    // Sending starts only once the program is listening. 100 bytes go every 200 ms
                    // until a report, printed every second under -w 1, lists the pair.
                    WaitFor(output, "% UDPv4 127.0.0.1:" + from.Port + " -> 127.0.0.1:" + to.Port, () => a.Send(new byte[100], 100, to));

                    Assert.DoesNotContain("Enter the interface number", output.ToString());
                }
                finally
                {
                    process.Kill(true);
                }
            }
        }
    }
}
