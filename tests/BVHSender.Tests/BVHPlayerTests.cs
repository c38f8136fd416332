/*
 * Tests BVHPlayer and BVHManager on TestFiles.BVH, loaded from the path that TestFiles.WriteBVH
 * returns. The tests cover bone ids and parents, the raw and mirrored transforms of a frame, time
 * lookup at frame edges, rejection of malformed text, and looping in Update. The asserts imply two
 * bones, three frames and a frame time of 0.5 s, so the file spans 1.5 s.
 */
using System;
using Mocopi.BVH;
using UnityEngine;
using UnityHost;
using Xunit;

namespace BVHSender.Tests
{
    public class BVHPlayerTests
    {
        /// <summary>
        /// The malformed-file tests pass in an edited copy of the default text.
        /// </summary>
        static BVHPlayer Load(string text = TestFiles.BVH)
        {
            var player = new BVHPlayer { BVHPath = TestFiles.WriteBVH(text) };
            player.LoadBVH();
            return player;
        }

        [Fact]
        public void LoadBVH_ReadsBonesWithIdsAndParents()
        {
            var player = Load();

            Assert.True(player.IsInitialized);
            var bones = player.BVHManager.BVHBones;
            Assert.Equal(2, bones.Count);
            // The root gets Id 0 and no parent, because no block is open when it is read.
            Assert.Equal((0, "Hips", null), (bones[0].Id, bones[0].BoneName, bones[0].ParentBone));
            Assert.Equal((1, "Chest", "Hips"), (bones[1].Id, bones[1].BoneName, bones[1].ParentBoneName));
            Assert.Same(bones[0], bones[1].ParentBone);
            Assert.Equal(10f, bones[1].Offset.y);
            // Index 5 is the sixth channel name, so channel order is kept as written.
            Assert.Equal("Yrotation", bones[1].Channels[5]);
        }

        [Fact]
        public void LoadBVH_FrameHoldsRawAndConvertedTransforms_RotationsComposedInListedOrder()
        {
            var hips = Load().BVHManager.GetFrameDataByTime(0.5f).FrameBoneTransformDataDict[0];

            Assert.True(hips.IsValidPositionData && hips.IsValidRotationData);
            Assert.Equal((1f, 2f, 3f), (hips.LocalPositionRaw.x, hips.LocalPositionRaw.y, hips.LocalPositionRaw.z));
            Assert.Equal((-1f, 2f, 3f), (hips.LocalPosition.x, hips.LocalPosition.y, hips.LocalPosition.z));
            // Z 90 then X 90: Z * X = (0.5, 0.5, 0.5, 0.5); X * Z would give (0.5, -0.5, 0.5, 0.5).
            AssertQuaternion(0.5f, 0.5f, 0.5f, 0.5f, hips.LocalRotationRaw);
            // The converted rotation is the raw one with x and w negated.
            AssertQuaternion(-0.5f, 0.5f, 0.5f, -0.5f, hips.LocalRotation);
        }

        [Fact]
        public void GetFrameDataByTime_FindsFrameAtBoundary_NullOutsideTheFile()
        {
            var manager = Load().BVHManager;

            // At 0.5 the division is exactly 1, which gives frame 1; at 1.0 it gives frame 2,
            // whose Time is 2 × 0.5.
            Assert.Equal(1, manager.GetFrameDataByTime(0.5f).Frame);
            Assert.Equal(1f, manager.GetFrameDataByTime(1.0f).Time);
            Assert.Equal(2, manager.GetFrameDataByTime(1.49f).Frame);
            // At 1.5 the index is 3, equal to the frame count, so the end of the last frame
            // already lies outside the file.
            Assert.Null(manager.GetFrameDataByTime(1.5f));
            Assert.Null(manager.GetFrameDataByTime(-0.1f));
        }

        /// <summary>
        /// The edits remove a section marker, put a non-number into OFFSET or into a frame's
        /// values, leave a frame line one value short (11 for 12 channels), or state more frames
        /// than the file holds.
        /// </summary>
        [Theory]
        [InlineData("HIERARCHY", "")]
        [InlineData("MOTION", "")]
        [InlineData("OFFSET 0 10 0", "OFFSET 0 ten 0")]
        [InlineData("4 5 6 0 0 0 0 10 0 0 0 0", "4 5 x 0 0 0 0 10 0 0 0 0")]
        [InlineData("4 5 6 0 0 0 0 10 0 0 0 0", "4 5 6 0 0 0 0 10 0 0 0")]
        [InlineData("Frames: 3", "Frames: 4")]
        public void LoadBVH_MalformedFile_ThrowsArgumentException(string part, string replacement)
        {
            Assert.Throws<ArgumentException>(() => Load(TestFiles.BVH.Replace(part, replacement)));
        }

        [Fact]
        public void Update_WhilePlaying_LoopsBackToTheStartPastTheLastFrame()
        {
            var player = Load();
            player.IsPlay = true;
            // Time.deltaTime is static, so this setting is shared across the process.
            Time.deltaTime = 0.4f;

            // The times run 0.4, 0.8, 1.2 and 1.6. At 1.6 the index is floor(3.2) = 3, which is
            // past the last frame, so the player wraps to (1.6 - 1.5) % 1.5 = 0.1, inside frame 0.
            for (int frame = 0; frame < 4; frame++)
            {
                SenderScene.Call(player, "Update");
            }

            // Four decimal places allow for float error in the 0.4f sums.
            Assert.Equal(0.1f, player.CurrentTime, 4);
            Assert.Equal(0, player.BVHManager.GetFrameDataByTime(player.CurrentTime).Frame);
        }

        static void AssertQuaternion(float x, float y, float z, float w, Quaternion actual)
        {
            Assert.Equal(x, actual.x, 5);
            Assert.Equal(y, actual.y, 5);
            Assert.Equal(z, actual.z, 5);
            Assert.Equal(w, actual.w, 5);
        }
    }
}
