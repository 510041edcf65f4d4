// Stand-in for the game's TaleWorlds.Library assembly: the vector and matrix types that the
// mission mod uses. Not the game's code.
using System;

namespace TaleWorlds.Library
{
    public struct Vec3
    {
        public float x, y, z;

        public Vec3(float x = 0f, float y = 0f, float z = 0f)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public float X => x;
        public float Y => y;
        public float Z => z;
        public float Length => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vec3 Zero => new Vec3();

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator *(Vec3 a, float f) => new Vec3(a.x * f, a.y * f, a.z * f);

        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    // Side, forward and up axes.
    public struct Mat3
    {
        public Vec3 s, f, u;

        public static Mat3 Identity => new Mat3 { s = new Vec3(1f), f = new Vec3(0f, 1f), u = new Vec3(0f, 0f, 1f) };

        public void RotateAboutSide(float radians)
        {
            float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
            Vec3 oldF = f;
            f = oldF * cos + u * sin;
            u = u * cos + oldF * -sin;
        }
    }

    public struct MatrixFrame
    {
        public Mat3 rotation;
        public Vec3 origin;
    }
}
