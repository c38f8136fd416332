/*
 * Numbers the format's box kinds from Null = 0 upward in declaration order, so BoneTransformData
 * is 17.
 */
using System;

namespace Sony.SMF.DotNet
{
    public enum BoxType
    {
        Null = 0,
        Head,
        FormatType,
        Version,
        SenderDefinition,
        IpAddress,
        RecievingPort,
        SkeletonDefinition,
        BoneDataArray,
        BoneData,
        BoneId,
        ParentBoneId,
        TransformData,
        FrameData,
        FrameNumber,
        Timestamp,
        BoneTransformDataArray,
        BoneTransformData
    }
}
