/*
 * Streams a loaded BVH motion over UDP as binary packets built by the SMF library. StartUdp
 * validates the user's file path, IP and port, saves them to PlayerPrefs, loads the file into the
 * BVHPlayer and connects a UdpClient; StopUdp reverses this. While isSending is set, FixedUpdate
 * sends the current playback frame whenever it changes and resends the skeleton definition on a
 * timer. Both send paths flatten a frame's per-bone dictionary into parallel arrays, copy those
 * arrays into unmanaged memory for the library, free them, and copy the returned packet into a
 * byte array. A frame lookup that returns null goes through CorruptFileErrorHandling, which stops
 * sending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mocopi.BVH;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Mocopi.BVHSender.MacOS;
using System.Xml.Linq;

// SonyMotionFormatLib
using SMF = Sony.SMF.SonyMotionFormat;

namespace Mocopi.BVHSender
{
    /// <summary>
    /// Holds the sender's UI strings, PlayerPrefs keys, defaults and limits; INVALID_FRAME_NUMBER
    /// is the value previousFrame takes before any frame of a run has been sent.
    /// </summary>
    internal class ConstBVHSender
    {
        public const string DEFAULT_IP_ADDRESS = "192.168.1.1";
        public const int DEFAULT_PORT = 12351;

        public const string SAVE_KEY_BVH = "bvh_file";
        public const string SAVE_KEY_IP_ADDRESS = "ip_address";
        public const string SAVE_KEY_PORT = "port";

        /// <summary>
        /// Scales raw BVH positions before sending, so a raw x of 150 is sent as 1.5.
        /// </summary>
        public const double POSITION_COEFFICIENT = 0.01;

        public const string BVH_EXTENSION = ".bvh";
        public const string SELECTABLE_FILE_EXTENSION = "BVH|*.bvh";

        public const string TEXT_MOTION_DATA_TITLE = "Motion Data:";
        public const string TEXT_BVH = "BVH";
        public const string TEXT_PLACEHOLDER = "Enter text...";
        public const string TEXT_UDP_SETTINGS_TITLE = "UDP Settings:";
        public const string TEXT_IP = "IP";
        public const string TEXT_PORT = "Port";
        public const string BUTTON_START = "Start";
        public const string BUTTON_STOP = "Stop";

        public const string ERROR_MESSAGE_NON_FILE = "The specified file does not exist or is not a BVH file.";

        public const string ERROR_MESSAGE_INVALID_IP_ADDRESS = "Invalid IP adreess.";
        public const string REGEX_IP_ADDRESS = @"^((25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\.){3}(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])$";
        /// <summary>
        /// Allows only digits and dots while typing; full validity is checked against
        /// REGEX_IP_ADDRESS when sending starts.
        /// </summary>
        public const string REGEX_INPUT_FIELD_IP_ADDRESS = @"^[0-9.]+$";

        public const string ERROR_MESSAGE_INVALID_PORT = "Only port numbers 1024 to 65535 are available.";
        /// <summary>
        /// Inclusive bounds checked by IsValidateInputPort: 1024 and 65535 pass, while 1023 and
        /// 65536 fail.
        /// </summary>
        public const int UDP_PORT_MIN = 1024;
        public const int UDP_PORT_MAX = 65535;

        public const string ERROR_MESSAGE_FILE_CORRUPTION = "File is corrupted.";

        public const string MOTION_FILE_OPEN_DIALOG_TITLE = "Select a bvh file.";

        public const float INITIAL_VALUE_FOR_TIME_MEASUREMENT = 0;

        public const float SKELETON_DEFINITION_DATA_TRANSMISSION_INTERVAL = 3;

        public const int INVALID_FRAME_NUMBER = -1;
    }

    public class BVHSender : MonoBehaviour
    {
        /// <summary>
        /// Frame number of the last packet SendFrameData sent; StartUdp resets it so that the first
        /// frame of a new run is sent even if it matches the last frame of the previous run.
        /// </summary>
        int previousFrame = ConstBVHSender.INVALID_FRAME_NUMBER;

        /// <summary>
        /// Gates FixedUpdate's sending; it is set only after StartUdp's checks pass and is cleared
        /// by StopUdp.
        /// </summary>
        bool isSending;

        /// <summary>
        /// Connected to the chosen address and port in StartUdp, so Send needs no endpoint; it is
        /// null while stopped, and both send methods skip the send in that case.
        /// </summary>
        UdpClient udpClient;

        [SerializeField]
        BVHPlayer bvhPlayer;

        /// <summary>
        /// Groups that ActivateInputUI(false) makes non-interactable while sending and that are
        /// restored on stop.
        /// </summary>
        [SerializeField]
        CanvasGroup[] canvasGroupsNormal;

        [SerializeField]
        CanvasGroup[] canvasGroupsSendUI;

        [SerializeField]
        Text textMotionDataTitle;
        [SerializeField]
        Text textBVH;
        [SerializeField]
        InputField inputFieldBVHPath;
        [SerializeField]
        Text placeholderOfInputFieldBVHPath;
        [SerializeField]
        Text textUdpSettingsTitle;
        [SerializeField]
        Text textIpAddress;
        [SerializeField]
        InputField inputFieldIpAddress;
        [SerializeField]
        Text placeholderOfInputFieldIpAddress;
        [SerializeField]
        Text textPort;
        [SerializeField]
        InputField inputFieldPort;
        [SerializeField]
        Text placeholderOfInputFieldPort;
        [SerializeField]
        Button buttonSendToggle;
        [SerializeField]
        Text buttonSendText;
        [SerializeField]
        Button buttonOpenFile;
        [SerializeField]
        Text textErrorMessage;

        /// <summary>
        /// Seconds summed from Time.deltaTime since the skeleton definition was last sent; reset by
        /// StartUdp and after each timed resend.
        /// </summary>
        float elapsedTime = ConstBVHSender.INITIAL_VALUE_FOR_TIME_MEASUREMENT;

        /// <summary>
        /// SetTextInUI fills the fields from PlayerPrefs before Initialize attaches listeners, so
        /// the IP input filter does not run on the stored value.
        /// </summary>
        void Start()
        {
            SetTextInUI();
            Initialize();
        }

        void FixedUpdate()
        {
            if (isSending)
            {
                // Sends at most one packet per step, and only when playback has moved to a new
                // frame.
                SendFrameData();

                // Forces a full garbage collection whenever Time.frameCount is a multiple of 100,
                // such as 100, 200 or 300.
                if (Time.frameCount % 100 == 0)
                {
                    System.GC.Collect();
                }

                // Ensure that at least one skeleton definition will be sent within 5 seconds
                // regardless of FPS setting.
                elapsedTime += Time.deltaTime;
                // With the interval set to 3, the definition is resent and the sum reset each time
                // the steps add up to 3 seconds or more; this comes on top of the definition
                // StartUdp sends.
                if (elapsedTime >= ConstBVHSender.SKELETON_DEFINITION_DATA_TRANSMISSION_INTERVAL)
                {
                    SendSkeletonDefinition();
                    elapsedTime = ConstBVHSender.INITIAL_VALUE_FOR_TIME_MEASUREMENT;
                }
            }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        void Initialize()
        {
            InitializeEventHandlers();

            isSending = false;
        }


        /// <summary>
        /// Initialize event handlers
        /// </summary>
        void InitializeEventHandlers()
        {
            // Removing each listener before adding it keeps a single registration if this method
            // runs more than once.
            buttonOpenFile.onClick.RemoveListener(OnClickButtonOpenFile);
            buttonOpenFile.onClick.AddListener(OnClickButtonOpenFile);

            inputFieldIpAddress.onValueChanged.AddListener(OnInputIpAddress);

            buttonSendToggle.onClick.RemoveListener(OnClickSendToggleButton);
            buttonSendToggle.onClick.AddListener(OnClickSendToggleButton);
        }

        /// <summary>
        /// Set Text in the UI
        /// </summary>
        void SetTextInUI()
        {
            textMotionDataTitle.text = ConstBVHSender.TEXT_MOTION_DATA_TITLE;
            textBVH.text = ConstBVHSender.TEXT_BVH;
            placeholderOfInputFieldBVHPath.text = ConstBVHSender.TEXT_PLACEHOLDER;
            textUdpSettingsTitle.text = ConstBVHSender.TEXT_UDP_SETTINGS_TITLE;
            textIpAddress.text = ConstBVHSender.TEXT_IP;
            placeholderOfInputFieldIpAddress.text = ConstBVHSender.TEXT_PLACEHOLDER;
            textPort.text = ConstBVHSender.TEXT_PORT;
            placeholderOfInputFieldPort.text = ConstBVHSender.TEXT_PLACEHOLDER;
            buttonSendText.text = ConstBVHSender.BUTTON_START;
            // Saved values are restored on each launch; when nothing has been saved, the path is
            // empty and the IP and port take the DEFAULT_ constants.
            inputFieldBVHPath.text = PlayerPrefs.GetString(ConstBVHSender.SAVE_KEY_BVH);
            inputFieldIpAddress.text = PlayerPrefs.GetString(
                ConstBVHSender.SAVE_KEY_IP_ADDRESS,
                ConstBVHSender.DEFAULT_IP_ADDRESS
            );
            inputFieldPort.text = PlayerPrefs.GetInt(
                ConstBVHSender.SAVE_KEY_PORT,
                ConstBVHSender.DEFAULT_PORT
            ).ToString();
        }

        /// <summary>
        /// When initiating transmission, disable UI interaction.
        /// </summary>
        void ActivateInputUI(bool isActive)
        {
            // Only canvasGroupsNormal is changed: false locks editing during sending, and true
            // unlocks it.
            foreach (var sendUI in canvasGroupsNormal)
            {
                sendUI.interactable = isActive;
            }
        }

        /// <summary>
        /// Start and stop data transmission
        /// </summary>
        void OnClickSendToggleButton()
        {
            // isSending decides the direction, so the one button both starts and stops sending.
            if (isSending)
            {
                StopUdp();
            }
            else
            {
                StartUdp();
            }
        }

        /// <summary>
        /// Partially restricted input of IP address.
        /// </summary>
        /// <param name="value">IP address string</param>
        void OnInputIpAddress(string value)
        {
            // Checks the whole new text, not just the character that was typed.
            Match match = Regex.Match(
                value,
                ConstBVHSender.REGEX_INPUT_FIELD_IP_ADDRESS
            );
            // On a mismatch the last character is dropped; assigning text raises onValueChanged
            // again, so trailing bad characters go one per call, e.g. "10.ab" becomes "10.a" and
            // then "10."; the length check stops at empty text, which the + pattern would also
            // reject.
            if (match.Success == false && inputFieldIpAddress.text.Length > 0)
            {
                inputFieldIpAddress.text = inputFieldIpAddress.text.Remove(
                    inputFieldIpAddress.text.Length - 1
                );
            }
        }

        /// <summary>
        /// Start transmitting
        /// </summary>
        void StartUdp()
        {
            // Cleared first because each failed check below appends its own line, so all problems
            // are shown together.
            textErrorMessage.text = "";
            string bvhFile = inputFieldBVHPath.text;

            previousFrame = ConstBVHSender.INVALID_FRAME_NUMBER;

            // Perform input validation
            bool isError = false;
            // BVH file check
            if (
                System.IO.File.Exists(bvhFile) == false ||
                string.Equals(
                    System.IO.Path.GetExtension(bvhFile),
                    ConstBVHSender.BVH_EXTENSION,
                    StringComparison.OrdinalIgnoreCase
                ) == false
            )
            {
                // Fails for a missing path and for any extension other than .bvh; the extension is
                // compared without case, so a.BVH is accepted.
                textErrorMessage.text += ConstBVHSender.ERROR_MESSAGE_NON_FILE + "\n";
                isError = true;
            }
            // IP address check
            if (IsValidateInputIpAddress() == false)
            {
                textErrorMessage.text += ConstBVHSender.ERROR_MESSAGE_INVALID_IP_ADDRESS + "\n";
                isError = true;
            }
            // Port number check
            if (IsValidateInputPort() == false)
            {
                textErrorMessage.text += ConstBVHSender.ERROR_MESSAGE_INVALID_PORT + "\n";
                isError = true;
            }
            // Returns before any state changes, so nothing is saved or sent after a failed check.
            if (isError)
            {
                return;
            }

            // Saved only after validation; int.Parse cannot throw here because IsValidateInputPort
            // already parsed the same text.
            PlayerPrefs.SetString(ConstBVHSender.SAVE_KEY_BVH, bvhFile);
            PlayerPrefs.SetString(ConstBVHSender.SAVE_KEY_IP_ADDRESS, inputFieldIpAddress.text);
            PlayerPrefs.SetInt(ConstBVHSender.SAVE_KEY_PORT, int.Parse(inputFieldPort.text));
            PlayerPrefs.Save();

            // These are set before loading; if the load fails, CorruptFileErrorHandling calls
            // StopUdp, which reverts them.
            isSending = true;
            buttonSendText.text = ConstBVHSender.BUTTON_STOP;

            ActivateInputUI(false);

            try
            {
                // The file is loaded only when the player has none loaded or the path differs;
                // CorruptFileErrorHandling clears BVHPath, so a path that failed to load is loaded
                // again next time.
                if (bvhPlayer.IsInitialized == false || bvhPlayer.BVHPath != bvhFile)
                {
                    bvhPlayer.BVHPath = bvhFile;
                    bvhPlayer.LoadBVH();
                }
            }
            catch (ArgumentException)
            {
                // An ArgumentException from LoadBVH is treated as a corrupt file, and the method
                // returns before any socket is opened.
                CorruptFileErrorHandling();
                return;
            }

            // Playback restarts from time 0 on each start.
            bvhPlayer.CurrentTime = 0;
            bvhPlayer.IsPlay = true;

            // Connect to UDP
            if (udpClient != null)
            {
                // Any earlier client is closed before a new one replaces it.
                udpClient.Close();
                udpClient = null;
            }
            // Parse cannot throw here because IsValidateInputIpAddress already required
            // IPAddress.TryParse to accept this text.
            IPAddress ipAddress = IPAddress.Parse(inputFieldIpAddress.text);
            int port = int.Parse(inputFieldPort.text);
            udpClient = new UdpClient();
            // Connect on a UDP client only sets the default destination and performs no handshake;
            // send errors surface as a SocketException, which both send methods ignore.
            udpClient.Connect(ipAddress, port);

            // The definition goes out once right away, and after that on FixedUpdate's timer.
            SendSkeletonDefinition();

            elapsedTime = ConstBVHSender.INITIAL_VALUE_FOR_TIME_MEASUREMENT;
        }

        /// <summary>
        /// Stop sending
        /// </summary>
        void StopUdp()
        {
            // Rewinds and pauses the player and closes the socket; udpClient is checked for null,
            // so this also runs when no socket is open.
            isSending = false;
            buttonSendText.text = ConstBVHSender.BUTTON_START;

            ActivateInputUI(true);

            bvhPlayer.CurrentTime = 0;
            bvhPlayer.IsPlay = false;

            // Disconnect from UDP
            if (udpClient != null)
            {
                udpClient.Close();
                udpClient = null;
            }
        }


        /// <summary>
        /// Error handling in case the file is corrupted.
        /// </summary>
        void CorruptFileErrorHandling()
        {
            // StopUdp runs first, and the message is then appended to whatever error text is
            // already shown.
            StopUdp();
            // An empty path no longer equals any path that has been entered, so StartUdp reloads
            // the file on the next attempt.
            bvhPlayer.BVHPath = "";
            textErrorMessage.text += ConstBVHSender.ERROR_MESSAGE_FILE_CORRUPTION + "\n";
        }


        /// <summary>
        /// Perform IP address validation
        /// </summary>
        /// <returns>true:normal, false:error</returns>
        public bool IsValidateInputIpAddress()
        {
            string ipString = inputFieldIpAddress.text;
            // All three checks must pass: the text is not empty, IPAddress.TryParse accepts it,
            // and it matches the four-octet pattern; TryParse alone also accepts shorter forms
            // such as "10.1".
            if (
                string.IsNullOrEmpty(ipString) ||
                IPAddress.TryParse(ipString, out _) == false ||
                Regex.IsMatch(ipString, ConstBVHSender.REGEX_IP_ADDRESS) == false
            )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Execute port number validation
        /// </summary>
        /// <returns>true:normal, false:error</returns>
        public bool IsValidateInputPort()
        {
            int port;
            // For example, "8080" passes, while "80" fails the range check and "abc" or empty text
            // fails TryParse.
            if (
                !int.TryParse(inputFieldPort.text, out port) ||
                (port < ConstBVHSender.UDP_PORT_MIN || ConstBVHSender.UDP_PORT_MAX < port)
            )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Call the file open panel and set the path to the path input field.
        /// </summary>
        void OnClickButtonOpenFile()
        {
            // The native panel reports the chosen path through the callback; an empty path leaves
            // the field unchanged.
            BVHSenderUtilityPlugin.CallRunOpenMotionFilePanel(
                ConstBVHSender.MOTION_FILE_OPEN_DIALOG_TITLE,
                (motionDataFilePath) =>
                {
                    if (motionDataFilePath.Length > 0)
                    {
                        inputFieldBVHPath.text = motionDataFilePath;
                    }
                }
            );
        }

        /// <summary>
        /// Sending skeletal definition data
        /// </summary>
        void SendSkeletonDefinition()
        {
            // Searches for bone instance corresponding to the bone ID from list.
            var bones = bvhPlayer.BVHManager.BVHBones;
            // Searches the player's bones in order and returns null when no bone has the id.
            BVHBone GetBoneById(int id)
            {
                foreach (var bone in bones)
                {
                    if (bone.Id == id)
                    {
                        return bone;
                    }
                }
                return null;
            }

            // The definition is built from the frame at time 0, whatever the current playback time
            // is.
            BVHFrameData frameData = bvhPlayer.BVHManager.GetFrameDataByTime(
                ConstBVHSender.INITIAL_VALUE_FOR_TIME_MEASUREMENT
            );
            if (frameData == null)
            {
                CorruptFileErrorHandling();
                return;
            }

            // A given index refers to the same bone in all nine arrays, following the dictionary's
            // enumeration order.
            var frameDataDict = frameData.FrameBoneTransformDataDict;
            int boneCount = frameDataDict.Count;
            int[] boneIds = new int[boneCount];
            int[] parentBoneIds = new int[boneCount];
            float[] rotX = new float[boneCount];
            float[] rotY = new float[boneCount];
            float[] rotZ = new float[boneCount];
            float[] rotW = new float[boneCount];
            float[] posX = new float[boneCount];
            float[] posY = new float[boneCount];
            float[] posZ = new float[boneCount];
            int index = 0;
            foreach (var frameDataItem in frameDataDict)
            {
                boneIds[index] = frameDataItem.Key;
                BVHBone parentBone = GetBoneById(frameDataItem.Key).ParentBone;
                // Bones without a parent get -1 as their parent id.
                parentBoneIds[index] = (parentBone != null) ? parentBone.Id : -1;
                if (frameDataItem.Value.IsValidRotationData)
                {
                    rotX[index] = frameDataItem.Value.LocalRotationRaw.x;
                    rotY[index] = frameDataItem.Value.LocalRotationRaw.y;
                    rotZ[index] = frameDataItem.Value.LocalRotationRaw.z;
                    rotW[index] = frameDataItem.Value.LocalRotationRaw.w;
                }
                else
                {
                    // A missing rotation is sent as the identity quaternion (0, 0, 0, 1).
                    rotX[index] = 0;
                    rotY[index] = 0;
                    rotZ[index] = 0;
                    rotW[index] = 1;
                }
                if (frameDataItem.Value.IsValidPositionData)
                {
                    // Positions are scaled by POSITION_COEFFICIENT, so a raw value of 150 is sent
                    // as 1.5; a missing position is sent as zero.
                    posX[index] = (float)(frameDataItem.Value.LocalPositionRaw.x * ConstBVHSender.POSITION_COEFFICIENT);
                    posY[index] = (float)(frameDataItem.Value.LocalPositionRaw.y * ConstBVHSender.POSITION_COEFFICIENT);
                    posZ[index] = (float)(frameDataItem.Value.LocalPositionRaw.z * ConstBVHSender.POSITION_COEFFICIENT);
                }
                else
                {
                    posX[index] = 0;
                    posY[index] = 0;
                    posZ[index] = 0;
                }
                index++;
            }

            int byteLength;
            IntPtr bytesPointer;
            // Each allocation is kept here so it can be freed after the call; the assignments
            // inside the argument list fill this array in order.
            IntPtr[] pointers = new IntPtr[9];
            // The packet builder receives the DEFAULT_ address and port constants, while packets
            // actually go to the destination udpClient was connected to.
            SMF.ConvertSkeletonDefinitionToBytes(
                ConstBVHSender.DEFAULT_IP_ADDRESS,
                ConstBVHSender.DEFAULT_PORT,
                boneCount,
                pointers[0] = Array2Pointer(boneIds),
                pointers[1] = Array2Pointer(parentBoneIds),
                pointers[2] = Array2Pointer(rotX),
                pointers[3] = Array2Pointer(rotY),
                pointers[4] = Array2Pointer(rotZ),
                pointers[5] = Array2Pointer(rotW),
                pointers[6] = Array2Pointer(posX),
                pointers[7] = Array2Pointer(posY),
                pointers[8] = Array2Pointer(posZ),
                out byteLength,
                out bytesPointer
            );
            // The library has copied the arrays into its packet, so their memory goes back now.
            foreach (IntPtr pointer in pointers) Marshal.FreeCoTaskMem(pointer);
            // Copies the library's packet into managed memory so UdpClient can send it.
            byte[] bytes = Pointer2Array<byte>(bytesPointer, byteLength);

            if (udpClient != null)
            {
                try
                {
                    // A failed send is ignored, so one lost packet does not stop the stream.
                    udpClient.Send(bytes, bytes.Length);
                }
                catch (SocketException)
                {
                }
                finally
                {
                    if (bytesPointer != IntPtr.Zero)
                    {
                        ReleasePointer(bytesPointer);
                    }
                }
            }
        }


        /// <summary>
        /// Send frame data
        /// </summary>
        void SendFrameData()
        {
            // Get current frame data
            BVHFrameData frameData = bvhPlayer.BVHManager.GetFrameDataByTime(bvhPlayer.CurrentTime);
            // A frame lookup that returns null stops sending and shows the corruption message.
            if (frameData == null)
            {
                CorruptFileErrorHandling();
                return;
            }

            // Compare with previous frame
            if (frameData.Frame == previousFrame)
            {
                // Fixed steps that land on the frame already sent return here, so each frame is
                // sent once; if two steps fall within one frame's duration, only the first sends.
                return;
            }
            previousFrame = frameData.Frame;

            // The frame number and time sent are the file's own values, not derived from the step.
            float dataTime = frameData.Time;
            int frameNumber = frameData.Frame;

            var frameDataDict = frameData.FrameBoneTransformDataDict;
            int boneCount = frameDataDict.Count;
            // Flattens the frame the same way as SendSkeletonDefinition but without parent ids, so
            // there are eight arrays.
            int[] boneIds = new int[boneCount];
            float[] rotX = new float[boneCount];
            float[] rotY = new float[boneCount];
            float[] rotZ = new float[boneCount];
            float[] rotW = new float[boneCount];
            float[] posX = new float[boneCount];
            float[] posY = new float[boneCount];
            float[] posZ = new float[boneCount];
            int index = 0;
            foreach (var frameDataItem in frameDataDict)
            {
                boneIds[index] = frameDataItem.Key;
                if (frameDataItem.Value.IsValidRotationData)
                {
                    rotX[index] = frameDataItem.Value.LocalRotationRaw.x;
                    rotY[index] = frameDataItem.Value.LocalRotationRaw.y;
                    rotZ[index] = frameDataItem.Value.LocalRotationRaw.z;
                    rotW[index] = frameDataItem.Value.LocalRotationRaw.w;
                }
                else
                {
                    rotX[index] = 0;
                    rotY[index] = 0;
                    rotZ[index] = 0;
                    rotW[index] = 1;
                }
                if (frameDataItem.Value.IsValidPositionData)
                {
                    posX[index] = (float)(frameDataItem.Value.LocalPositionRaw.x * ConstBVHSender.POSITION_COEFFICIENT);
                    posY[index] = (float)(frameDataItem.Value.LocalPositionRaw.y * ConstBVHSender.POSITION_COEFFICIENT);
                    posZ[index] = (float)(frameDataItem.Value.LocalPositionRaw.z * ConstBVHSender.POSITION_COEFFICIENT);
                }
                else
                {
                    posX[index] = 0;
                    posY[index] = 0;
                    posZ[index] = 0;
                }
                index++;
            }

            int byteLength;
            IntPtr bytesPointer;
            // Eight allocations, freed right after the call just as in SendSkeletonDefinition.
            IntPtr[] pointers = new IntPtr[8];
            SMF.ConvertFrameDataToBytes(
                ConstBVHSender.DEFAULT_IP_ADDRESS,
                ConstBVHSender.DEFAULT_PORT,
                frameNumber,
                dataTime,
                boneCount,
                pointers[0] = Array2Pointer(boneIds),
                pointers[1] = Array2Pointer(rotX),
                pointers[2] = Array2Pointer(rotY),
                pointers[3] = Array2Pointer(rotZ),
                pointers[4] = Array2Pointer(rotW),
                pointers[5] = Array2Pointer(posX),
                pointers[6] = Array2Pointer(posY),
                pointers[7] = Array2Pointer(posZ),
                out byteLength,
                out bytesPointer
            );
            foreach (IntPtr pointer in pointers) Marshal.FreeCoTaskMem(pointer);
            byte[] bytes = Pointer2Array<byte>(bytesPointer, byteLength);

            if (udpClient != null)
            {
                try
                {
                    udpClient.Send(bytes, bytes.Length);
                }
                catch (SocketException)
                {
                }
                finally
                {
                    if (bytesPointer != IntPtr.Zero)
                    {
                        ReleasePointer(bytesPointer);
                    }
                }
            }
        }

        /// <summary>
        /// Copy unmanaged memory into a managed array
        /// </summary>
        private static T[] Pointer2Array<T>(IntPtr ptr, int length)
        {
            // Reads one element at a time at ptr + i * size; for bytes the size is 1, so a 40-byte
            // packet is read from offsets 0 to 39, and ToInt64 keeps the address arithmetic in 64
            // bits.
            int size = Marshal.SizeOf(typeof(T));
            T[] array = new T[length];
            for (int i = 0; i < length; i++)
            {
                IntPtr elementPointer = new IntPtr(ptr.ToInt64() + i * size);
                array[i] = Marshal.PtrToStructure<T>(elementPointer);
            }
            return array;
        }

        /// <summary>
        /// Copy an int array into unmanaged memory
        /// </summary>
        private static IntPtr Array2Pointer(int[] array)
        {
            // Allocates element size times length, so 20 ints take 80 bytes; the caller owns the
            // block and must free it with Marshal.FreeCoTaskMem.
            IntPtr pointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<int>(array[0]) * array.Length);
            Marshal.Copy(array, 0, pointer, array.Length);
            return pointer;
        }

        /// <summary>
        /// Copy a float array into unmanaged memory
        /// </summary>
        private static IntPtr Array2Pointer(float[] array)
        {
            // Same as the int overload, with 4 bytes per float.
            IntPtr pointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<float>(array[0]) * array.Length);
            Marshal.Copy(array, 0, pointer, array.Length);
            return pointer;
        }

        private static void ReleasePointer(IntPtr ptr)
        {
        }
    }
}
