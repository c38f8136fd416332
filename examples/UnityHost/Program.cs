using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SMF = Sony.SMF.SonyMotionFormat;
using Sony.SMF.DotNet;

namespace UnityHost
{
    /// <summary>
    /// Stands in for the engine's scene and loop. Modes:
    ///   sender ACTION...      bvh=PATH ip=TEXT port=TEXT open toggle run=SECONDS
    ///   receive PORT SECONDS  prints each packet that arrives on 127.0.0.1:PORT
    ///   smf-test FILE         runs SonyMotionFormatDotNetTest on FILE's message
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments FirstOrDefault gives null, which matches no case and falls to the
            // usage line. A known mode with the wrong argument count fails its when clause and
            // also lands there.
            switch (args.FirstOrDefault())
            {
                case "sender":
                    var scene = new SenderScene();
                    scene.Start();
                    Console.WriteLine("== start" + Environment.NewLine + scene.Screen());
                    // Do throws ArgumentException on an unknown action and nothing here catches
                    // it, so the program stops at that action and prints no further screens.
                    foreach (var action in args.Skip(1))
                    {
                        scene.Do(action);
                        Console.WriteLine($"== {action}" + Environment.NewLine + scene.Screen());
                    }
                    return 0;
                case "receive" when args.Length == 3:
                    // The invariant culture makes "1.5" mean one and a half seconds under any
                    // locale.
                    Receive(int.Parse(args[1]), double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture));
                    return 0;
                case "smf-test" when args.Length == 2:
                    // TestFrameData is set in the initializer, so it is in place before Start
                    // runs.
                    var test = new SonyMotionFormatDotNetTest { TestFrameData = File.ReadAllText(args[1]) };
                    // Call finds the method by reflection whether it is public or not, the way the
                    // engine reaches a script's Start.
                    SenderScene.Call(test, "Start");
                    return 0;
                default:
                    Console.Error.WriteLine("usage: UnityHost sender ACTION... | receive PORT SECONDS | smf-test FILE");
                    return 2;
            }
        }

        static void Receive(int port, double seconds)
        {
            // Both handlers print only the joint count and the first joint's values; an empty
            // joint array prints just the header part.
            SMF.OnConvertSkeletonDefinition = (senderIp, senderPort, jointIds, parentJointIds, rotationsX, rotationsY, rotationsZ, rotationsW, positionsX, positionsY, positionsZ) =>
                Console.WriteLine($"skeleton sender={senderIp}:{senderPort} joints={jointIds.Length}" +
                    (jointIds.Length > 0 ? $" first: id={jointIds[0]} parent={parentJointIds[0]} rotation=({rotationsX[0]}, {rotationsY[0]}, {rotationsZ[0]}, {rotationsW[0]}) position=({positionsX[0]}, {positionsY[0]}, {positionsZ[0]})" : ""));
            SMF.OnConvertFrameData = (senderIp, senderPort, frameNumber, timestamp, jointIds, rotationsX, rotationsY, rotationsZ, rotationsW, positionsX, positionsY, positionsZ) =>
                Console.WriteLine($"frame {frameNumber} time={timestamp} sender={senderIp}:{senderPort} joints={jointIds.Length}" +
                    (jointIds.Length > 0 ? $" first: id={jointIds[0]} rotation=({rotationsX[0]}, {rotationsY[0]}, {rotationsZ[0]}, {rotationsW[0]}) position=({positionsX[0]}, {positionsY[0]}, {positionsZ[0]})" : ""));

            using var udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Console.WriteLine($"listening on 127.0.0.1:{port} for {seconds} s");
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                // The timeout is reset to the time still left on each pass. It is at least 1 ms
                // because a ReceiveTimeout of 0 means wait forever: with 0.4 ms left the cast
                // gives 0 and Max turns it into 1.
                udpClient.Client.ReceiveTimeout = Math.Max(1, (int)((seconds - clock.Elapsed.TotalSeconds) * 1000));
                try
                {
                    IPEndPoint remote = null;
                    SMF.ConvertBytes(udpClient.Receive(ref remote));
                }
                catch (SocketException)
                {
                    // A timed-out Receive raises SocketException, which ends listening early. Any
                    // other socket error ends it the same way.
                    break;
                }
            }
        }
    }
}
