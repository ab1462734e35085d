/*
 * Supplies the double-precision vector, box and matrix math used to place scene content in world
 * space. Vec3 carries points and directions, Bounds3 is an axis-aligned box with segment and ray
 * tests, and Mat4 is an affine transform. Mat4 keeps sixteen values row by row and acts on column
 * vectors, so in a product a * b the matrix b is applied first; FromTransform builds translate ·
 * rotate · scale on that basis. Each Mat4 factory and operator shown works on an array of its own,
 * so no two matrices share storage. The Bounds3 tests narrow a parameter interval along a line one
 * axis at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SceneMaker
{
    /// <summary>2D point.</summary>
    public readonly struct Vec2
    {
        public double X { get; }
        public double Y { get; }
        public Vec2(double x, double y) { X = x; Y = y; }
        public static Vec2 Zero => new Vec2(0, 0);
    }

    /// <summary>3D point or direction; default is the zero vector.</summary>
    public readonly struct Vec3
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vec3 Zero => new Vec3(0, 0, 0);
        public static Vec3 One => new Vec3(1, 1, 1);

        /// <summary>
        /// Skips the square root; Length is derived from it.
        /// </summary>
        public double LengthSquared => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(LengthSquared);

        /// <summary>Unit vector; a zero vector stays zero.</summary>
        public Vec3 Normalized => Length > 0 ? this * (1.0 / Length) : Zero;

        /// <summary>
        /// Taken per component, so Min of (1,5,2) and (3,0,4) is (1,0,2); FromPoints grows a box
        /// with these.
        /// </summary>
        public static Vec3 Min(Vec3 a, Vec3 b) => new Vec3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        public static Vec3 Max(Vec3 a, Vec3 b) => new Vec3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        /// <summary>
        /// Gives a at t = 0 and b at t = 1; t is not clamped, so values outside 0..1 extrapolate
        /// along the line.
        /// </summary>
        public static Vec3 Lerp(Vec3 a, Vec3 b, double t) => a + (b - a) * t;
        public static double Distance(Vec3 a, Vec3 b) => (a - b).Length;

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 v, double s) => new Vec3(v.X * s, v.Y * s, v.Z * s);
    }

    /// <summary>
    /// Axis-aligned box with segment and ray tests by slab clipping.
    /// </summary>
    public readonly struct Bounds3
    {
        public Vec3 Min { get; }
        public Vec3 Max { get; }

        public Bounds3(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        public static Bounds3 FromPoints(IReadOnlyList<Vec3> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            // An empty list gives a zero-size box at the origin rather than an error, so a mesh
            // with no vertices still gets bounds.
            if (points.Count == 0) return new Bounds3(Vec3.Zero, Vec3.Zero);

            // Seeding with the first point instead of infinities keeps the box finite whenever
            // there is at least one point.
            var min = points[0];
            var max = points[0];
            for (var i = 1; i < points.Count; i++)
            {
                min = Vec3.Min(min, points[i]);
                max = Vec3.Max(max, points[i]);
            }
            return new Bounds3(min, max);
        }

        /// <summary>
        /// halfExtents is half the size on each axis: center (0,0,0) with (1,2,3) spans -1..1,
        /// -2..2 and -3..3.
        /// </summary>
        public static Bounds3 FromCenter(Vec3 center, Vec3 halfExtents) =>
            new Bounds3(center - halfExtents, center + halfExtents);

        /// <summary>True if the segment from <paramref name="a"/> to <paramref name="b"/> reaches the box.</summary>
        public bool Crosses(Vec3 a, Vec3 b) => Clip(a, b - a, 1.0, out _);

        /// <summary>
        /// Ray parameter of the near end of the hit, or false on a miss.
        /// </summary>
        public bool Hit(Vec3 origin, Vec3 dir, out double at) =>
            Clip(origin, dir, double.PositiveInfinity, out at);

        /// <summary>
        /// Keeps the interval [t0, t1] of t along from + t * delta that lies inside all three
        /// slabs; the segment test caps it at 1 so only the stretch from a to b counts, the ray
        /// test leaves it open. at is the entry parameter, which stays 0 when the start is already
        /// inside.
        /// </summary>
        private bool Clip(Vec3 from, Vec3 delta, double far, out double at)
        {
            double t0 = 0.0;
            double t1 = far;
            at = 0.0;
            // Each axis can only shrink the interval, so once one axis empties it the remaining
            // axes are skipped.
            if (!Slab(from.X, delta.X, Min.X, Max.X, ref t0, ref t1)) return false;
            if (!Slab(from.Y, delta.Y, Min.Y, Max.Y, ref t0, ref t1)) return false;
            if (!Slab(from.Z, delta.Z, Min.Z, Max.Z, ref t0, ref t1)) return false;
            at = t0;
            return true;
        }

        private static bool Slab(double from, double delta, double lo, double hi, ref double t0, ref double t1)
        {
            // A step this close to zero is taken as parallel to the slab: the interval is left
            // untouched and the line can hit only if its start already lies between lo and hi.
            if (Math.Abs(delta) < 1e-9) return from >= lo && from <= hi;

            // Parameters where the line meets the two planes of this slab; for from 0, delta 2, lo
            // 1, hi 3 they are 0.5 and 1.5.
            var near = (lo - from) / delta;
            var far = (hi - from) / delta;
            // A negative delta meets hi before lo, so the pair is swapped to keep near as the
            // entry.
            if (near > far)
            {
                var swap = near;
                near = far;
                far = swap;
            }
            // Narrowing the running interval; once t0 passes t1 the line leaves one slab before
            // entering another and so misses the box.
            t0 = Math.Max(t0, near);
            t1 = Math.Min(t1, far);
            return t0 <= t1;
        }
    }

    /// <summary>
    /// Rotation quaternion (x, y, z, w).
    /// </summary>
    public readonly struct Quat
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double W { get; }
        public Quat(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
        public static Quat Identity => new Quat(0, 0, 0, 1);
    }

    /// <summary>
    /// Row-major 4x4 affine transform for column vectors, translation in the 4th column.
    /// </summary>
    public readonly struct Mat4
    {
        /// <summary>
        /// Entry (row, col) sits at row * 4 + col.
        /// </summary>
        private readonly double[] _m;

        private Mat4(double[] m)
        {
            _m = m;
        }

        /// <summary>
        /// A new array is built on every access, so Translation can write into it without changing
        /// any other matrix.
        /// </summary>
        public static Mat4 Identity => new Mat4(new[]
        {
            1.0, 0.0, 0.0, 0.0,
            0.0, 1.0, 0.0, 0.0,
            0.0, 0.0, 1.0, 0.0,
            0.0, 0.0, 0.0, 1.0,
        });

        public static Mat4 Translation(Vec3 v)
        {
            var m = Identity._m;
            // Indices 3, 7 and 11 are the last column of the first three rows, where translation
            // sits for column vectors.
            m[3] = v.X; m[7] = v.Y; m[11] = v.Z;
            return new Mat4(m);
        }

        /// <summary>A matrix from sixteen values in row order.</summary>
        public static Mat4 FromRows(IReadOnlyList<double> rows)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            if (rows.Count != 16) throw new ArgumentException("a matrix needs sixteen values", nameof(rows));
            var m = new double[16];
            // Values are copied, so later changes to the list do not reach the matrix.
            for (var i = 0; i < 16; i++) m[i] = rows[i];
            return new Mat4(m);
        }

        /// <summary>A quaternion as a rotation; it is normalized first.</summary>
        public static Mat4 FromQuaternion(double x, double y, double z, double w)
        {
            var length = Math.Sqrt(x * x + y * y + z * z + w * w);
            // A near-zero quaternion has no direction to normalize, so it becomes no rotation;
            // dividing by the length lets a quaternion that is off by a scale factor still give a
            // pure rotation.
            if (length < 1e-12) return Identity;
            x /= length; y /= length; z /= length; w /= length;
            return FromRows(new[]
            {
                1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w), 0,
                2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w), 0,
                2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y), 0,
                0, 0, 0, 1,
            });
        }

        public static Mat4 RotationDegrees(Vec3 degrees)
        {
            var rx = RotationX(DegToRad(degrees.X));
            var ry = RotationY(DegToRad(degrees.Y));
            var rz = RotationZ(DegToRad(degrees.Z));
            // With column vectors the rightmost factor acts first, so a point turns about X, then
            // Y, then Z.
            return rz * ry * rx; // apply X, then Y, then Z
        }

        /// <summary>
        /// Scale sits on the diagonal. Under FromTransform's T · R · S, a scale of 2, a Y rotation
        /// of 90 degrees and a position of (1,0,0) take local (1,0,0) to (2,0,0), then (0,0,-2),
        /// then (1,0,-2).
        /// </summary>
        public static Mat4 Scale(Vec3 v) => new Mat4(new[]
        {
            v.X, 0, 0, 0,
            0, v.Y, 0, 0,
            0, 0, v.Z, 0,
            0, 0, 0, 1,
        });

        /// <summary>
        /// local = T · R · S.
        /// </summary>
        public static Mat4 FromTransform(TransformDef transform) =>
            Translation(transform.Position) * RotationDegrees(transform.Rotation) * Scale(transform.Scale);

        /// <summary>Transform a point (w = 1).</summary>
        public Vec3 TransformPoint(Vec3 p)
        {
            // Only the top three rows are read, so the bottom row is taken as 0 0 0 1 and no
            // perspective divide happens.
            var m = _m;
            return new Vec3(
                m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        /// <summary>Transform a direction (w = 0).</summary>
        public Vec3 TransformDirection(Vec3 d)
        {
            // The translation column is left out, so a direction is rotated and scaled but not
            // moved.
            var m = _m;
            return new Vec3(
                m[0] * d.X + m[1] * d.Y + m[2] * d.Z,
                m[4] * d.X + m[5] * d.Y + m[6] * d.Z,
                m[8] * d.X + m[9] * d.Y + m[10] * d.Z);
        }

        /// <summary>
        /// Matrix product; callers multiply `parent * child`.
        /// </summary>
        public static Mat4 operator *(Mat4 a, Mat4 b)
        {
            // Entry (row, col) is row of a dotted with column of b; since b acts first, parent *
            // child maps a child's local points into the parent's space.
            var result = new double[16];
            for (var row = 0; row < 4; row++)
            {
                for (var col = 0; col < 4; col++)
                {
                    double sum = 0.0;
                    for (var k = 0; k < 4; k++)
                        sum += a[row, k] * b[k, col];
                    result[row * 4 + col] = sum;
                }
            }
            return new Mat4(result);
        }

        /// <summary>Inverse by Gauss-Jordan with partial pivoting; throws when the matrix is singular.</summary>
        public Mat4 Inverted()
        {
            var a = new double[4, 8];
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                {
                    a[r, c] = this[r, c];
                    a[r, c + 4] = r == c ? 1.0 : 0.0;
                }
            }

            for (var col = 0; col < 4; col++)
            {
                // Partial pivoting: of the rows at or below col, the one with the largest entry in
                // this column becomes the pivot, so the division below avoids a tiny divisor.
                var pivot = col;
                for (var r = col + 1; r < 4; r++)
                {
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                }

                // A pivot this small means no remaining row can clear the column, so the matrix is
                // treated as singular.
                if (Math.Abs(a[pivot, col]) < 1e-12)
                    throw new InvalidOperationException("matrix is not invertible");

                if (pivot != col)
                {
                    for (var c = 0; c < 8; c++)
                    {
                        var tmp = a[col, c];
                        a[col, c] = a[pivot, c];
                        a[pivot, c] = tmp;
                    }
                }

                // Dividing the pivot row by its pivot puts a 1 on the diagonal.
                var scale = a[col, col];
                for (var c = 0; c < 8; c++) a[col, c] /= scale;

                // Clears this column in every other row, above and below the pivot, so no back
                // substitution is needed afterwards.
                for (var r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    var factor = a[r, col];
                    for (var c = 0; c < 8; c++) a[r, c] -= factor * a[col, c];
                }
            }

            // The right half now holds the inverse, read out in row order.
            var result = new double[16];
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                    result[r * 4 + c] = a[r, c + 4];
            }
            return new Mat4(result);
        }

        /// <summary>
        /// Row-major read used by the product and the inverse.
        /// </summary>
        public double this[int row, int col] => _m[row * 4 + col];

        /// <summary>
        /// Right-handed rotation about X by r radians: at 90 degrees (0,1,0) goes to (0,0,1).
        /// </summary>
        private static Mat4 RotationX(double r)
        {
            var c = Math.Cos(r);
            var s = Math.Sin(r);
            return new Mat4(new[]
            {
                1.0, 0.0, 0.0, 0.0,
                0.0, c, -s, 0.0,
                0.0, s, c, 0.0,
                0.0, 0.0, 0.0, 1.0,
            });
        }

        /// <summary>
        /// The sign of s sits on the other side from the X and Z matrices, which keeps the rotation
        /// right-handed: at 90 degrees (0,0,1) goes to (1,0,0).
        /// </summary>
        private static Mat4 RotationY(double r)
        {
            var c = Math.Cos(r);
            var s = Math.Sin(r);
            return new Mat4(new[]
            {
                c, 0.0, s, 0.0,
                0.0, 1.0, 0.0, 0.0,
                -s, 0.0, c, 0.0,
                0.0, 0.0, 0.0, 1.0,
            });
        }

        /// <summary>
        /// At 90 degrees (1,0,0) goes to (0,1,0).
        /// </summary>
        private static Mat4 RotationZ(double r)
        {
            var c = Math.Cos(r);
            var s = Math.Sin(r);
            return new Mat4(new[]
            {
                c, -s, 0.0, 0.0,
                s, c, 0.0, 0.0,
                0.0, 0.0, 1.0, 0.0,
                0.0, 0.0, 0.0, 1.0,
            });
        }

        /// <summary>
        /// Converts degrees to radians: 180 gives pi.
        /// </summary>
        private static double DegToRad(double v) => v * Math.PI / 180.0;
    }
}
