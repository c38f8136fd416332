using UnityEngine;

namespace Mocopi.BVH
{
    /// <summary>
    /// Plays the file at BVHPath. While playing, the time advances every frame and wraps back to
    /// the start past the end of the last frame, so playback loops.
    /// </summary>
    public class BVHPlayer : MonoBehaviour
    {
        public string BVHPath;
        public BVHManager BVHManager;
        public float CurrentTime;
        public bool IsPlay;

        public bool IsInitialized => BVHManager != null;

        /// <summary>
        /// Reads the file at BVHPath. A malformed file throws ArgumentException.
        /// </summary>
        public void LoadBVH()
        {
            BVHManager = new BVHManager(System.IO.File.ReadAllText(BVHPath));
        }

        void Update()
        {
            if (IsPlay == false)
            {
                return;
            }

            CurrentTime += Time.deltaTime;
            // Past the end of the last frame, playback wraps back to the start.
            if (BVHManager.GetFrameDataByTime(CurrentTime) == null)
            {
                float duration = BVHManager.Frames.Count * BVHManager.FrameTime;
                CurrentTime = System.Math.Max(0, (CurrentTime - duration) % duration);
            }
        }
    }
}
