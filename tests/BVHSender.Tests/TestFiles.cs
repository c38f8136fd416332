using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;

// The engine's Time, PlayerPrefs and the bridge's events are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BVHSender.Tests
{
    static class TestFiles
    {
        /// <summary>
        /// A root and a child with six channels each, an End Site and three frames of 0.5 s.
        /// </summary>
        public const string BVH = @"HIERARCHY
ROOT Hips
{
  OFFSET 0 90 0
  CHANNELS 6 Xposition Yposition Zposition Zrotation Xrotation Yrotation
  JOINT Chest
  {
    OFFSET 0 10 0
    CHANNELS 6 Xposition Yposition Zposition Zrotation Xrotation Yrotation
    End Site
    {
      OFFSET 0 20 0
    }
  }
}
MOTION
Frames: 3
Frame Time: 0.5
10 100 20 0 0 0 0 10 0 0 0 0
1 2 3 90 90 0 0 10 0 0 0 45
4 5 6 0 0 0 0 10 0 0 0 0
";

        public static string WriteBVH(string text = BVH, string extension = ".bvh")
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A message as ConvertMocopiSkeletonToSMF reads it: after "<p>", '|'-separated fields with
        /// 27 bones of 7 values (position x, y, z, rotation x, y, z, w) from field 37 and the frame
        /// number at field 232. Bone i has position (i, i + 0.5, -i) and rotation (0.1, 0.2, 0.3, i).
        /// </summary>
        public static string MocopiMessage(int frameNumber, int fieldCount = 233)
        {
            var fields = new List<string>();
            for (int i = 0; i < 37; i++) fields.Add("h" + i);
            for (int bone = 0; bone < 27; bone++)
            {
                foreach (double value in new[] { bone, bone + 0.5, -bone, 0.1, 0.2, 0.3, bone })
                {
                    fields.Add(value.ToString(CultureInfo.InvariantCulture));
                }
            }
            while (fields.Count < 232) fields.Add("t");
            fields.Add(frameNumber.ToString());
            return "head<p>" + string.Join("|", fields.GetRange(0, fieldCount));
        }
    }
}
