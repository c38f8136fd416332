// Stands in for the Unity engine, which is not on these machines: only the members that the
// project's scripts call. The host (examples/UnityHost) does the engine's part.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Empty here. A script's Start and Update run only when the host invokes them by reflection,
    /// while Unity calls them itself. Unity also warns against creating a MonoBehaviour with new,
    /// which the host and tests do here.
    /// </summary>
    public class MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public class Transform
    {
    }

    public class HumanBone
    {
    }

    public class CanvasGroup
    {
        public bool interactable = true;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>
        /// Rotation of angle degrees about axis.
        /// </summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double length = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            if (length == 0) return identity;
            double half = angle * Math.PI / 360;
            double s = Math.Sin(half) / length;
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
        }

        /// <summary>
        /// Hamilton product: rotating by the result is rotating by rhs, then by lhs.
        /// </summary>
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }
    }

    /// <summary>
    /// The host sets and advances these, as the engine's loop does.
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// These are plain writable fields that start at 0. In Unity, frameCount and deltaTime are
        /// read-only properties that the engine updates each frame.
        /// </summary>
        public static int frameCount;
        public static float deltaTime;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// Settings kept in memory; Save writes them to one file beside the program, which the next
    /// run reads back.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        static readonly Dictionary<string, string> Values = Load();

        static Dictionary<string, string> Load()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(FilePath))
            {
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0) values[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
            return values;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return Values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return Values.TryGetValue(key, out var value) && int.TryParse(value, out var number) ? number : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value.ToString();
        }

        /// <summary>
        /// Only an explicit Save writes the file here. Unity also writes its preferences when the
        /// application quits, to a platform store such as the registry on Windows.
        /// </summary>
        public static void Save()
        {
            var lines = new List<string>();
            foreach (var pair in Values) lines.Add(pair.Key + "=" + pair.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        event UnityAction Listeners;

        public void AddListener(UnityAction call) => Listeners += call;
        public void RemoveListener(UnityAction call) => Listeners -= call;
        public void Invoke() => Listeners?.Invoke();
    }

    public class UnityEvent<T0>
    {
        event UnityAction<T0> Listeners;

        public void AddListener(UnityAction<T0> call) => Listeners += call;
        public void RemoveListener(UnityAction<T0> call) => Listeners -= call;
        public void Invoke(T0 arg0) => Listeners?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Text
    {
        public string text = "";
    }

    public class Button
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class InputField
    {
        string currentText = "";

        public UnityEvent<string> onValueChanged = new UnityEvent<string>();

        /// <summary>
        /// Setting a text that differs from the current one raises onValueChanged with it.
        /// </summary>
        public string text
        {
            get => currentText;
            set
            {
                if (value == currentText) return;
                currentText = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
