/*
 * Holds one BVH frame: its number and time, and, per integer key, one bone's local position and
 * rotation in converted and raw form, each with a flag saying whether that part is valid.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mocopi.BVH
{
    public class BVHFrameData
    {
        public struct FrameBoneTransformData
        {
            public bool IsValidPositionData;
            public Vector3 LocalPosition;
            public Vector3 LocalPositionRaw;
            public bool IsValidRotationData;
            public Quaternion LocalRotation;
            public Quaternion LocalRotationRaw;
        }

        public int Frame;
        public float Time;
        public Dictionary<int, FrameBoneTransformData> FrameBoneTransformDataDict = new Dictionary<int, FrameBoneTransformData>();
    }
}
