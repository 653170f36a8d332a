// Stand-in for the game's API (Vintagestory.API.MathTools): positions, boxes, vectors and matrix math
// with the members the mod calls. Column-major 4x4 matrices, as the game's own.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos(int x, int y, int z, int dim = 0) { X = x; Y = y; Z = z; dimension = dim; }

        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);

        public bool Equals(BlockPos other) =>
            other is not null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3i
    {
        public int X, Y, Z;
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
    }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new("north", 0, 0, -1), EAST = new("east", 1, 0, 0),
            SOUTH = new("south", 0, 0, 1), WEST = new("west", -1, 0, 0), UP = new("up", 0, 1, 0), DOWN = new("down", 0, -1, 0);

        public string Code { get; }
        public Vec3i Normali { get; }

        BlockFacing(string code, int x, int y, int z) { Code = code; Normali = new Vec3i(x, y, z); }
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
        }

        public Cuboidf Clone() => new Cuboidf(X1, Y1, Z1, X2, Y2, Z2);

        public Cuboidf OffsetCopy(float dx, float dy, float dz) =>
            new Cuboidf(X1 + dx, Y1 + dy, Z1 + dz, X2 + dx, Y2 + dy, Z2 + dz);

        /// <summary>The box around all eight corners turned by the angles (degrees, X then Y then Z) about origin.</summary>
        public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
        {
            var m = Mat4f.RotateXYZ(Mat4f.Create(), degX * GameMath.DEG2RAD, degY * GameMath.DEG2RAD, degZ * GameMath.DEG2RAD);
            var box = new Cuboidf(float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue);
            var turned = new float[3];
            for (int i = 0; i < 8; i++)
            {
                var corner = new[] {
                    ((i & 1) == 0 ? X1 : X2) - (float)origin.X, ((i & 2) == 0 ? Y1 : Y2) - (float)origin.Y,
                    ((i & 4) == 0 ? Z1 : Z2) - (float)origin.Z };
                Mat4f.MulWithVec3(m, corner, turned);
                float x = turned[0] + (float)origin.X, y = turned[1] + (float)origin.Y, z = turned[2] + (float)origin.Z;
                box.X1 = Math.Min(box.X1, x); box.Y1 = Math.Min(box.Y1, y); box.Z1 = Math.Min(box.Z1, z);
                box.X2 = Math.Max(box.X2, x); box.Y2 = Math.Max(box.Y2, y); box.Z2 = Math.Max(box.Z2, z);
            }
            return box;
        }

        public override string ToString() => $"({X1}, {Y1}, {Z1}) - ({X2}, {Y2}, {Z2})";
    }

    public static class GameMath
    {
        public const float PI = MathF.PI, TWOPI = MathF.PI * 2, PIHALF = MathF.PI / 2;
        public const float DEG2RAD = MathF.PI / 180f, RAD2DEG = 180f / MathF.PI;

        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;

        /// <summary>The signed shortest turn from angle a to angle b, in radians.</summary>
        public static float AngleRadDistance(float a, float b)
        {
            float d = (b - a) % TWOPI;
            if (d >= PI) d -= TWOPI;
            if (d < -PI) d += TWOPI;
            return d;
        }

        /// <summary>Rounds up with a chance equal to the fraction, else down.</summary>
        public static int RoundRandom(Random rand, float value)
        {
            int whole = (int)Math.Floor(value);
            return whole + (rand.NextDouble() < value - whole ? 1 : 0);
        }
    }

    public static class Mat4f
    {
        public static float[] Create() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static float[] Translate(float[] output, float[] a, float x, float y, float z)
        {
            if (output != a) Array.Copy(a, output, 16);
            for (int i = 0; i < 4; i++) output[12 + i] = a[i] * x + a[4 + i] * y + a[8 + i] * z + a[12 + i];
            return output;
        }

        // Turns the two columns p and q of a about the remaining axis: p' = p*c + q*s, q' = q*c - p*s.
        static float[] Turn(float[] output, float[] a, float rad, int p, int q)
        {
            float s = MathF.Sin(rad), c = MathF.Cos(rad);
            if (output != a) Array.Copy(a, output, 16);
            for (int i = 0; i < 4; i++)
            {
                float ap = a[p + i], aq = a[q + i];
                output[p + i] = ap * c + aq * s;
                output[q + i] = aq * c - ap * s;
            }
            return output;
        }

        public static float[] RotateX(float[] output, float[] a, float rad) => Turn(output, a, rad, 4, 8);
        public static float[] RotateY(float[] output, float[] a, float rad) => Turn(output, a, rad, 8, 0);
        public static float[] RotateZ(float[] output, float[] a, float rad) => Turn(output, a, rad, 0, 4);

        public static float[] RotateXYZ(float[] matrix, float radX, float radY, float radZ)
        {
            RotateX(matrix, matrix, radX);
            RotateY(matrix, matrix, radY);
            return RotateZ(matrix, matrix, radZ);
        }

        /// <summary>The upper 3x3 of the matrix times the vector.</summary>
        public static void MulWithVec3(float[] matrix, float[] vec, float[] outVal)
        {
            for (int row = 0; row < 3; row++)
                outVal[row] = matrix[row] * vec[0] + matrix[4 + row] * vec[1] + matrix[8 + row] * vec[2];
        }
    }

    public class Matrixf
    {
        public float[] Values = Mat4f.Create();

        public Matrixf Translate(float x, float y, float z) { Mat4f.Translate(Values, Values, x, y, z); return this; }
        public Matrixf RotateY(float rad) { Mat4f.RotateY(Values, Values, rad); return this; }
        public Matrixf RotateZ(float rad) { Mat4f.RotateZ(Values, Values, rad); return this; }
    }
}
