/*
 * Checks the SMF bridge in both directions. The static three-joint arrays are copied into
 * unmanaged memory, encoded to packet bytes, and fed back to ConvertBytes. The two static
 * callbacks, set in the constructor, append one line per event, and each test compares those
 * lines. Also checks that the bridge and SonyMotionFormatUtility decode each other's packets, and
 * that short or foreign input raises no event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Sony.SMF.DotNet;
using Xunit;
using SMF = Sony.SMF.SonyMotionFormat;

namespace BVHSender.Tests
{
    public class NativeBridgeTests
    {
        /// <summary>
        /// Three joints in a chain: joint 0 is the root (parent -1), joint 1 hangs from 0 and joint
        /// 2 from 1; every other rotation and position axis comes from Zeros.
        /// </summary>
        static readonly int[] Ids = { 0, 1, 2 };
        static readonly int[] ParentIds = { -1, 0, 1 };
        static readonly float[] RotationsX = { 0.1f, 0.2f, 0.3f };
        static readonly float[] RotationsW = { 0.9f, 0.8f, 0.7f };
        static readonly float[] PositionsY = { 0.9f, 0.1f, 0.4f };
        static readonly float[] Zeros = { 0, 0, 0 };

        /// <summary>
        /// What ConvertBytes raised, one line an event.
        /// </summary>
        readonly List<string> events = new List<string>();

        public NativeBridgeTests()
        {
            // The callbacks are static, so each test instance replaces them here and starts with
            // an empty events list.
            SMF.OnConvertSkeletonDefinition = (ip, port, ids, parentIds, rx, ry, rz, rw, px, py, pz) =>
                events.Add($"skeleton {ip}:{port} ids={string.Join(",", ids)} parents={string.Join(",", parentIds)} rx={string.Join(",", rx)} rw={string.Join(",", rw)} py={string.Join(",", py)}");
            // Only the last joint's w rotation and y position are recorded, which for the
            // three-joint packet are 0.7 and 0.4.
            SMF.OnConvertFrameData = (ip, port, frameNumber, timestamp, ids, rx, ry, rz, rw, px, py, pz) =>
                events.Add($"frame {ip}:{port} {frameNumber} {timestamp} joints={ids.Length} rw={rw[ids.Length - 1]} py={py[ids.Length - 1]}");
        }

        static IntPtr ToPointer(int[] array)
        {
            // Allocates unmanaged memory of the array's byte size and copies the values in,
            // because the bridge takes raw pointers.
            IntPtr pointer = Marshal.AllocCoTaskMem(sizeof(int) * array.Length);
            Marshal.Copy(array, 0, pointer, array.Length);
            return pointer;
        }

        static IntPtr ToPointer(float[] array)
        {
            IntPtr pointer = Marshal.AllocCoTaskMem(sizeof(float) * array.Length);
            Marshal.Copy(array, 0, pointer, array.Length);
            return pointer;
        }

        static byte[] ToBytes(IntPtr pointer, int size)
        {
            var bytes = new byte[size];
            Marshal.Copy(pointer, bytes, 0, size);
            return bytes;
        }

        static byte[] SkeletonPacket()
        {
            // Arguments run address, port, joint count, ids, parent ids, rotation x, y, z, w, then
            // position x, y, z; the packet comes back as a pointer plus its length.
            SMF.ConvertSkeletonDefinitionToBytes("127.0.0.1", 12351, Ids.Length, ToPointer(Ids), ToPointer(ParentIds),
                ToPointer(RotationsX), ToPointer(Zeros), ToPointer(Zeros), ToPointer(RotationsW),
                ToPointer(Zeros), ToPointer(PositionsY), ToPointer(Zeros), out int size, out IntPtr bytes);
            return ToBytes(bytes, size);
        }

        static byte[] FramePacket()
        {
            SMF.ConvertFrameDataToBytes("127.0.0.1", 12351, 42, 1.5f, Ids.Length, ToPointer(Ids),
                ToPointer(RotationsX), ToPointer(Zeros), ToPointer(Zeros), ToPointer(RotationsW),
                ToPointer(Zeros), ToPointer(PositionsY), ToPointer(Zeros), out int size, out IntPtr bytes);
            return ToBytes(bytes, size);
        }

        [Fact]
        public void ConvertBytes_SkeletonPacket_RaisesSkeletonDefinition()
        {
            SMF.ConvertBytes(SkeletonPacket());

            Assert.Equal(new[] { "skeleton 127.0.0.1:12351 ids=0,1,2 parents=-1,0,1 rx=0.1,0.2,0.3 rw=0.9,0.8,0.7 py=0.9,0.1,0.4" }, events);
        }

        [Fact]
        public void ConvertBytes_FramePacket_RaisesFrameDataOnly()
        {
            SMF.ConvertBytes(FramePacket());

            Assert.Equal(new[] { "frame 127.0.0.1:12351 42 1.5 joints=3 rw=0.7 py=0.4" }, events);
        }

        [Fact]
        public void TheTwoImplementations_ReadEachOthersPackets()
        {
            // A 27-bone message converted by the .NET utility must decode through the bridge;
            // rw=26 and py=26.5 are the last bone's values for i = 26.
            SMF.ConvertBytes(SonyMotionFormatUtility.SMFToBytes(SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFiles.MocopiMessage(1234))));
            var skeleton = SonyMotionFormatUtility.BytesToSMF(SkeletonPacket());

            // The .NET format leaves the sender's address empty, which reads as 0.0.0.0.
            Assert.Equal(new[] { "frame 0.0.0.0:0 1234 0 joints=27 rw=26 py=26.5" }, events);
            Assert.Equal("skdf", skeleton.BoxData.Type);
            Assert.Equal(127000000001UL, ((Box[])skeleton.BoxSenderDefinition.Data)[0].Data);
            // The data box's first child holds the bones; index 2 is the third bone, whose
            // children are id, parent id and transform.
            var thirdBone = (Box[])((Box[])((Box[])skeleton.BoxData.Data)[0].Data)[2].Data;
            Assert.Equal(((short)2, (short)1), ((short)thirdBone[0].Data, (short)thirdBone[1].Data));
            // The transform holds rotation x, y, z, w and then position x, y, z, the same order as
            // the bridge's arguments.
            Assert.Equal(new[] { 0.3f, 0, 0, 0.7f, 0, 0.4f, 0 }, (float[])thirdBone[2].Data);
        }

        [Fact]
        public void ConvertBytes_NoPacketOrPacketCutShort_RaisesNothing()
        {
            var garbage = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 };

            SMF.ConvertBytes(garbage);
            // Losing the last four bytes of a skeleton packet, or the last byte of a frame packet,
            // must keep ConvertBytes from raising any event.
            SMF.ConvertBytes(SkeletonPacket()[..^4]);
            SMF.ConvertBytes(FramePacket()[..^1]);

            Assert.Empty(events);
            Assert.False(SMF.IsSmfBytes(garbage.Length, garbage));
            Assert.True(SMF.IsSmfBytes(FramePacket().Length, FramePacket()));
        }
    }
}
