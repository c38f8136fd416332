/*
 * Runs a round trip once when the component starts: the inspector string TestFrameData is parsed
 * as a mocopi skeleton message into an SMF object and logged as JSON, XML and bytes, then those
 * bytes are parsed back and logged as JSON and XML again so the two dumps can be compared.
 */
using System;
using UnityEngine;

namespace Sony.SMF.DotNet
{
    public class SonyMotionFormatDotNetTest : MonoBehaviour
    {
        public string TestFrameData;

        private void Start()
        {
            Debug.Log("[Object => Bytes] Start test");
            var motionFormat = SonyMotionFormatUtility.ConvertMocopiSkeletonToSMF(TestFrameData);
            var json = SonyMotionFormatUtility.SMFToJson(motionFormat);
            var xml = SonyMotionFormatUtility.SMFToXml(motionFormat);
            Debug.Log($"[Object => Bytes] Converted Json : {Environment.NewLine}{json}");
            Debug.Log($"[Object => Bytes] Converted Xml : {Environment.NewLine}{xml}");

            var bytes = SonyMotionFormatUtility.SMFToBytes(motionFormat);
            Debug.Log($"[Object => Bytes] Bytes size : {bytes.Length}");
            // BitConverter.ToString prints each byte as two hex digits joined by dashes, such as
            // 0A-FF.
            Debug.Log($"[Object => Bytes] Bytes data : {Environment.NewLine}{BitConverter.ToString(bytes)}");

            Debug.Log("[Bytes => Object] Start test");
            var motionFormat2 = SonyMotionFormatUtility.BytesToSMF(bytes);
            json = SonyMotionFormatUtility.SMFToJson(motionFormat2);
            xml = SonyMotionFormatUtility.SMFToXml(motionFormat2);
            Debug.Log($"[Bytes => Object] Converted Json : {Environment.NewLine}{json}");
            Debug.Log($"[Bytes => Object] Converted Xml : {Environment.NewLine}{xml}");
        }
    }
}
