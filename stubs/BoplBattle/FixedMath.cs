// Stand-in for the game's BoplFixedMath: 32.32 fixed-point Fix and the Vec2 vector. Not the game's code.
using System;

namespace BoplFixedMath
{
    public partial struct Fix : IEquatable<Fix>, IComparable<Fix>
    {
        public long m_rawValue;
        const double OneD = 4294967296.0;

        public static Fix FromRaw(long raw) => new Fix { m_rawValue = raw };
        public static readonly Fix Zero = FromRaw(0), One = FromRaw(1L << 32);
        public static readonly Fix Pi = (Fix)Math.PI, PiTimes2 = (Fix)(Math.PI * 2), PiOver2 = (Fix)(Math.PI / 2);
        public static readonly Fix MaxValue = FromRaw(long.MaxValue), MinValue = FromRaw(long.MinValue + 1);

        public static Fix Max(Fix a, Fix b) => a > b ? a : b;
        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Abs(Fix a) => a.m_rawValue < 0 ? -a : a;
        public static Fix Sign(Fix a) => a.m_rawValue > 0 ? One : a.m_rawValue < 0 ? -One : Zero;
        public static Fix Sqrt(Fix a) => a.m_rawValue <= 0 ? Zero : (Fix)Math.Sqrt((double)a);
        public static Fix Sin(Fix a) => (Fix)Math.Sin((double)a);
        public static Fix Cos(Fix a) => (Fix)Math.Cos((double)a);
        public static Fix Atan2(Fix y, Fix x) => (Fix)Math.Atan2((double)y, (double)x);
        public static Fix Clamp(Fix v, Fix min, Fix max) => v < min ? min : v > max ? max : v;
        public static Fix Clamp01(Fix v) => Clamp(v, Zero, One);
        public static Fix Lerp(Fix a, Fix b, Fix t) => a + (b - a) * t;

        public static Fix operator +(Fix a, Fix b) => FromRaw(a.m_rawValue + b.m_rawValue);
        public static Fix operator -(Fix a, Fix b) => FromRaw(a.m_rawValue - b.m_rawValue);
        public static Fix operator -(Fix a) => FromRaw(-a.m_rawValue);
        public static Fix operator *(Fix a, Fix b)
        {
            bool neg = (a.m_rawValue < 0) ^ (b.m_rawValue < 0);
            ulong x = (ulong)Math.Abs(a.m_rawValue), y = (ulong)Math.Abs(b.m_rawValue);
            ulong xh = x >> 32, xl = x & 0xFFFFFFFF, yh = y >> 32, yl = y & 0xFFFFFFFF;
            long r = (long)((xh * yh << 32) + xh * yl + xl * yh + (xl * yl >> 32));
            return FromRaw(neg ? -r : r);
        }
        public static Fix operator /(Fix a, Fix b)
        {
            if (b.m_rawValue == 0) throw new DivideByZeroException();
            decimal q = (decimal)a.m_rawValue * 4294967296m / b.m_rawValue;
            return FromRaw(q >= long.MaxValue ? long.MaxValue : q <= long.MinValue ? long.MinValue : (long)q);
        }
        public static Fix operator %(Fix a, Fix b) => FromRaw(a.m_rawValue % b.m_rawValue);
        public static bool operator ==(Fix a, Fix b) => a.m_rawValue == b.m_rawValue;
        public static bool operator !=(Fix a, Fix b) => a.m_rawValue != b.m_rawValue;
        public static bool operator <(Fix a, Fix b) => a.m_rawValue < b.m_rawValue;
        public static bool operator >(Fix a, Fix b) => a.m_rawValue > b.m_rawValue;
        public static bool operator <=(Fix a, Fix b) => a.m_rawValue <= b.m_rawValue;
        public static bool operator >=(Fix a, Fix b) => a.m_rawValue >= b.m_rawValue;

        public static explicit operator Fix(double d) => FromRaw((long)Math.Round(d * OneD));
        public static explicit operator Fix(float f) => (Fix)(double)f;
        public static implicit operator Fix(long l) => FromRaw(l << 32);
        public static explicit operator double(Fix f) => f.m_rawValue / OneD;
        public static implicit operator float(Fix f) => (float)(f.m_rawValue / OneD);
        public static explicit operator long(Fix f) => f.m_rawValue >> 32;
        public static explicit operator int(Fix f) => (int)(f.m_rawValue >> 32);

        public bool Equals(Fix o) => m_rawValue == o.m_rawValue;
        public override bool Equals(object o) => o is Fix f && Equals(f);
        public override int GetHashCode() => m_rawValue.GetHashCode();
        public int CompareTo(Fix o) => m_rawValue.CompareTo(o.m_rawValue);
        public override string ToString() => ((double)this).ToString("0.####");
    }

    public partial struct Vec2 : IEquatable<Vec2>
    {
        public Fix x, y;
        public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }
        /// <summary>Unit vector at the angle (radians).</summary>
        public Vec2(Fix angle) { x = Fix.Cos(angle); y = Fix.Sin(angle); }

        public static readonly Vec2 zero = new Vec2(Fix.Zero, Fix.Zero), one = new Vec2(Fix.One, Fix.One);
        public static readonly Vec2 up = new Vec2(Fix.Zero, Fix.One), down = new Vec2(Fix.Zero, -Fix.One);
        public static readonly Vec2 right = new Vec2(Fix.One, Fix.Zero), left = new Vec2(-Fix.One, Fix.Zero);

        public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
        public static Fix SqrMagnitude(Vec2 a) => Dot(a, a);
        public static Fix Magnitude(Vec2 a) => Fix.Sqrt(Dot(a, a));
        public static Fix Distance(Vec2 a, Vec2 b) => Magnitude(a - b);
        public static Vec2 NormalizedSafe(Vec2 a) { var m = Magnitude(a); return m == Fix.Zero ? zero : new Vec2(a.x / m, a.y / m); }
        /// <summary>Angle of the vector in radians.</summary>
        public static Fix NormalizedVectorAngle(Vec2 a) => Fix.Atan2(a.y, a.x);
        public static Vec2 ComplexMul(Vec2 a, Vec2 b) => new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x);
        public static Vec2 MulByNegI(Vec2 a) => new Vec2(a.y, -a.x);
        public static Vec2 MulByI(Vec2 a) => new Vec2(-a.y, a.x);

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
        public static Vec2 operator *(Vec2 a, Fix s) => new Vec2(a.x * s, a.y * s);
        public static Vec2 operator *(Fix s, Vec2 a) => new Vec2(a.x * s, a.y * s);
        public static Vec2 operator /(Vec2 a, Fix s) => new Vec2(a.x / s, a.y / s);
        public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

        public static implicit operator UnityEngine.Vector2(Vec2 v) => new UnityEngine.Vector2((float)v.x, (float)v.y);
        public static explicit operator UnityEngine.Vector3(Vec2 v) => new UnityEngine.Vector3((float)v.x, (float)v.y, 0f);
        public static explicit operator Vec2(UnityEngine.Vector2 v) => new Vec2((Fix)v.x, (Fix)v.y);

        public bool Equals(Vec2 o) => this == o;
        public override bool Equals(object o) => o is Vec2 v && this == v;
        public override int GetHashCode() => x.GetHashCode() * 31 + y.GetHashCode();
        public override string ToString() => "(" + x + ", " + y + ")";
    }
}
