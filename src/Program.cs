/*
 * Waits for a DHCP/BOOTP client request on UDP port 67, takes the sender's hardware address from
 * it, and saves that address to findmac.txt in the working directory. Only addresses with one
 * fixed three-byte prefix or an FF-FF-FF prefix are accepted. It then starts a batch file with the
 * address as its argument. Each failed or timed-out receive prints a not-found message and the
 * wait goes on.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ConsoleApp1
{
    class Program
    {
        static IPEndPoint uIPEnd;
        static Socket uServer;
        static EndPoint uIP; 
        static void Main(string[] args)
        {
            if (uServer != null)
            {
                if (uServer.Connected)
                {
                    uServer.Shutdown(SocketShutdown.Both);
                }
                uServer.Close();
            }

            if (uIPEnd == null || uIPEnd.Port != 67)
            {
                uIPEnd = new IPEndPoint(IPAddress.Any, 67);
            }
            uServer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            uServer.Bind(uIPEnd);
            // ReceiveFrom needs an initial endpoint of the socket's address family, and it
            // overwrites this with each sender's endpoint.
            uIP = uIPEnd;
            // A five-second timeout makes ReceiveFrom throw; the empty catch below turns that into
            // one more "Not yet found" pass.
            uServer.ReceiveTimeout = 5000;

            Console.WriteLine("[INF] Open UDP Server Port 67");
            Console.WriteLine("[INF] Listening...");

            byte[] bReadBuff = new byte[1500];
            byte[] tmac = new byte[6];
            string mac = "";
            string findmacatfilepath = Path.Combine(Directory.GetCurrentDirectory(), "findmac.txt");

            while (true)
            {               
                try
                {
                    // Checks the BOOTP header: op 1 (boot request), hardware type 1 (Ethernet) and
                    // address length 6.
                    if (uServer.ReceiveFrom(bReadBuff, ref uIP) > 0 && 
                        bReadBuff[0] == 0x1 && bReadBuff[1] == 0x1 &&
                        bReadBuff[2] == 0x6)
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            // The client hardware address field starts at byte 28 of the BOOTP
                            // message.
                            tmac[i] = bReadBuff[i + 28];
                        }
                        if ((tmac[0] == 0x0 && tmac[1] == 0x0D && tmac[2] == 0xE0) || 
                            (tmac[0] == 0xFF && tmac[1] == 0xFF && tmac[2] == 0xFF))
                        {
                            // For example, bytes FF FF FF 12 34 56 give "FF-FF-FF-12-34-56".
                            mac = String.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", tmac[0], tmac[1], tmac[2], tmac[3], tmac[4], tmac[5]);
                        }
                    }
                }
                catch (Exception) { }
                finally
                {
                    Thread.Sleep(5);
                }

                // mac starts empty and is never cleared, so the first accepted address ends the
                // loop.
                if (mac.Contains("-"))
                {
                    Console.WriteLine("[INF] MAC = " + mac);
                    Thread.Sleep(500);
                    if (File.Exists(findmacatfilepath))
                    {
                        File.Delete(findmacatfilepath);
                    }
                    // FileMode.Create would also overwrite, so the delete above only adds an
                    // explicit removal first.
                    FileStream fileStream = new FileStream(findmacatfilepath, FileMode.Create);
                    StreamWriter writer = new StreamWriter(fileStream);
                    writer.Write(mac);
                    writer.Close();
                    fileStream.Dispose();
                    break;
                }
                else
                {
                    Console.WriteLine("[INF] Not yet found");
                }
            }
            if (uServer != null)
            {
                if (uServer.Connected)
                {
                    uServer.Shutdown(SocketShutdown.Both);
                }
                uServer.Close();
                Console.WriteLine("[INF] Close Server");
            }

            if (mac.Contains("-"))
            {
                string batName = "eUpdate";
                string batPath = "";
                // An empty or missing first argument keeps the default name.
                if (args.Length != 0)
                {
                    if (args[0] != null && args[0] != "")
                    {
                        batName = args[0];
                    }
                }
                // ".bat" is added unless the name already contains it, e.g. "tool" becomes
                // "tool.bat".
                if (!batName.Contains(".bat"))
                {
                    batName = batName + ".bat";
                }
                // A name that is missing relative to the working directory is looked up in the
                // application's base directory instead.
                if (!File.Exists(batName))
                {
                    batPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, batName);
                }
                else
                {
                    batPath = batName;
                }
                if (!File.Exists(batPath))
                {
                    Console.WriteLine(String.Format("[INF] Do not find {0}", batPath));
                    // The pause keeps the message on screen before the program exits.
                    Thread.Sleep(5000);
                    return;
                }
                Console.WriteLine(String.Format("[INF] {0}", batPath));
                Thread.Sleep(2000);
                Process process = new Process();
                process.StartInfo.FileName = batPath;
                // The batch file gets the dashed MAC string as its only argument, and the program
                // exits without waiting for it.
                process.StartInfo.Arguments = mac;
                process.Start();
            }
        }
    }
}
