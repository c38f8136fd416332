/*
 * Converts Sony Motion Format data between its forms: mocopi skeleton text messages become a tree
 * of Box objects, boxes serialize to and parse from a flat byte layout, and a whole
 * SonyMotionFormat renders as JSON or XML. Each box is laid out as a size field, a 4-character
 * ASCII type code and a payload whose encoding depends on the payload's runtime type. BoxToBytes
 * and ConvertDataToBytes recurse through nested boxes when writing; BytesToBoxes and
 * GetDataFromBytes recurse the same way when reading, with GetDataTypeFromBoxType choosing how
 * each type's payload is decoded. The class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
using Formatting = Newtonsoft.Json.Formatting;

namespace Sony.SMF.DotNet
{
    public static class SonyMotionFormatUtility
    {
        /// <summary>
        /// Passed to Regex.Split; it holds no regex metacharacters, so it matches literally.
        /// </summary>
        private const string MOCOPI_MESSAGE_BLOCK_SPLITTER = "<p>";
        private const char MOCOPI_MESSAGE_DATA_SPLITTER = '|';
        /// <summary>
        /// A usable message needs more '|' fields than this in its second block, at least 232, so
        /// the bone fields 37 to 225 and the six fields skipped after them all exist.
        /// </summary>
        private const int MOCOPI_FRAME_DATA_MIN_SIZE = 231;
        /// <summary>
        /// Each of the 27 bones is sent as 7 consecutive fields: position x, y, z, then rotation x,
        /// y, z, w.
        /// </summary>
        private const int MOCOPI_SKELETON_BONE_NUM = 27;
        private const int MOCOPI_PACKET_BONE_DATA_SIZE = 7;

        /// <summary>
        /// Linear search of BoxTypeDict by enum value; an unmapped value yields null, because
        /// FirstOrDefault returns a default pair.
        /// </summary>
        public static string BoxTypeToString(BoxType boxType)
        {
            return SonyMotionFormatConst.BoxTypeDict
                .FirstOrDefault(x => x.Key == boxType)
                .Value;
        }

        /// <summary>
        /// Reverse lookup by 4CC string; an unknown code yields default(BoxType).
        /// </summary>
        public static BoxType StringToBoxType(string boxType)
        {
            return SonyMotionFormatConst.BoxTypeDict
                .FirstOrDefault(x => x.Value == boxType)
                .Key;
        }

        /// <summary>
        /// The string overload checks the 4CC list and the enum overload checks the enum list;
        /// BytesToSMF uses the string form to pick the data box out of the top-level boxes.
        /// </summary>
        public static bool IsBoxDataType(string boxType)
        {
            return SonyMotionFormatConst.BoxDataType4CCs.Contains(boxType);
        }

        public static bool IsBoxDataType(BoxType boxType)
        {
            return SonyMotionFormatConst.BoxDataTypes.Contains(boxType);
        }

        /// <summary>
        /// Tells BytesToBoxes how to decode a payload: Box[] types are containers whose payload is
        /// parsed as child boxes, the rest are scalars, strings or float arrays. Unlisted types
        /// return false with type left as byte[], and BytesToBoxes then stores no data for them.
        /// </summary>
        public static bool GetDataTypeFromBoxType(BoxType boxType, out Type type)
        {
            type = typeof(byte[]);
            switch (boxType)
            {
                case BoxType.Head: type = typeof(Box[]); return true;
                case BoxType.FormatType: type = typeof(string); return true;
                case BoxType.Version: type = typeof(byte); return true;
                case BoxType.SenderDefinition: type = typeof(Box[]); return true;
                case BoxType.IpAddress: type = typeof(ulong); return true;
                case BoxType.RecievingPort: type = typeof(ushort); return true;
                case BoxType.SkeletonDefinition: type = typeof(Box[]); return true;
                case BoxType.BoneDataArray: type = typeof(Box[]); return true;
                case BoxType.BoneData: type = typeof(Box[]); return true;
                case BoxType.BoneId: type = typeof(short); return true;
                case BoxType.ParentBoneId: type = typeof(short); return true;
                case BoxType.TransformData: type = typeof(float[]); return true;
                case BoxType.FrameData: type = typeof(Box[]); return true;
                case BoxType.FrameNumber: type = typeof(int); return true;
                case BoxType.Timestamp: type = typeof(float); return true;
                case BoxType.BoneTransformDataArray: type = typeof(Box[]); return true;
                case BoxType.BoneTransformData: type = typeof(Box[]); return true;
            }
            return false;
        }

        /// <summary>
        /// mocopi骨格情報のメッセージをSMFに変換して返します。<br/>
        /// 有効なメッセージではない場合はnullを返します。
        /// </summary>
        public static SonyMotionFormat ConvertMocopiSkeletonToSMF(string message)
        {
            // Example: "x<p>a|b|c" splits into "x" and "a|b|c", and only the second block is used;
            // a message without "<p>" yields one block and is rejected.
            var splitMessage = Regex.Split(message, MOCOPI_MESSAGE_BLOCK_SPLITTER);
            if (splitMessage.Length < 2) return null;
            var splitMessageData = splitMessage[1].Split(MOCOPI_MESSAGE_DATA_SPLITTER);
            if (splitMessageData.Length < MOCOPI_FRAME_DATA_MIN_SIZE + 1) return null; //invalid or stop data

            //骨格情報
            var pos = 37;
            // Bone fields are dot-decimal whatever the locale; one that does not parse makes the message invalid.
            if (splitMessageData.Skip(pos).Take(MOCOPI_SKELETON_BONE_NUM * MOCOPI_PACKET_BONE_DATA_SIZE)
                .Any(field => !double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) return null;
            var bonePositions = new Vector3[MOCOPI_SKELETON_BONE_NUM];
            var boneRotations = new Quaternion[MOCOPI_SKELETON_BONE_NUM];

            for (var i = 0; i < MOCOPI_SKELETON_BONE_NUM; i++)
            {
                bonePositions[i] = new Vector3(
                    (float)Convert.ToDouble(splitMessageData[pos], CultureInfo.InvariantCulture),
                    (float)Convert.ToDouble(splitMessageData[pos + 1], CultureInfo.InvariantCulture),
                    (float)Convert.ToDouble(splitMessageData[pos + 2], CultureInfo.InvariantCulture));
                boneRotations[i] = new Quaternion(
                    (float)Convert.ToDouble(splitMessageData[pos + 3], CultureInfo.InvariantCulture),
                    (float)Convert.ToDouble(splitMessageData[pos + 4], CultureInfo.InvariantCulture),
                    (float)Convert.ToDouble(splitMessageData[pos + 5], CultureInfo.InvariantCulture),
                    (float)Convert.ToDouble(splitMessageData[pos + 6], CultureInfo.InvariantCulture));
                // Bone i starts at field 37 + 7*i, so bone 26 ends at field 225 and pos leaves the
                // loop at 226.
                pos += MOCOPI_PACKET_BONE_DATA_SIZE;
            }

            //リセットを挟んだりすると次のメッセージが入ってくることがあるので長さの余裕がある場合
            pos += 6;
            // After the six skipped fields pos is 232; the frame number there is read only when a
            // 233rd field exists, and stays 0 when it is missing or not an integer.
            var frameNo = 0;
            if (splitMessageData.Length > MOCOPI_FRAME_DATA_MIN_SIZE + 1)
            {
                int.TryParse(splitMessageData[pos], out frameNo);
            }

            // The frame box holds frame number, timestamp and the bone array in that order.
            var frameData = new List<Box>()
            {
                new Box(BoxType.FrameNumber, frameNo),
                new Box(BoxType.Timestamp, 0), //相対のタイムスタンプは現状取れないので0でいれとく
            };

            var boneTransformDataArray = new List<Box>();
            for (var i = 0; i < bonePositions.Length; i++)
            {
                // Each bone becomes a container of two children, its id as a short and a box built
                // from its position and rotation; ids are the loop index 0 to 26, in message
                // order.
                var boneTransformData = new Box(BoxType.BoneTransformData, new Box[]
                {
                    new Box(BoxType.BoneId, (short)i),
                    new Box(bonePositions[i], boneRotations[i])
                });
                boneTransformDataArray.Add(boneTransformData);
            }
            frameData.Add(new Box(BoxType.BoneTransformDataArray, boneTransformDataArray.ToArray()));

            var boxData = new Box(BoxType.FrameData, frameData.ToArray());
            // Only BoxData is set; header and sender definition are left as SonyMotionFormat's
            // constructor and initializers give them.
            var motionFormat = new SonyMotionFormat() { BoxData = boxData };
            return motionFormat;
        }

        public static byte[] SMFToBytes(SonyMotionFormat motionFormat)
        {
            // Writes the three top-level boxes back to back as header, sender definition, data;
            // BytesToSMF finds them by type code, so reading back does not rely on this order.
            return BoxesToBytes(new Box[] { motionFormat.BoxHeader, motionFormat.BoxSenderDefinition, motionFormat.BoxData });
        }

        public static SonyMotionFormat BytesToSMF(byte[] bytes)
        {
            // Parses the whole array as a flat run of top-level boxes; null means the bytes are
            // malformed.
            var boxes = BytesToBoxes(bytes);
            if (boxes == null) return null;

            Box boxHeader = null;
            Box boxSenderDefinition = null;
            Box boxData = null;

            // When a type occurs more than once the last such box wins; boxes of other types are
            // ignored.
            foreach (var box in boxes)
            {
                if (box.Type == SonyMotionFormatConst.BoxType4CC.HEAD_BOX)
                {
                    boxHeader = box;
                }
                else if (box.Type == SonyMotionFormatConst.BoxType4CC.SENDER_DEFINITION_BOX)
                {
                    boxSenderDefinition = box;
                }
                else if (IsBoxDataType(box.Type))
                {
                    boxData = box;
                }
            }

            // Head and data boxes are required; a missing sender definition is passed on as null.
            if (boxHeader == null || boxData == null) return null;
            return new SonyMotionFormat(boxHeader, boxSenderDefinition, boxData);
        }

        public static string SMFToJson(SonyMotionFormat motionFormat)
        {
            // The motion format is nested under one key because DeserializeXNode in SMFToXml needs
            // JSON with a single root property to name the XML root element.
            var dict = new Dictionary<string, object>();
            dict.Add(SonyMotionFormatConst.FORMAT_TYPE_NAME_4CC, motionFormat);
            return LitJson.JsonMapper.ToJson(dict);
        }

        public static string SMFToXml(SonyMotionFormat motionFormat)
        {
            var json = SMFToJson(motionFormat);
            return JsonConvert.DeserializeXNode(json).ToString();
        }

        /// <summary>
        /// Boxのサイズを取得
        /// </summary>
        public static int GetBoxDataSize(Box box)
        {
            // Counts payload bytes the way ConvertDataToBytes writes them for non-box types; for
            // example a float[] of 7 values gives 28 and the string "abc" gives 3.
            if (box.Data == null) return 0;
            if (box.Data.GetType() == typeof(Box)) return (box.Data as Box).GetBoxSize();

            if (box.Data.GetType() == typeof(Box[]))
            {
                var size = 0;
                var boxArray = box.Data as Box[];
                foreach (var data in boxArray)
                {
                    size += data.GetBoxSize();
                }
                return size;
            }

            if (box.Data.GetType() == typeof(byte[])) return (box.Data as byte[]).Length;
            if (box.Data.GetType() == typeof(float[]))
            {
                var size = 0;
                var floatArray = box.Data as float[];
                foreach (var val in floatArray)
                {
                    size += Marshal.SizeOf(val);
                }
                return size;
            }

            if (box.Data.GetType() == typeof(string))
            {
                var stringData = box.Data as string;
                return Encoding.ASCII.GetBytes(stringData).Length;
            }

            // Remaining scalars use their marshaled size: 1 for byte, 2 for short or ushort, 4 for
            // int or float, 8 for ulong.
            return Marshal.SizeOf(box.Data);
        }

        public static byte[] BoxesToBytes(Box[] boxes)
        {
            var bytesList = new List<byte>();
            foreach (var box in boxes)
            {
                bytesList.AddRange(BoxToBytes(box));
            }
            return bytesList.ToArray();
        }

        public static byte[] BoxToBytes(Box box)
        {
            var bytesList = new List<byte>();
            // The header is the size field followed by the ASCII type code; BytesToBoxes reads
            // each back as 4 bytes, and both sides use BitConverter's machine byte order.
            bytesList.AddRange(BitConverter.GetBytes(box.DataSize));
            bytesList.AddRange(Encoding.ASCII.GetBytes(box.Type));
            bytesList.AddRange(ConvertDataToBytes(box.Data));
            return bytesList.ToArray();
        }

        /// <summary>
        /// byteからBoxへ変換
        /// </summary>
        public static Box[] BytesToBoxes(byte[] bytes, int offset = 0, int readCount = -1)
        {
            // offset is where parsing starts and readCount limits it to that many bytes; a
            // negative readCount means up to the end of the array, and 0 gives an empty array.
            var boxes = new List<Box>();
            // A bounded range must lie inside the array; comparing against bytes.Length - offset
            // keeps offset + readCount from overflowing.
            if (readCount > 0 && (offset < 0 || readCount > bytes.Length - offset)) return null;
            var end = readCount < 0 ? bytes.Length : offset + readCount;
            while (offset < end)
            {
                // Each box needs its full 8-byte header (4 for size, 4 for type) inside both the
                // array and the range; anything shorter fails the whole parse with null.
                if (offset < 0 || bytes.Length < offset + 8 || end - offset < 8) return null;

                var dataSize = 0;
                if (GetDataFromBytes(bytes, offset, typeof(int), out object dst, out int size, 4))
                {
                    dataSize = (int)dst;
                    offset += size;
                }
                else return null;

                var type = BoxType.Null;
                if (GetDataFromBytes(bytes, offset, typeof(string), out dst, out size, 4))
                {
                    var typeFCC = dst as string;
                    offset += size;
                    type = StringToBoxType(typeFCC);
                }
                else return null;

                // The declared payload must fit in what is left of the range; in a 20-byte range,
                // a header declaring 16 leaves only 12 bytes after it and is rejected.
                if (dataSize < 0 || dataSize > end - offset) return null;

                object data;
                // The payload is decoded only for a known, non-null type with a non-empty payload;
                // otherwise data stays null.
                if (dataSize > 0 && type != BoxType.Null
                    && GetDataTypeFromBoxType(type, out Type dataType)
                    && GetDataFromBytes(bytes, offset, dataType, out data, out size, dataSize))
                {
                    offset += dataSize;
                }
                else
                {
                    data = null;
                    // Both branches advance by the declared size, not the size GetDataFromBytes
                    // reports, so an undecoded payload is skipped and the next box is still found;
                    // a box declaring 4 at offset 0 puts the next box at 12.
                    offset += dataSize;
                }

                boxes.Add(new Box(type, data));
            }
            return boxes.ToArray();
        }

        /// <summary>
        /// BoxのdataをbyteからTypeに変換して返す。
        /// </summary>
        private static bool GetDataFromBytes(byte[] bytes, int offset, Type type, out object dst, out int size, int readCount)
        {
            // Reads one value of the given type at offset inside a readCount-byte window and
            // reports the bytes consumed in size; false means nothing could be read.
            dst = null;
            size = 0;
            // With size still 0 this just requires offset to point inside the array.
            if (bytes.Length <= offset + size) return false;
            if (!HasBytes(bytes, offset, readCount)) return false;

            //Boxは再起代入でsizeを加算しないと戻り値のサイズが間違う
            if (type == typeof(Box))
            {
                // Only the first box in the window is kept; any further boxes there are parsed and
                // dropped, and an empty window gives dst null with success.
                var boxes = BytesToBoxes(bytes, offset, readCount);
                if (boxes != null)
                {
                    if (boxes.Length > 0)
                    {
                        dst = boxes[0];
                        size = size + boxes[0].GetBoxSize();
                    }
                    else
                    {
                        dst = null;
                        size = 0;
                    }
                    return true;
                }
            }
            else if (type == typeof(Box[]))
            {
                // The window must split into whole child boxes; a trailing fragment shorter than a
                // header or any bad child makes BytesToBoxes return null, and this falls through
                // to false.
                var boxes = BytesToBoxes(bytes, offset, readCount);
                if (boxes != null)
                {
                    dst = boxes;
                    foreach (var box in boxes)
                    {
                        size = size + box.GetBoxSize();
                    }
                    return true;
                }
            }
            else if (type == typeof(byte[]))
            {
                var array = new ArraySegment<byte>(bytes, offset, readCount);
                var val = array.ToArray();
                dst = val;
                size = val.Length;
                return true;
            }
            else if (type == typeof(byte))
            {
                dst = bytes[offset];
                size = 1;
                return true;
            }
            else if (type == typeof(float[]))
            {
                var floatArray = new List<float>();
                // Reads as many whole 4-byte floats as fit and ignores trailing bytes, so a
                // 30-byte window gives 7 floats and size 28.
                for (var i = offset; i <= offset + readCount - 4; i += 4)
                {
                    if (GetDataFromBytes(bytes, i, typeof(float), out object floatVal, out int floatSize, 4))
                    {
                        floatArray.Add((float)floatVal);
                        size = size + floatSize;
                    }
                }
                dst = floatArray.ToArray();
                return true;
            }
            else if (type == typeof(float))
            {
                if (!HasBytes(bytes, offset, sizeof(float))) return false;
                dst = BitConverter.ToSingle(bytes, offset);
                size = Marshal.SizeOf(dst);
                return true;
            }
            else if (type == typeof(ushort))
            {
                if (!HasBytes(bytes, offset, sizeof(ushort))) return false;
                dst = BitConverter.ToUInt16(bytes, offset);
                size = Marshal.SizeOf(dst);
                return true;
            }
            else if (type == typeof(short))
            {
                if (!HasBytes(bytes, offset, sizeof(short))) return false;
                dst = BitConverter.ToInt16(bytes, offset);
                size = Marshal.SizeOf(dst);
                return true;
            }
            else if (type == typeof(int))
            {
                if (!HasBytes(bytes, offset, sizeof(int))) return false;
                dst = BitConverter.ToInt32(bytes, offset);
                size = Marshal.SizeOf(dst);
                return true;
            }
            else if (type == typeof(ulong))
            {
                if (!HasBytes(bytes, offset, sizeof(ulong))) return false;
                dst = BitConverter.ToUInt64(bytes, offset);
                size = Marshal.SizeOf(dst);
                return true;
            }
            else if (type == typeof(string))
            {
                // The string takes the whole window; bytes above 127 decode as '?' under ASCII,
                // and size equals the window length.
                var array = new ArraySegment<byte>(bytes, offset, readCount);
                var val = Encoding.ASCII.GetString(array.ToArray());
                dst = val;
                size = Encoding.ASCII.GetByteCount(val);
                return true;
            }

            // Any other type is unsupported and reported as failure.
            return false;
        }

        private static bool HasBytes(byte[] bytes, int offset, int count)
        {
            // Written as count <= length - offset so large values cannot overflow; a zero count at
            // offset equal to the length passes.
            return offset >= 0 && count >= 0 && count <= bytes.Length - offset;
        }

        internal static byte[] ConvertDataToBytes(object o)
        {
            // A null payload writes nothing, so a box without data is only its header.
            if (o == null) return Array.Empty<byte>();

            var bytesList = new List<byte>();

            // Dispatch compares exact runtime types, so a Box subclass or any type not listed here
            // writes no bytes.
            if (o.GetType() == typeof(Box)) bytesList.AddRange(BoxToBytes(o as Box));
            else if (o.GetType() == typeof(Box[]))
            {
                var boxes = o as Box[];
                foreach (var box in boxes)
                {
                    // Children are written back to back with no count; the parent's size field
                    // tells the reader where they end.
                    bytesList.AddRange(BoxToBytes(box));
                }
            }
            else if (o.GetType() == typeof(byte[])) bytesList.AddRange(o as byte[]);
            else if (o.GetType() == typeof(byte)) bytesList.Add((byte)o);
            else if (o.GetType() == typeof(float[]))
            {
                var floats = o as float[];
                foreach (var val in floats)
                {
                    // Each float takes 4 bytes in machine order, matching the float[] branch of
                    // GetDataFromBytes.
                    bytesList.AddRange(BitConverter.GetBytes(val));
                }
            }
            else if (o.GetType() == typeof(float)) bytesList.AddRange(BitConverter.GetBytes((float)o));
            else if (o.GetType() == typeof(ushort)) bytesList.AddRange(BitConverter.GetBytes((ushort)o));
            else if (o.GetType() == typeof(short)) bytesList.AddRange(BitConverter.GetBytes((short)o));
            else if (o.GetType() == typeof(int)) bytesList.AddRange(BitConverter.GetBytes((int)o));
            else if (o.GetType() == typeof(ulong)) bytesList.AddRange(BitConverter.GetBytes((ulong)o));
            else if (o.GetType() == typeof(string)) bytesList.AddRange(Encoding.ASCII.GetBytes(o as string));

            return bytesList.ToArray();
        }
    }
}
