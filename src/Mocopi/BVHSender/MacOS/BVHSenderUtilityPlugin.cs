/*
 * Bridges to a native file-open panel: the managed action is stored, the native function receives
 * a static delegate, and when it reports a path the static handler forwards that path to the
 * stored action.
 */
using System;
using System.Runtime.InteropServices;
using AOT;

namespace Mocopi.BVHSender.MacOS
{
    public class BVHSenderUtilityPlugin
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void AsyncCallback(string path);

        [DllImport("BVHSenderUtilityPlugin")]
        private static extern void RunOpenMotionFilePanel(string title, AsyncCallback callback);

        /// <summary>
        /// Only one action is kept; another call to CallRunOpenMotionFilePanel replaces it, so a
        /// path reported afterwards goes to the latest action.
        /// </summary>
        private static Action<string> _selectedFilePathCallback;

        /// <summary>
        /// Held here so the delegate handed to native code is not collected before the panel calls it.
        /// </summary>
        private static readonly AsyncCallback _asyncCallback = SelectedFilePathCallback;

        public static void CallRunOpenMotionFilePanel(string title, Action<string> selectedFilePathCallback)
        {
            _selectedFilePathCallback = selectedFilePathCallback;
            RunOpenMotionFilePanel(title, _asyncCallback);
        }

        /// <summary>
        /// The attribute lets an AOT build expose this static method to native code; the call does
        /// nothing if no action has been stored.
        /// </summary>
        [MonoPInvokeCallback(typeof(AsyncCallback))]
        private static void SelectedFilePathCallback(string selectedFilePath)
        {
            if (_selectedFilePathCallback != null)
            {
                _selectedFilePathCallback(selectedFilePath);
            }
        }
    }
}
