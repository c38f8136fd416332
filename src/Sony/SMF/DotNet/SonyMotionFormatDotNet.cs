/*
 * Builds an in-memory tree of typed boxes that describes a motion message. Each Box pairs a
 * four-character type code with a payload and the payload's byte size, and container boxes carry
 * their children as a Box array in Data. SonyMotionFormat assembles the fixed front of a message:
 * a head box with the format name and version, and a sender-definition box with the sender's IP
 * and port. BoxData is left for the caller to fill. SonyMotionFormatConst supplies the
 * four-character codes and the table mapping each BoxType to its code.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Sony.SMF.DotNet
{
    #region Box

    [Serializable]
    public class Box
    {
        /// <summary>
        /// Holds a four-character code from BoxType4CC. Every constructor overwrites this
        /// initializer, so it only matters for instances made another way, such as by a
        /// deserializer.
        /// </summary>
        public string Type = "";

        /// <summary>
        /// Payload length in bytes. The typed constructors compute it from Data, and GetBoxSize
        /// depends on it being current, so assigning Data later without recomputing it leaves the
        /// sizes stale.
        /// </summary>
        [JsonProperty]
        public int DataSize;

        /// <summary>
        /// Either a single value (a string, byte, ulong, ushort or float array in the constructors
        /// below) or a Box array for container boxes such as head and sndf.
        /// </summary>
        public object Data;

        /// <summary>
        /// タイプを"null"として、Boxを初期化する
        /// </summary>
        public Box()
        {
            Type = SonyMotionFormatConst.BoxType4CC.NULL;
            DataSize = 0;
        }

        /// <summary>
        /// タイプを指定して、Boxを初期化する
        /// </summary>
        /// <param name="boxType">Boxのタイプを指定して下さい</param>
        public Box(BoxType boxType, object data)
        {
            // A Null box ignores the data passed in, so Data stays null and the size stays zero.
            if (boxType == BoxType.Null)
            {
                Type = SonyMotionFormatConst.BoxType4CC.NULL;
                DataSize = 0;
                return;
            }
            Type = SonyMotionFormatUtility.BoxTypeToString(boxType);
            Data = data;
            // Data must be assigned before this call, because the size is derived from the box
            // itself.
            DataSize = SonyMotionFormatUtility.GetBoxDataSize(this);
        }

        /// <summary>
        /// Type = "tran"となるBoxを生成する
        ///   クオータニオンの順は(x,y,z,w)である
        /// </summary>
        /// <param name="position"></param>
        public Box(Vector3 position, Quaternion rotation)
        {
            Type = SonyMotionFormatConst.BoxType4CC.TRANSFORM_DATA_BOX;
            // Rotation comes first, then position, giving seven floats in the order x, y, z, w, x,
            // y, z.
            Data = new float[] { rotation.x, rotation.y, rotation.z, rotation.w, position.x, position.y, position.z };
            DataSize = SonyMotionFormatUtility.GetBoxDataSize(this);
        }

        /// <summary>
        /// Boxのバイトサイズを取得する
        /// </summary>
        /// <returns></returns>
        public int GetBoxSize()
        {
            // Adds the int length field (Marshal.SizeOf of an int is 4), the ASCII type code and
            // the payload. For a four-character code and a DataSize of 28 this gives 4 + 4 + 28 =
            // 36.
            return Marshal.SizeOf(DataSize) + Encoding.ASCII.GetBytes(Type).Length + DataSize;
        }
    }

    #endregion

    #region SonyMotionFormat

    /// <summary>
    /// Groups the three top-level boxes of one message. The first constructor takes ready-made
    /// boxes; the other two build the header and sender boxes through SetUp.
    /// </summary>
    public class SonyMotionFormat
    {
        public Box BoxHeader;
        public Box BoxSenderDefinition;
        public Box BoxData;

        /// <summary>
        /// Boxを代入する
        /// </summary>
        /// <param name="boxHeader"></param>
        /// <param name="boxSenderDefinition"></param>
        /// <param name="boxData"></param>
        public SonyMotionFormat(Box boxHeader, Box boxSenderDefinition, Box boxData)
        {
            this.BoxHeader = boxHeader;
            this.BoxSenderDefinition = boxSenderDefinition;
            this.BoxData = boxData;
        }

        /// <summary>
        /// Equivalent to calling SetUp with an empty IP and port 0, so BoxData stays null.
        /// </summary>
        public SonyMotionFormat()
        {
            SetUp();
        }

        /// <summary>
        /// 送信情報とヘッドを設定する
        /// </summary>
        /// <param name="senderIp"></param>
        /// <param name="senderRecievingPort"></param>
        public SonyMotionFormat(string senderIp = "", ushort senderRecievingPort = 0)
        {
            SetUp(senderIp, senderRecievingPort);
        }

        /// <summary>
        /// Child boxes are built inside the parent's argument list, so they already exist when the
        /// parent's size is computed.
        /// </summary>
        private void SetUp(string senderIp = "", ushort senderRecievingPort = 0)
        {
            this.BoxHeader = new Box(BoxType.Head, new Box[] {
                 new Box(BoxType.FormatType, SonyMotionFormatConst.FORMAT_TYPE_NAME),
                 new Box(BoxType.Version, SonyMotionFormatConst.FORMAT_VERSION)
                });

            // If parsing fails, for example on the default empty string, ip stays null. The IP box
            // is then built around a null payload. Otherwise it holds the address as a ulong of
            // three decimal digits an octet: 192.168.1.1 is 192168001001.
            IPAddress.TryParse(senderIp, out var ip);
            // The port box's payload is the ushort itself; the IP payload is the packed ulong, or
            // null when parsing failed.
            this.BoxSenderDefinition = new Box(BoxType.SenderDefinition, new Box[] {
                 new Box(BoxType.IpAddress, ip?.GetAddressBytes().Aggregate(0UL, (u, octet) => u * 1000 + octet)),
                 new Box(BoxType.RecievingPort, senderRecievingPort)
                });
        }
    }

    #endregion

    #region SonyMotionFormatConst

    public static class SonyMotionFormatConst
    {
        public const string FORMAT_TYPE_NAME = "sony motion format";
        public const byte FORMAT_VERSION = 0;
        public const string FORMAT_TYPE_NAME_4CC = "smf0";

        /// <summary>
        /// Maps each enum member to its four-character code. A new BoxType needs a matching entry
        /// here to have a code in this table.
        /// </summary>
        public static readonly Dictionary<BoxType, string> BoxTypeDict = new Dictionary<BoxType, string>()
        {
            // general box

            {BoxType.Null, BoxType4CC.NULL},

            // header group

            {BoxType.Head, BoxType4CC.HEAD_BOX},
            {BoxType.FormatType, BoxType4CC.FORMAT_TYPE_BOX},
            {BoxType.Version, BoxType4CC.VERSION_BOX},

            {BoxType.SenderDefinition, BoxType4CC.SENDER_DEFINITION_BOX},
            {BoxType.IpAddress ,BoxType4CC.IP_ADDRESS_BOX},
            {BoxType.RecievingPort, BoxType4CC.RECIEVING_PORT_BOX},

            // data group

            {BoxType.SkeletonDefinition ,BoxType4CC.SKELETON_DEFINITION_BOX},
            {BoxType.BoneDataArray, BoxType4CC.BONE_DATA_ARRAY_BOX},
            {BoxType.BoneData ,BoxType4CC.BONE_DATA_BOX},
            {BoxType.BoneId, BoxType4CC.BONE_ID_BOX},
            {BoxType.ParentBoneId, BoxType4CC.PARENT_BONE_ID_BOX},
            {BoxType.TransformData, BoxType4CC.TRANSFORM_DATA_BOX},

            {BoxType.FrameData, BoxType4CC.FRAME_DATA_BOX},
            {BoxType.FrameNumber, BoxType4CC.FRAME_NUMBER_BOX},
            {BoxType.Timestamp, BoxType4CC.TIMESTAMP_BOX},
            {BoxType.BoneTransformDataArray, BoxType4CC.BONE_TRANSFORM_DATA_ARRAY_BOX},
            {BoxType.BoneTransformData, BoxType4CC.BONE_TRANSFORM_DATA_BOX},
        };

        /// <summary>
        /// Codes of the two kinds of data box, in the same order as BoxDataTypes, so index i of one
        /// array matches index i of the other.
        /// </summary>
        public static readonly string[] BoxDataType4CCs = {
            BoxType4CC.SKELETON_DEFINITION_BOX, BoxType4CC.FRAME_DATA_BOX
        };

        public static readonly BoxType[] BoxDataTypes = {
            BoxType.SkeletonDefinition, BoxType.FrameData
        };

        /// <summary>
        /// Each code is exactly four ASCII characters, which makes the type term in GetBoxSize
        /// equal to 4.
        /// </summary>
        public static class BoxType4CC
        {
            public const string NULL = "null";

            public const string HEAD_BOX = "head";
            public const string FORMAT_TYPE_BOX = "ftyp";
            public const string VERSION_BOX = "vrsn";

            public const string SENDER_DEFINITION_BOX = "sndf";
            public const string IP_ADDRESS_BOX = "ipad";
            public const string RECIEVING_PORT_BOX = "rcvp";

            public const string SKELETON_DEFINITION_BOX = "skdf";
            public const string BONE_DATA_ARRAY_BOX = "bons";
            public const string BONE_DATA_BOX = "bndt";
            public const string BONE_ID_BOX = "bnid";
            public const string PARENT_BONE_ID_BOX = "pbid";
            public const string TRANSFORM_DATA_BOX = "tran";

            public const string FRAME_DATA_BOX = "fram";
            public const string FRAME_NUMBER_BOX = "fnum";
            public const string TIMESTAMP_BOX = "time";
            public const string BONE_TRANSFORM_DATA_ARRAY_BOX = "btrs";
            public const string BONE_TRANSFORM_DATA_BOX = "btdt";
        }
    }
    #endregion
}
