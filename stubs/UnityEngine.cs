// Stand-in for the game engine's UnityEngine API: only the math, rectangles and immediate-mode GUI
// state that the mod calls. The GUI records which control has focus so text fields can commit.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        /// <summary>
        /// An empty array throws here, while Unity returns 0.
        /// </summary>
        public static int Min(params int[] values) => values.Min();
        public static float Abs(float f) => Math.Abs(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;

        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public enum EventType
    {
        Layout,
        Repaint,
        MouseDown,
        MouseUp,
        KeyDown
    }

    /// <summary>The input event of the current GUI pass; the host sets it before drawing.</summary>
    public class Event
    {
        public static Event current = new Event();
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition;

        /// <summary>
        /// Unity marks a used event as EventType.Used; this stub has no such value and sets Layout
        /// instead.
        /// </summary>
        public void Use()
        {
            type = EventType.Layout;
        }
    }

    public static class GUI
    {
        private static string nextControlName;
        private static string focusedControl = "";

        /// <summary>Name given to the next control drawn; Widgets reads and clears it.</summary>
        public static string TakeNextControlName()
        {
            string name = nextControlName;
            nextControlName = null;
            return name;
        }

        public static void SetNextControlName(string name) => nextControlName = name;
        public static string GetNameOfFocusedControl() => focusedControl;
        public static void FocusControl(string name) => focusedControl = name ?? "";
    }
}
