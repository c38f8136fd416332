/*
 * Drives the BVH sender scene through its commands and simulated time, with a loopback UDP socket
 * catching what it sends. Each received datagram goes through the bridge's ConvertBytes, whose
 * static callbacks add one line per event to a list the tests compare. Tests also check the
 * scene's texts, input fields, saved PlayerPrefs and player state. One test runs the host as a
 * separate process to read the file panel's result, and one captures the console log of the SMF
 * round-trip component.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Sony.SMF.DotNet;
using UnityEngine;
using UnityEngine.UI;
using UnityHost;
using Xunit;
using SMF = Sony.SMF.SonyMotionFormat;

namespace BVHSender.Tests
{
    public class SenderTests : IDisposable
    {
        /// <summary>
        /// Bound to port 0 on loopback so the system picks a free port, which Port reads back and
        /// the sender is pointed at.
        /// </summary>
        readonly UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly SenderScene scene = new SenderScene();
        readonly List<string> received = new List<string>();

        int Port => ((IPEndPoint)receiver.Client.LocalEndPoint).Port;

        public SenderTests()
        {
            // Receive blocks at most 500 ms, and that timeout is what ends the drain loop in
            // Receive.
            receiver.Client.ReceiveTimeout = 500;
            // Skeleton lines keep ids, parents and positions; frame lines keep only the frame
            // number, enough to check order.
            SMF.OnConvertSkeletonDefinition = (ip, port, ids, parentIds, rx, ry, rz, rw, px, py, pz) =>
                received.Add($"skeleton ids={string.Join(",", ids)} parents={string.Join(",", parentIds)} px={string.Join(",", px)} py={string.Join(",", py)} pz={string.Join(",", pz)}");
            SMF.OnConvertFrameData = (ip, port, frameNumber, timestamp, ids, rx, ry, rz, rw, px, py, pz) =>
                received.Add($"frame {frameNumber}");
        }

        public void Dispose()
        {
            receiver.Dispose();
        }

        string Text(string fieldName) => scene.Get<Text>(fieldName).text;
        string Input(string fieldName) => scene.Get<InputField>(fieldName).text;
        /// <summary>
        /// The first CanvasGroup of canvasGroupsNormal stands for whether the inputs can be edited.
        /// </summary>
        bool InputsInteractable => scene.Get<CanvasGroup[]>("canvasGroupsNormal")[0].interactable;

        /// <summary>
        /// Reads every datagram that arrives until none comes for half a second.
        /// </summary>
        void Receive()
        {
            // The loop has no exit of its own; the SocketException raised on timeout ends it and
            // is swallowed.
            try
            {
                while (true)
                {
                    IPEndPoint remote = null;
                    SMF.ConvertBytes(receiver.Receive(ref remote));
                }
            }
            catch (SocketException)
            {
            }
        }

        void StartSending(string bvhPath)
        {
            scene.Start();
            scene.Do("bvh=" + bvhPath);
            scene.Do("ip=127.0.0.1");
            scene.Do("port=" + Port);
            scene.Do("toggle");
        }

        [Fact]
        public void Launch_ShowsLabelsAndSavedSettings()
        {
            PlayerPrefs.SetString("bvh_file", "/motions/walk.bvh");
            PlayerPrefs.SetString("ip_address", "127.0.0.1");
            PlayerPrefs.SetInt("port", 23456);

            scene.Start();

            Assert.Equal(("Motion Data:", "UDP Settings:", "Start"), (Text("textMotionDataTitle"), Text("textUdpSettingsTitle"), Text("buttonSendText")));
            Assert.Equal(("/motions/walk.bvh", "127.0.0.1", "23456"), (Input("inputFieldBVHPath"), Input("inputFieldIpAddress"), Input("inputFieldPort")));
        }

        [Fact]
        public void TypingAnAddress_DropsEveryCharacterButDigitsAndDots()
        {
            scene.Start();

            scene.Type("ip", "12a7.0.0.1x");

            Assert.Equal("127.0.0.1", Input("inputFieldIpAddress"));
        }

        [Theory]
        [InlineData(".bvh")]
        [InlineData(".txt")]
        public void Start_WithInvalidInputs_ShowsEveryMessageAndSendsNothing(string extension)
        {
            // The .bvh case names a missing file, while the .txt case writes a real BVH with the
            // wrong extension; both must give the same file message.
            string path = extension == ".bvh" ? "/no/such/file.bvh" : TestFiles.WriteBVH(extension: extension);
            scene.Start();
            scene.Do("bvh=" + path);
            scene.Do("ip=300.1.1.1");
            // 300 is above 255 and 80 is below 1024, so all three inputs fail together.
            scene.Do("port=80");

            scene.Do("toggle");

            Assert.Equal("The specified file does not exist or is not a BVH file.\nInvalid IP adreess.\nOnly port numbers 1024 to 65535 are available.\n", Text("textErrorMessage"));
            Assert.Equal("Start", Text("buttonSendText"));
            Assert.True(InputsInteractable);
            Assert.False(scene.Player.IsPlay);
        }

        [Fact]
        public void Start_SendsSkeletonThenEachNewFrame_AndTheSkeletonAgainEveryThreeSeconds()
        {
            string path = TestFiles.WriteBVH();

            StartSending(path);
            Receive();

            // Expected positions equal the first frame's position channels times 0.01: the root's
            // 10, 100, 20 gives 0.1, 1, 0.2 and the child's 0, 10, 0 gives 0, 0.1, 0.
            Assert.Equal(new[] { "skeleton ids=0,1 parents=-1,0 px=0.1,0 py=1,0.1 pz=0.2,0" }, received);
            Assert.Equal("Stop", Text("buttonSendText"));
            Assert.False(InputsInteractable);
            Assert.Equal((path, "127.0.0.1", Port), (PlayerPrefs.GetString("bvh_file"), PlayerPrefs.GetString("ip_address"), PlayerPrefs.GetInt("port", 0)));

            received.Clear();
            // 3.02 s of simulated time covers six 0.5 s frames and passes the 3 s mark, so a
            // second skeleton follows them.
            scene.Run(3.02);
            Receive();

            // Three frames of 0.5 s, played in a loop.
            Assert.Equal(new[] { "frame 0", "frame 1", "frame 2", "frame 0", "frame 1", "frame 2" }, received.GetRange(0, 6));
            Assert.StartsWith("skeleton", received[received.Count - 1]);
        }

        [Fact]
        public void Start_OnMalformedFile_ShowsFileIsCorrupted()
        {
            // The header claims nine frames while only three lines of motion follow.
            StartSending(TestFiles.WriteBVH(TestFiles.BVH.Replace("Frames: 3", "Frames: 9")));

            Assert.Equal("File is corrupted.\n", Text("textErrorMessage"));
            Assert.Equal("Start", Text("buttonSendText"));
            Assert.True(InputsInteractable);
        }

        [Fact]
        public void Stop_RewindsThePlayerAndSendsNoMore()
        {
            StartSending(TestFiles.WriteBVH());
            scene.Run(0.6);

            scene.Do("toggle");
            // Drains what was sent before the stop, so after the clear only later datagrams can
            // appear.
            Receive();
            received.Clear();
            scene.Run(0.6);
            Receive();

            Assert.Empty(received);
            Assert.Equal("Start", Text("buttonSendText"));
            Assert.True(InputsInteractable);
            // Stopping rewinds the player to time 0 as well as halting it.
            Assert.Equal((0f, false), (scene.Player.CurrentTime, scene.Player.IsPlay));
        }

        [Theory]
        [InlineData("/motions/chosen.bvh\n", "/motions/chosen.bvh")]
        [InlineData("", "/motions/saved.bvh")]
        public void OpenFile_ShowsThePathThatThePanelReturns(string standardInput, string expectedPath)
        {
            // Seeds the saved settings for the host process; with empty standard input the field
            // keeps this saved path.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt"), "bvh_file=/motions/saved.bvh\n");
            var host = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "UnityHost.dll")}\" sender open")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });

            host.StandardInput.Write(standardInput);
            // Closing standard input ends the answer, and reading all output before WaitForExit
            // lets the process finish writing.
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();

            Assert.Contains("Select a bvh file.", output);
            // Only the span after "== open" and before the placeholder line is checked, and the
            // BVH path field must come last in it.
            Assert.EndsWith($"inputFieldBVHPath: {expectedPath}", output.Substring(0, output.IndexOf("placeholderOfInputFieldBVHPath", output.IndexOf("== open"))).TrimEnd());
        }

        [Fact]
        public void SonyMotionFormatDotNetTest_LogsTheSameJsonAndXmlBeforeAndAfterTheByteRoundTrip()
        {
            var output = new StringWriter();
            var standardOutput = Console.Out;
            // Console output is captured for the component's log and restored in finally even if
            // Start throws.
            Console.SetOut(output);
            try
            {
                SenderScene.Call(new SonyMotionFormatDotNetTest { TestFrameData = TestFiles.MocopiMessage(1234) }, "Start");
            }
            finally
            {
                Console.SetOut(standardOutput);
            }

            // Splits the log into its object-to-bytes and bytes-to-object halves and cuts each to
            // its JSON and XML dump; the direction label is rewritten so both halves compare as
            // equal text.
            string[] log = output.ToString().Split("[Bytes => Object] Start test");
            string before = log[0].Substring(log[0].IndexOf("Converted Json"));
            before = before.Substring(0, before.IndexOf("[Object => Bytes] Bytes size"));
            string after = log[1].Substring(log[1].IndexOf("Converted Json")).Replace("[Bytes => Object]", "[Object => Bytes]");
            Assert.Contains("\"Data\":1234", before);
            Assert.Contains("<smf0>", before);
            Assert.Equal(before.Trim(), after.Trim());
        }
    }
}
