using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mocopi.BVH;
using Mocopi.BVHSender;
using UnityEngine;
using UnityEngine.UI;

namespace UnityHost
{
    /// <summary>
    /// The sender's scene as the engine would load it: one object for every [SerializeField] of the
    /// BVHSender, set by reflection, then Start. Clicks, typing and the update loops go through
    /// the same calls that the engine makes.
    /// </summary>
    public class SenderScene
    {
        public const float STEP_SECONDS = 0.02f;

        static readonly Dictionary<string, string> InputFieldNames = new Dictionary<string, string>
        {
            { "bvh", "inputFieldBVHPath" }, { "ip", "inputFieldIpAddress" }, { "port", "inputFieldPort" }
        };

        public readonly BVHSender Sender = new BVHSender();
        readonly List<FieldInfo> serializedFields;

        public SenderScene()
        {
            serializedFields = typeof(BVHSender).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(field => field.IsDefined(typeof(SerializeField))).ToList();
            foreach (var field in serializedFields)
            {
                object value;
                if (field.FieldType.IsArray)
                {
                    var array = Array.CreateInstance(field.FieldType.GetElementType(), 1);
                    array.SetValue(Activator.CreateInstance(field.FieldType.GetElementType()), 0);
                    value = array;
                }
                else
                {
                    value = Activator.CreateInstance(field.FieldType);
                }
                field.SetValue(Sender, value);
            }
        }

        public T Get<T>(string fieldName)
        {
            return (T)serializedFields.First(field => field.Name == fieldName).GetValue(Sender);
        }

        public BVHPlayer Player => Get<BVHPlayer>("bvhPlayer");

        public void Start()
        {
            Call(Sender, "Start");
        }

        /// <summary>
        /// Types text into the field named bvh, ip or port, one character at a time, over what it
        /// held before.
        /// </summary>
        public void Type(string input, string text)
        {
            var field = Get<InputField>(InputFieldNames[input]);
            field.text = "";
            foreach (char character in text)
            {
                field.text += character;
            }
        }

        public void Click(string buttonName)
        {
            Get<Button>(buttonName).onClick.Invoke();
        }

        /// <summary>
        /// Lets seconds pass in steps of STEP_SECONDS, in real time.
        /// </summary>
        public void Run(double seconds)
        {
            double steps = Math.Round(seconds / STEP_SECONDS);
            for (int step = 0; step < steps; step++)
            {
                Time.deltaTime = STEP_SECONDS;
                Call(Player, "Update");
                Call(Sender, "FixedUpdate");
                Time.frameCount++;
                Thread.Sleep(TimeSpan.FromSeconds(STEP_SECONDS));
            }
        }

        /// <summary>
        /// Does one action of the sender mode: bvh=, ip=, port=, open, toggle or run=.
        /// </summary>
        public void Do(string action)
        {
            string[] parts = action.Split('=', 2);
            if (InputFieldNames.ContainsKey(parts[0]) && parts.Length == 2) Type(parts[0], parts[1]);
            else if (action == "open") Click("buttonOpenFile");
            else if (action == "toggle") Click("buttonSendToggle");
            else if (parts[0] == "run" && parts.Length == 2) Run(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
            else throw new ArgumentException($"Unknown action \"{action}\".");
        }

        /// <summary>
        /// Every label and field text, and whether each group of inputs is interactable.
        /// </summary>
        public string Screen()
        {
            var lines = new List<string>();
            foreach (var field in serializedFields)
            {
                object value = field.GetValue(Sender);
                if (value is Text label) lines.Add($"{field.Name}: {label.text.TrimEnd('\n').Replace("\n", " | ")}");
                else if (value is InputField input) lines.Add($"{field.Name}: {input.text}");
                else if (value is CanvasGroup[] groups) lines.Add($"{field.Name}.interactable: {groups.All(group => group.interactable)}");
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Calls a script's private method by name, as the engine calls Start and its update loops.
        /// </summary>
        public static void Call(object script, string method)
        {
            script.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(script, null);
        }
    }
}
