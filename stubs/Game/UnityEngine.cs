// Stand-in for the game engine (UnityEngine): only the types and members that the plug-in
// and the stand-in server call. Time is advanced by the stand-in server's frames.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
    }

    // Set by the host once a frame.
    public static class Time
    {
        public static float time;
        public static float realtimeSinceStartup;
    }

    public static class Random
    {
        static readonly System.Random Rng = new System.Random();

        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }

    public class MonoBehaviour
    {
    }

    public sealed class GameObject
    {
        public string name;
        readonly List<MonoBehaviour> _components;

        public GameObject(string name, params MonoBehaviour[] components)
        {
            this.name = name;
            _components = new List<MonoBehaviour>(components);
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in _components)
                if (c is T t) return t;
            return null;
        }
    }
}
