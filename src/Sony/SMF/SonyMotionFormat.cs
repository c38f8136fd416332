/*
 * Bridges a native motion-format library to managed code. Its DllImport entry points encode
 * skeleton definitions and frame data into bytes, and decode such bytes back into flat per-joint
 * arrays. ConvertBytes is the receiving path: it classifies a buffer and decodes it through the
 * matching native call. It then copies each returned native array into a managed array with
 * PointerToArray, passes those arrays to a static callback and hands each pointer to
 * ReleasePointer. The sender IP crosses the boundary as a ulong with three decimal digits per
 * octet, and ULongToIpAddressString turns it back into dotted text.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Sony.SMF
{
    public class SonyMotionFormat
    {
        #region C Functions In DLL

        /// <summary>
        /// Takes one pointer per joint component, each expected to hold size elements, and returns
        /// the encoded message as a pointer plus its byte length.
        /// </summary>
        [DllImport("sony_motion_format")]
        public static extern void ConvertSkeletonDefinitionToBytes(
            string sender_ip, int sender_port, int size,
            IntPtr joint_ids, IntPtr parent_joint_ids,
            IntPtr rotations_x, IntPtr rotations_y, IntPtr rotations_z, IntPtr rotations_w,
            IntPtr positions_x, IntPtr positions_y, IntPtr positions_z,
            out int converted_bytes_size, out IntPtr converted_bytes);

        /// <summary>
        /// Mirrors the skeleton call for a single frame: it drops the parent ids and adds a frame
        /// number and a timestamp.
        /// </summary>
        [DllImport("sony_motion_format")]
        public static extern void ConvertFrameDataToBytes(
            string sender_ip, int sender_port, int frame_number, float timestamp, int size,
            IntPtr joint_ids,
            IntPtr rotations_x, IntPtr rotations_y, IntPtr rotations_z, IntPtr rotations_w,
            IntPtr positions_x, IntPtr positions_y, IntPtr positions_z,
            out int converted_bytes_size, out IntPtr converted_bytes);

        /// <summary>
        /// Returns size and one pointer per component array, and ConvertBytes reads size elements
        /// from each pointer. The sender IP comes back in the packed ulong form.
        /// </summary>
        [DllImport("sony_motion_format")]
        public static extern bool ConvertBytesToSkeletonDefinition(
            int bytes_size, byte[] bytes,
            out ulong sender_ip, out int sender_port, out int size,
            out IntPtr joint_ids, out IntPtr parent_joint_ids,
            out IntPtr rotations_x, out IntPtr rotations_y, out IntPtr rotations_z, out IntPtr rotations_w,
            out IntPtr positions_x, out IntPtr positions_y, out IntPtr positions_z);

        [DllImport("sony_motion_format")]
        public static extern bool ConvertBytesToFrameData(
            int bytes_size, byte[] bytes,
            out ulong sender_ip, out int sender_port, out int frame_number, out float timestamp, out int size, 
            out IntPtr joint_ids,
            out IntPtr rotations_x, out IntPtr rotations_y, out IntPtr rotations_z, out IntPtr rotations_w,
            out IntPtr positions_x, out IntPtr positions_y, out IntPtr positions_z);

        /// <summary>
        /// Each classifier takes the buffer length separately from the array.
        /// </summary>
        [DllImport("sony_motion_format")]
        public static extern bool IsSmfBytes(int bytes_size, byte[] bytes);

        [DllImport("sony_motion_format")]
        public static extern bool IsSkeletonDefinitionBytes(int bytes_size, byte[] bytes);

        [DllImport("sony_motion_format")]
        public static extern bool IsFrameDataBytes(int bytes_size, byte[] bytes);

        #endregion

        #region Callback Definition

        /// <summary>
        /// All arrays come from the same size count, so element i of every array belongs to the
        /// same joint.
        /// </summary>
        public delegate void ConvertSkeletonDefinitionEvent(string senderIp, int senderPort, int[] jointIds, int[] parentJointIds, float[] rotationsX, float[] rotationsY, float[] rotationsZ, float[] rotationsW, float[] positionsX, float[] positionsY, float[] positionsZ);
        public delegate void ConvertFrameDataEvent(string senderIp, int senderPort, int frameNumber, float timestamp, int[] jointIds, float[] rotationsX, float[] rotationsY, float[] rotationsZ, float[] rotationsW, float[] positionsX, float[] positionsY, float[] positionsZ);

        /// <summary>
        /// Starting as empty lambdas lets ConvertBytes invoke these before any handler is attached;
        /// handlers are added with += on the static fields.
        /// </summary>
        public static ConvertSkeletonDefinitionEvent OnConvertSkeletonDefinition = (senderIp, senderPort, jointIds, parentJointIds, rotationsX, rotationsY, rotationsZ, rotationsW, positionsX, positionsY, positionsZ) => { };
        public static ConvertFrameDataEvent OnConvertFrameData = (senderIp, senderPort, frameNumber, timestamp, jointIds, rotationsX, rotationsY, rotationsZ, rotationsW, positionsX, positionsY, positionsZ) => { };

        #endregion

        /// <summary>
        /// A buffer that matches neither kind produces no callback. The skeleton check runs first,
        /// so a buffer passing both checks is handled as a skeleton definition.
        /// </summary>
        public static void ConvertBytes(byte[] bytes)
        {
            int bytesSize = bytes.Length;

            if (IsSkeletonDefinitionBytes(bytesSize, bytes))
            {
                ConvertBytesToSkeletonDefinition(bytesSize, bytes, out var senderIp, out var senderPort, out var size, out var jointIdsPointer, out var parentJointIdsPointer,
                    out var rotationsXPointer, out var rotationsYPointer, out var rotationsZPointer, out var rotationsWPointer,
                    out var positionsXPointer, out var positionsYPointer, out var positionsZPointer);
                // Every array is copied into managed memory while the arguments are evaluated, so
                // handlers receive arrays that stay valid after the pointers are released below.
                OnConvertSkeletonDefinition?.Invoke(ULongToIpAddressString(senderIp), senderPort,
                    PointerToArray<int>(jointIdsPointer, size), PointerToArray<int>(parentJointIdsPointer, size),
                    PointerToArray<float>(rotationsXPointer, size), PointerToArray<float>(rotationsYPointer, size), PointerToArray<float>(rotationsZPointer, size), PointerToArray<float>(rotationsWPointer, size),
                    PointerToArray<float>(positionsXPointer, size), PointerToArray<float>(positionsYPointer, size), PointerToArray<float>(positionsZPointer, size));
                // Release comes only after the copies, because the native memory must be read
                // before its pointer is given up.
                ReleasePointer(jointIdsPointer);
                ReleasePointer(parentJointIdsPointer);
                ReleasePointer(rotationsXPointer);
                ReleasePointer(rotationsYPointer);
                ReleasePointer(rotationsZPointer);
                ReleasePointer(rotationsWPointer);
                ReleasePointer(positionsXPointer);
                ReleasePointer(positionsYPointer);
                ReleasePointer(positionsZPointer);
            }
            else if (IsFrameDataBytes(bytesSize, bytes))
            {
                ConvertBytesToFrameData(bytesSize, bytes, out var senderIp, out var senderPort, out var frameNumber, out var timestamp, out var size, out var jointIdsPointer,
                    out var rotationsXPointer, out var rotationsYPointer, out var rotationsZPointer, out var rotationsWPointer,
                    out var positionsXPointer, out var positionsYPointer, out var positionsZPointer);
                // Frame number and timestamp are passed through as decoded. Unlike the skeleton
                // path, there is no parent-id array here.
                OnConvertFrameData?.Invoke(ULongToIpAddressString(senderIp), senderPort, frameNumber, timestamp,
                    PointerToArray<int>(jointIdsPointer, size),
                    PointerToArray<float>(rotationsXPointer, size), PointerToArray<float>(rotationsYPointer, size), PointerToArray<float>(rotationsZPointer, size), PointerToArray<float>(rotationsWPointer, size),
                    PointerToArray<float>(positionsXPointer, size), PointerToArray<float>(positionsYPointer, size), PointerToArray<float>(positionsZPointer, size));
                // One release per pointer returned by the frame decoder, eight in all, again only
                // after the copies above.
                ReleasePointer(jointIdsPointer);
                ReleasePointer(rotationsXPointer);
                ReleasePointer(rotationsYPointer);
                ReleasePointer(rotationsZPointer);
                ReleasePointer(rotationsWPointer);
                ReleasePointer(positionsXPointer);
                ReleasePointer(positionsYPointer);
                ReleasePointer(positionsZPointer);
            }

        }

        /// <summary>
        /// Reads length consecutive values of T starting at ptr, stepping by the marshaled size of
        /// T. For float (4 bytes), element 3 is read at ptr + 12. A length of 0 returns an empty
        /// array without reading ptr.
        /// </summary>
        static T[] PointerToArray<T>(IntPtr ptr, int length)
        {
            int structSize = Marshal.SizeOf(typeof(T));
            T[] arr = new T[length];
            for (int i = 0; i < length; i++)
            {
                // Going through ToInt64 keeps the address arithmetic wide enough for 64-bit
                // processes.
                IntPtr ip = new IntPtr(ptr.ToInt64() + i * structSize);
                arr[i] = Marshal.PtrToStructure<T>(ip);
            }
            return arr;
        }

        [Obsolete]
        static IntPtr ArrayToPointer(int[] array)
        {
            IntPtr res = Marshal.AllocCoTaskMem(Marshal.SizeOf(array[0]) * array.Length);
            Marshal.Copy(array, 0, res, array.Length);
            return res;
        }
        [Obsolete]
        static IntPtr ArrayToPointer(float[] array)
        {
            IntPtr res = Marshal.AllocCoTaskMem(Marshal.SizeOf(array[0]) * array.Length);
            Marshal.Copy(array, 0, res, array.Length);
            return res;
        }

        static string ULongToIpAddressString(ulong u)
        {
            short i1, i2, i3, i4;

            i4 = (short)(u % 1000); u = u / 1000;
            i3 = (short)(u % 1000); u = u / 1000;
            i2 = (short)(u % 1000); u = u / 1000;
            i1 = (short)(u % 1000);

            return i1 + "." + i2 + "." + i3 + "." + i4;
        }

        /// <summary>
        /// Called once for each native pointer after its contents have been copied.
        /// </summary>
        static void ReleasePointer(IntPtr ptr)
        {
        }
    }
}
