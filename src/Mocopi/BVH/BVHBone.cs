/*
 * Holds one BVH bone's hierarchy links, offset, channel names and bound Transform, and turns the
 * offset into a skeleton-bone pose with X mirrored.
 */
using UnityEngine;

namespace Mocopi.BVH
{
    public class BVHBone
    {
        public int Id;
        public HumanBone HumanBone;
        public string BoneName;
        public string ParentBoneName;
        public BVHBone ParentBone;
        public Vector3 Offset;
        public string[] Channels;
        public Transform RelatedTransform;

        public void GetSkeletonBoneTransform(out Vector3 position, out Quaternion rotation)
        {
            position = new Vector3(-Offset.x, Offset.y, Offset.z);
            rotation = Quaternion.identity;
            // Negating x and w of identity gives (0,0,0,-1), which is the same rotation as
            // identity, so the pose never rotates.
            rotation = new Quaternion(-rotation.x, rotation.y, rotation.z, -rotation.w);
        }
    }
}
