/*
 * Parses BVH text in two passes that must run in order. The text between the HIERARCHY and MOTION
 * markers is split into whitespace tokens and walked with a stack of open blocks, building
 * BVHBones in file order with parents, offsets and channel names. Then the MOTION lines give the
 * frame count, the frame time and one line of values per frame. Those values are dealt to the
 * bones' channels in the same bone order, so ParseMotion depends on the channels that
 * ParseHierarchy read. Each frame keeps, per bone Id, the raw transform and a copy with X
 * mirrored, and GetFrameDataByTime maps a time to one frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Mocopi.BVH
{
    /// <summary>
    /// Parses BVH text: the bones of HIERARCHY and the frames of MOTION. A malformed text throws
    /// ArgumentException.
    /// </summary>
    public class BVHManager
    {
        const string HIERARCHY = "HIERARCHY";
        const string MOTION = "MOTION";

        /// <summary>
        /// One per ROOT or JOINT in file order; Id is the index, so the root is 0.
        /// </summary>
        public List<BVHBone> BVHBones = new List<BVHBone>();
        public List<BVHFrameData> Frames = new List<BVHFrameData>();
        public float FrameTime;

        public BVHManager(string text)
        {
            // Only the first occurrence of each marker counts.
            int hierarchyStart = text.IndexOf(HIERARCHY, StringComparison.Ordinal);
            int motionStart = text.IndexOf(MOTION, StringComparison.Ordinal);
            // The comparison also covers a missing MOTION, since -1 is below any found HIERARCHY,
            // and a MOTION that comes before HIERARCHY.
            if (hierarchyStart < 0 || motionStart < hierarchyStart)
            {
                throw new ArgumentException("A BVH file needs a HIERARCHY and then a MOTION section.");
            }
            // The slice runs from just after the word HIERARCHY up to MOTION. With HIERARCHY at 0
            // and MOTION at 100, it starts at 9 and is 91 characters long.
            ParseHierarchy(Split(text.Substring(hierarchyStart + HIERARCHY.Length, motionStart - hierarchyStart - HIERARCHY.Length)));
            // Splitting on '\n' only leaves a '\r' on CRLF lines; ParseMotion trims it off.
            ParseMotion(text.Substring(motionStart + MOTION.Length).Split('\n'));
        }

        /// <summary>
        /// The frame whose index is floor(time / frame time); null before 0 and past the last frame.
        /// </summary>
        public BVHFrameData GetFrameDataByTime(float time)
        {
            // With FrameTime 0.5, time 1.49 gives floor(2.98) = 2, and 1.5 gives 3. The time < 0
            // check is needed because floor(-0.2) = -1 would otherwise index before the list.
            int index = (int)Math.Floor(time / FrameTime);
            if (time < 0 || index >= Frames.Count)
            {
                return null;
            }
            return Frames[index];
        }

        static string[] Split(string text)
        {
            // A null separator splits on any whitespace, including tabs and newlines, and drops
            // empty entries, so indentation and line layout do not matter.
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        static float ParseNumber(string value)
        {
            // Parsing is culture-independent, so "0.5" reads the same in a comma-decimal locale.
            // NumberStyles.Float takes a sign, a decimal point and an exponent but no thousands
            // separators.
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) == false)
            {
                throw new ArgumentException($"\"{value}\" is not a number.");
            }
            return number;
        }

        void ParseHierarchy(string[] tokens)
        {
            // Open blocks, innermost last; an End Site block is null.
            var openBones = new Stack<BVHBone>();
            // The bone named by the latest ROOT or JOINT, or null after End. It is pushed when the
            // next "{" arrives, so each brace opens the block of the most recently named bone.
            BVHBone nextBone = null;
            for (int i = 0; i < tokens.Length; i++)
            {
                // The innermost open bone is the parent of a new bone and the owner of OFFSET and
                // CHANNELS. It is null at top level and inside an End Site block.
                BVHBone current = openBones.Count > 0 ? openBones.Peek() : null;
                switch (tokens[i])
                {
                    case "ROOT":
                    case "JOINT":
                        nextBone = new BVHBone
                        {
                            Id = BVHBones.Count,
                            BoneName = tokens[++i],
                            ParentBone = current,
                            ParentBoneName = current?.BoneName,
                            Channels = new string[0]
                        };
                        BVHBones.Add(nextBone);
                        break;
                    case "End":
                        nextBone = null;
                        // Skips the token after End, which is "Site" in a BVH file.
                        i++;
                        break;
                    case "{":
                        openBones.Push(nextBone);
                        break;
                    case "}":
                        openBones.Pop();
                        break;
                    case "OFFSET":
                        var offset = new Vector3(ParseNumber(tokens[i + 1]), ParseNumber(tokens[i + 2]), ParseNumber(tokens[i + 3]));
                        i += 3;
                        // An End Site OFFSET is still parsed, so a non-number there still throws,
                        // but it is then dropped because the block's bone is null.
                        if (current != null)
                        {
                            current.Offset = offset;
                        }
                        break;
                    case "CHANNELS":
                        // The count is read as a number and truncated, so "6" gives 6. The loop
                        // index moves onto the count token, and the names follow it.
                        int count = (int)ParseNumber(tokens[++i]);
                        // If the count runs past the last token, the ArraySegment constructor
                        // throws ArgumentException.
                        current.Channels = new ArraySegment<string>(tokens, i + 1, count).ToArray();
                        i += count;
                        break;
                    default:
                        // Any token outside the cases above is rejected, including text between
                        // HIERARCHY and the first ROOT.
                        throw new ArgumentException($"Unexpected \"{tokens[i]}\" in HIERARCHY.");
                }
            }
        }

        void ParseMotion(string[] lines)
        {
            var motionLines = new List<string>();
            foreach (var line in lines)
            {
                // Blank lines are dropped and the rest are trimmed, so indentation and CRLF
                // endings do not matter.
                if (line.Trim().Length > 0)
                {
                    motionLines.Add(line.Trim());
                }
            }
            if (motionLines.Count < 2 || motionLines[0].StartsWith("Frames:") == false || motionLines[1].StartsWith("Frame Time:") == false)
            {
                throw new ArgumentException("MOTION needs \"Frames:\" and \"Frame Time:\".");
            }
            int frameCount = (int)ParseNumber(motionLines[0].Substring("Frames:".Length).Trim());
            FrameTime = ParseNumber(motionLines[1].Substring("Frame Time:".Length).Trim());
            // Lines beyond the stated frame count are ignored, while fewer lines throw. "Frames:
            // 4" over three value lines fails here.
            if (motionLines.Count - 2 < frameCount)
            {
                throw new ArgumentException($"MOTION says {frameCount} frames but holds {motionLines.Count - 2}.");
            }

            // Values per line equal the sum of all bones' channels; two bones with six channels
            // each need 12.
            int channelCount = 0;
            foreach (var bone in BVHBones)
            {
                channelCount += bone.Channels.Length;
            }
            for (int frame = 0; frame < frameCount; frame++)
            {
                // The offset of 2 skips the "Frames:" and "Frame Time:" lines.
                string[] values = Split(motionLines[frame + 2]);
                if (values.Length != channelCount)
                {
                    throw new ArgumentException($"Frame {frame} holds {values.Length} values for {channelCount} channels.");
                }
                Frames.Add(ParseFrame(frame, values));
            }
        }

        BVHFrameData ParseFrame(int frame, string[] values)
        {
            // Time is frame × FrameTime, so frame 2 at 0.5 s per frame is at 1.0.
            var frameData = new BVHFrameData { Frame = frame, Time = frame * FrameTime };
            // One running index over the whole line follows BVHBones and each bone's channels in
            // file order, matching the order the values were written.
            int valueIndex = 0;
            foreach (var bone in BVHBones)
            {
                var data = new BVHFrameData.FrameBoneTransformData();
                // Position axes that have no channel stay 0.
                var position = new float[3];
                Quaternion rotation = Quaternion.identity;
                foreach (var channel in bone.Channels)
                {
                    float value = ParseNumber(values[valueIndex++]);
                    // The channel's first letter, in either case, picks the axis: X gives 0, Y
                    // gives 1 and Z gives 2.
                    int axis = char.ToUpperInvariant(channel[0]) - 'X';
                    if (channel.EndsWith("position", StringComparison.OrdinalIgnoreCase))
                    {
                        data.IsValidPositionData = true;
                        position[axis] = value;
                    }
                    else if (channel.EndsWith("rotation", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first rotation listed is the leftmost factor.
                        data.IsValidRotationData = true;
                        // The axis is the unit vector of that letter. For Z 90 then X 90, identity
                        // × (0, 0, 0.7071, 0.7071) × (0.7071, 0, 0, 0.7071) gives (0.5, 0.5, 0.5,
                        // 0.5).
                        rotation = rotation * Quaternion.AngleAxis(value, new Vector3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0));
                    }
                }
                if (data.IsValidPositionData)
                {
                    data.LocalPositionRaw = new Vector3(position[0], position[1], position[2]);
                    // Negates X to switch handedness, as BVHBone.GetSkeletonBoneTransform does.
                    data.LocalPosition = new Vector3(-position[0], position[1], position[2]);
                }
                if (data.IsValidRotationData)
                {
                    data.LocalRotationRaw = rotation;
                    // (-x, y, z, -w) is the same rotation as (x, -y, -z, w), because q and -q
                    // rotate alike. That is the rotation mirrored across X, matching the negated
                    // position X. For example, (0.5, 0.5, 0.5, 0.5) becomes (-0.5, 0.5, 0.5,
                    // -0.5).
                    data.LocalRotation = new Quaternion(-rotation.x, rotation.y, rotation.z, -rotation.w);
                }
                // The key is the bone's Id, which is also its index in BVHBones, so keys never
                // repeat.
                frameData.FrameBoneTransformDataDict.Add(bone.Id, data);
            }
            return frameData;
        }
    }
}
