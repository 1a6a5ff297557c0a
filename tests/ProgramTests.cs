/*
 * Runs the built console program as a separate dotnet process in a new temporary working
 * directory, waits until it prints that it listens, then sends BOOTP-shaped datagrams to local
 * port 67 and checks what it printed and wrote. Run drives each process, Packet builds the
 * datagrams, and Found is the request whose MAC the tests expect the program to report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace ConsoleApp1.Tests
{
    // Each test starts the built program as a process; all use port 67, so they run one at a time.
    public class ProgramTests
    {
        static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// The batch stub is copied either into a test's working directory or beside the program,
        /// to check where the program looks for its script.
        /// </summary>
        static readonly string Stub = Path.Combine(Bin, "stubs", "eUpdate.bat");

        // A BOOTP datagram of 300 bytes: op, hardware type 1, address length 6, the MAC at 28-33.
        static byte[] Packet(byte op, params byte[] mac)
        {
            var packet = new byte[300];
            packet[0] = op; packet[1] = 1; packet[2] = 6;
            // Offset 28 is the BOOTP client hardware address field; every other byte stays zero.
            mac.CopyTo(packet, 28);
            return packet;
        }

        static readonly byte[] Found = Packet(1, 0x00, 0x0D, 0xE0, 0x12, 0x34, 0x56);

        // Starts the program in dir, sends the packets once it listens, and returns all it printed.
        static string Run(string dir, string arg, params byte[][] packets)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Bin, "ConsoleApp1.dll")}\" {arg}")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
            };
            using var program = Process.Start(start);
            string output = "";
            // Packets sent before this line appears could be lost, because UDP keeps nothing for a
            // port no one has bound yet; a null line means the program exited, so the test fails
            // with what was printed so far.
            while (!output.EndsWith("[INF] Listening...\n"))
            {
                output += (program.StandardOutput.ReadLine() ?? throw new Exception("ended early: " + output)) + "\n";
            }
            using var device = new UdpClient();
            foreach (var packet in packets)
            {
                device.Send(packet, packet.Length, "127.0.0.1", 67);
            }
            // ReadToEnd returns only once the program closes its output, so WaitForExit then only
            // bounds the exit at 30 seconds.
            output += program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(30000));
            return output;
        }

        static string NewDir()
        {
            return Directory.CreateTempSubdirectory().FullName;
        }

        [Fact]
        public void WaitsForARequestFromADevice()
        {
            // The reply (op 2) and the request with another MAC prefix are expected to give "Not
            // yet found" before Found is accepted.
            string output = Run(NewDir(), "missing",
                Packet(2, 0x00, 0x0D, 0xE0, 0xAA, 0xBB, 0xCC),
                Packet(1, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66),
                Found);
            Assert.Contains("[INF] Not yet found\n", output);
            Assert.Contains("[INF] MAC = 00-0D-E0-12-34-56\n", output);
        }

        [Fact]
        public void RecordsTheMacInFindmacTxt()
        {
            string dir = NewDir();
            // Older, longer content shows that the file is replaced whole rather than overwritten
            // in part.
            File.WriteAllText(Path.Combine(dir, "findmac.txt"), "an older, longer findmac.txt");
            string output = Run(dir, "missing", Found);
            Assert.Contains("[INF] MAC = 00-0D-E0-12-34-56\n[INF] Close Server\n", output);
            Assert.Equal("00-0D-E0-12-34-56", File.ReadAllText(Path.Combine(dir, "findmac.txt")));
        }

        [Fact]
        public void RunsTheUpdateScriptWithTheMac()
        {
            string dir = NewDir();
            File.Copy(Stub, Path.Combine(dir, "eUpdate.bat"));
            Assert.Contains("[INF] eUpdate.bat\neUpdate: update 00-0D-E0-12-34-56\n", Run(dir, "", Found));

            string besideProgram = Path.Combine(Bin, "other.bat");
            File.Copy(Stub, besideProgram, true);
            try
            {
                // The new directory has no script, so the full printed path shows that other.bat
                // was found beside the program.
                string output = Run(NewDir(), "other", Packet(1, 0xFF, 0xFF, 0xFF, 0x01, 0x02, 0x03));
                Assert.Contains($"[INF] {besideProgram}\neUpdate: update FF-FF-FF-01-02-03\n", output);
            }
            finally
            {
                File.Delete(besideProgram);
            }

            string missing = Run(NewDir(), "missing", Found);
            // EndsWith checks that the missing-script message is the last thing printed.
            Assert.EndsWith($"[INF] Do not find {Path.Combine(Bin, "missing.bat")}\n", missing);
        }
    }
}
