using UnityEngine;

/// <summary>
/// One of the six unit steps along the axes, or zero. ToByte() is below 8, zero included, so
/// arrays of 8 can be indexed by it; zero is 0, which is also the default value.
/// </summary>
public struct UnitVector3Int
{
    readonly byte code;

    static readonly Vector3Int[] VECTORS = new Vector3Int[] {
        Vector3Int.zero, Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down,
        new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1),
    };

    UnitVector3Int(int code)
    {
        this.code = (byte)code;
    }

    public static readonly UnitVector3Int zero = new UnitVector3Int(0);
    public static readonly UnitVector3Int right = new UnitVector3Int(1);
    public static readonly UnitVector3Int left = new UnitVector3Int(2);
    public static readonly UnitVector3Int up = new UnitVector3Int(3);
    public static readonly UnitVector3Int down = new UnitVector3Int(4);
    public static readonly UnitVector3Int forward = new UnitVector3Int(5);
    public static readonly UnitVector3Int back = new UnitVector3Int(6);

    /// <summary>
    /// The six unit steps, without zero.
    /// </summary>
    public static readonly UnitVector3Int[] steps = new UnitVector3Int[] {
        right, left, up, down, forward, back,
    };

    public byte ToByte()
    {
        return code;
    }

    internal static UnitVector3Int FromByte(int code)
    {
        return new UnitVector3Int(code);
    }

    /// <summary>
    /// The vector must be a unit step along an axis, or zero.
    /// </summary>
    internal static UnitVector3Int FromVector(Vector3Int v)
    {
        for (int i = 0; i < VECTORS.Length; i++)
            if (VECTORS[i] == v)
                return new UnitVector3Int(i);
        throw new System.ArgumentException("not a unit step: " + v);
    }

    /// <summary>
    /// The step along the largest coordinate of v, with its sign (x first, then y, then z, on a
    /// tie); zero for zero.
    /// </summary>
    public static UnitVector3Int Closest(Vector3Int v)
    {
        int ax = v.x.AbsoluteValue(), ay = v.y.AbsoluteValue(), az = v.z.AbsoluteValue();
        if (ax == 0 && ay == 0 && az == 0)
            return zero;
        if (ax >= ay && ax >= az)
            return v.x > 0 ? right : left;
        if (ay >= az)
            return v.y > 0 ? up : down;
        return v.z > 0 ? forward : back;
    }

    public static int Dot(UnitVector3Int a, UnitVector3Int b)
    {
        return Vector3IntEx.Dot(a, b);
    }

    /// <summary>
    /// Zero when a and b are parallel.
    /// </summary>
    public static UnitVector3Int Cross(UnitVector3Int a, UnitVector3Int b)
    {
        Vector3Int u = a, v = b;
        return FromVector(new Vector3Int(u.y * v.z - u.z * v.y, u.z * v.x - u.x * v.z, u.x * v.y - u.y * v.x));
    }

    public static implicit operator Vector3Int(UnitVector3Int u)
    {
        return VECTORS[u.code];
    }

    /// <summary>
    /// True for the six steps, false for zero.
    /// </summary>
    public static implicit operator bool(UnitVector3Int u)
    {
        return u.code != 0;
    }

    public static UnitVector3Int operator -(UnitVector3Int u)
    {
        // the codes go in pairs of opposite steps: 1-2, 3-4, 5-6
        if (u.code == 0)
            return u;
        return new UnitVector3Int(((u.code - 1) ^ 1) + 1);
    }

    public static bool operator ==(UnitVector3Int a, UnitVector3Int b)
    {
        return a.code == b.code;
    }

    public static bool operator !=(UnitVector3Int a, UnitVector3Int b)
    {
        return a.code != b.code;
    }

    public override bool Equals(object obj)
    {
        return obj is UnitVector3Int && ((UnitVector3Int)obj).code == code;
    }

    public override int GetHashCode()
    {
        return code;
    }
}
