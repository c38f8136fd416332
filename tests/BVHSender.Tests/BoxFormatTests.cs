/*
 * Checks SonyMotionFormatUtility by its outputs. It converts a mocopi text message from
 * TestFiles.MocopiMessage into a tree of Box objects, writes that to bytes and reads it back. It
 * also expects null for broken messages and bytes, and inspects the JSON and XML views. A Box's
 * Data holds either a value or an array of child boxes, and the tests reach fields by fixed child
 * positions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Sony.SMF.DotNet;
using Xunit;

namespace BVHSender.Tests
{
    public class BoxFormatTests
    {
        /// <summary>
        /// Paths used below: under the "fram" box, child 0 is the frame number and child 2 the bone
        /// list. Each bone's child 0 is its id and child 1 its "tran" box of seven floats.
        /// </summary>
        static Box[] Children(Box box) => (Box[])box.Data;

        [Fact]
        public void ConvertMocopiSkeletonToSMF_ReadsFrameNumberAndBones()
        {
            var motionFormat = SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(1234));

            var frame = Children(motionFormat.BoxData);
            Assert.Equal("fram", motionFormat.BoxData.Type);
            Assert.Equal(1234, frame[0].Data);
            var bones = Children(frame[2]);
            // Expects 27 bones with ids 0 to 26 in order, each read as a short.
            Assert.Equal(Enumerable.Range(0, 27).Select(id => (short)id), bones.Select(bone => (short)Children(bone)[0].Data));
            var transform = Children(bones[5])[1];
            Assert.Equal("tran", transform.Type);
            // Bone 5's values carry 5 and bone 26's below carry 26, so a shifted or reordered bone
            // list would fail these asserts.
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f, 5f, 5f, 5.5f, -5f }, (float[])transform.Data);
        }

        [Fact]
        public void ConvertMocopiSkeletonToSMF_InvalidMessage_GivesNull()
        {
            // The message is broken three ways: without its "<p>" marker, built with a second
            // argument of 200, and with a non-number in place of 0.2. Each is expected to give
            // null rather than throw.
            Assert.Null(SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(1).Replace("<p>", "")));
            Assert.Null(SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(1, 200)));
            Assert.Null(SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(1).Replace("|0.2|", "|x|")));
        }

        [Fact]
        public void ConvertMocopiSkeletonToSMF_CommaDecimalLocale_StillReadsDots()
        {
            var culture = CultureInfo.CurrentCulture;
            // A clone of the invariant culture with only the separators swapped, so the decimal
            // handling is the only difference. A parse that followed this culture would not read
            // "0.1" as 0.1.
            var commaDecimal = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaDecimal.NumberFormat.NumberDecimalSeparator = ",";
            commaDecimal.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = commaDecimal;
            try
            {
                var motionFormat = SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(1));

                Assert.Equal(0.1f, ((float[])Children(Children(Children(motionFormat.BoxData)[2])[5])[1].Data)[0]);
            }
            finally
            {
                // CurrentCulture belongs to the thread, so it is restored even on failure to keep
                // later tests on that thread unaffected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void BytesToSMF_ReadsWhatSMFToBytesWrote()
        {
            var bytes = SonyMotionFormatUtility.SMFToBytes(SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(77)));

            var motionFormat = SonyMotionFormatUtility.BytesToSMF(bytes);

            Assert.Equal(77, Children(motionFormat.BoxData)[0].Data);
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f, 26f, 26f, 26.5f, -26f }, (float[])Children(Children(Children(motionFormat.BoxData)[2])[26])[1].Data);
            // Writing the read-back tree gives identical bytes, so nothing written is lost or
            // reordered on reading.
            Assert.Equal(bytes, SonyMotionFormatUtility.SMFToBytes(motionFormat));
        }

        [Fact]
        public void BytesToBoxes_BrokenBytes_GiveNull()
        {
            var motionFormat = SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(77));
            var bytes = SonyMotionFormatUtility.SMFToBytes(motionFormat);
            var sizeRunningPastTheEnd = (byte[])bytes.Clone();
            // BitConverter writes 100000 in the machine's byte order over the first four bytes,
            // which the test name treats as a size running past the end.
            BitConverter.GetBytes(100000).CopyTo(sizeRunningPastTheEnd, 0);

            // [..^3] cuts the last three bytes off an otherwise valid array.
            Assert.Null(SonyMotionFormatUtility.BytesToBoxes(bytes[..^3]));
            Assert.Null(SonyMotionFormatUtility.BytesToBoxes(sizeRunningPastTheEnd));
            // Each list leaves out one of the header and data boxes, and each is expected to give
            // null.
            Assert.Null(SonyMotionFormatUtility.BytesToSMF(SonyMotionFormatUtility.BoxesToBytes(new[] { motionFormat.BoxSenderDefinition, motionFormat.BoxData })));
            Assert.Null(SonyMotionFormatUtility.BytesToSMF(SonyMotionFormatUtility.BoxesToBytes(new[] { motionFormat.BoxHeader, motionFormat.BoxSenderDefinition })));
        }

        [Fact]
        public void BytesToBoxes_ChildOfUnknownType_KeepsTheNextBoxInPlace()
        {
            var bytes = SonyMotionFormatUtility.BoxesToBytes(new[]
            {
                new Box(BoxType.Head, new[] { new Box(BoxType.FrameNumber, 5) }),
                new Box(BoxType.FrameNumber, 7),
            });
            // Overwrites four bytes at offset 12 with "zzzz", a type that names no box.
            Encoding.ASCII.GetBytes("zzzz").CopyTo(bytes, 12);

            var boxes = SonyMotionFormatUtility.BytesToBoxes(bytes);

            // The unknown child is expected to come back typed "null", with reading going on so
            // the second top-level box still holds 7.
            Assert.Equal("null", Children(boxes[0])[0].Type);
            Assert.Equal(7, boxes[1].Data);
        }

        [Fact]
        public void SMFToJsonAndXml_ShowTheFormatUnderSmf0()
        {
            var motionFormat = SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(1234));

            var json = JObject.Parse(SonyMotionFormatUtility.SMFToJson(motionFormat));
            var xml = XElement.Parse(SonyMotionFormatUtility.SMFToXml(motionFormat));

            // The JSON has a single top-level property, smf0, that wraps the whole format.
            Assert.Equal("smf0", json.Properties().Single().Name);
            Assert.Equal(1234, (int)json["smf0"]["BoxData"]["Data"][0]["Data"]);
            Assert.Equal("smf0", xml.Name);
            Assert.Equal("1234", xml.Element("BoxData").Element("Data").Element("Data").Value);
            Assert.Equal("sony motion format", xml.Element("BoxHeader").Element("Data").Element("Data").Value);
        }

        [Fact]
        public void SenderAddress_GoesToBytesAndBackAsItsULong()
        {
            var motionFormat = new SonyMotionFormat("127.0.0.1", 12351)
            {
                BoxData = SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(1)).BoxData
            };
            var bytes = SonyMotionFormatUtility.SMFToBytes(motionFormat);

            var sender = Children(SonyMotionFormatUtility.BytesToSMF(bytes).BoxSenderDefinition);

            Assert.Equal(127000000001UL, sender[0].Data);
            Assert.Equal((ushort)12351, sender[1].Data);
            // Reading and rewriting gives back the same bytes, so the address survives the round
            // trip.
            Assert.Equal(bytes, SonyMotionFormatUtility.SMFToBytes(SonyMotionFormatUtility.BytesToSMF(bytes)));
        }
    }
}
