// Stand-in for the Unity engine: time, logging, application, screen and GUI (which draws nothing).
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        static double _time;
        static float _deltaTime;

        public static float fixedDeltaTime = 0.02f;
        /// <summary>
        /// Time only moves by fixedDeltaTime per Engine.Step, so time and fixedTime are always
        /// equal and deltaTime is always 0.02, unlike Unity, where Update sees a variable frame
        /// time.
        /// </summary>
        public static float time { get { return (float)_time; } }
        public static float fixedTime { get { return (float)_time; } }
        public static float deltaTime { get { return _deltaTime; } }

        internal static void Advance()
        {
            _time += fixedDeltaTime;
            _deltaTime = fixedDeltaTime;
        }

        internal static void Reset()
        {
            _time = 0;
            _deltaTime = 0;
        }
    }

    /// <summary>
    /// Writes to the console; safe to call from any thread.
    /// </summary>
    public static class Debug
    {
        static readonly object sync = new object();

        public static void Log(object message)
        {
            Write("", message);
        }

        public static void LogWarning(object message)
        {
            Write("Warning: ", message);
        }

        public static void LogError(object message)
        {
            Write("Error: ", message);
        }

        static void Write(string level, object message)
        {
            lock (sync)
            {
                Console.WriteLine(level + message);
            }
        }
    }

    public static class Application
    {
        public static bool isMobilePlatform { get { return false; } }

        /// <summary>
        /// Ends the stand-in's player loop.
        /// </summary>
        public static void Quit()
        {
            Engine.quit = true;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1024 by 768, unlike Unity, which reports the actual screen or window size.
        /// </summary>
        public static int width { get { return 1024; } }
        public static int height { get { return 768; } }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class GUIStyle
    {
        public bool wordWrap;
        public bool richText;
    }

    public static class GUI
    {
        /// <summary>
        /// Nothing is rendered: the label's text goes to the log.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Debug.Log(text);
        }
    }

    public struct LayerMask
    {
        static readonly string[] builtInLayers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(builtInLayers, layerName);
        }
    }

    public static class Random
    {
        static readonly System.Random generator = new System.Random();

        /// <summary>
        /// An int from min (inclusive) to max (exclusive).
        /// </summary>
        public static int Range(int min, int max)
        {
            return generator.Next(min, max);
        }
    }

    public static class Mathf
    {
        public const float Epsilon = float.Epsilon;
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp(t, 0f, 1f);
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static int FloorToInt(float f)
        {
            return (int)Math.Floor(f);
        }

        public static float Cos(float f)
        {
            return (float)Math.Cos(f);
        }

        public static float Sin(float f)
        {
            return (float)Math.Sin(f);
        }
    }
}
