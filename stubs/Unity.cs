/*
 * Stand-in for Unity, not Unity itself: the plain geometry, texture and math types that the mod and
 * the stand-in game use.
 */
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Plain Unity value types and math helpers, with no engine behind them.
    /// </summary>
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

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        }

        public override string ToString()
        {
            // This prints [x,y,width,height] with up to one decimal, unlike Unity's (x:, y:,
            // width:, height:) form with two decimals.
            return string.Format(CultureInfo.InvariantCulture, "[{0:0.#},{1:0.#},{2:0.#},{3:0.#}]", x, y, width, height);
        }
    }

    public class Texture2D
    {
        public readonly string name;

        public Texture2D(string name)
        {
            this.name = name;
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static float Max(float a, float b) => Math.Max(a, b);
    }
}
