using UnityEngine;

/// <summary>
/// One of the 24 right-angle rotations. ToByte() is forward.ToByte() * 8 + up.ToByte(), below
/// 64; _quaternion holds the rotation of each such byte and null for the other bytes. The value
/// is kept relative to the identity's byte, so that the default value is the identity.
/// </summary>
public struct RotationInt
{
    const int IDENTITY_BYTE = 5 * 8 + 3;    // forward (code 5) and up (code 3)

    readonly byte bits;

    RotationInt(int rotation_byte)
    {
        bits = (byte)(rotation_byte ^ IDENTITY_BYTE);
    }

    static RotationInt FromForwardUp(UnitVector3Int forward, UnitVector3Int up)
    {
        return new RotationInt(forward.ToByte() * 8 + up.ToByte());
    }

    /// <summary>
    /// The rotation that takes forward to 'forward' and right to 'right'; they must be two
    /// perpendicular steps.
    /// </summary>
    public RotationInt(UnitVector3Int forward, UnitVector3Int right)
        : this(forward.ToByte() * 8 + UnitVector3Int.Cross(forward, right).ToByte())
    {
    }

    public static readonly RotationInt identity = new RotationInt();

    public static readonly Quaternion?[] _quaternion = _MakeQuaternions();

    static Quaternion?[] _MakeQuaternions()
    {
        var result = new Quaternion?[64];
        foreach (var f in UnitVector3Int.steps)
            foreach (var u in UnitVector3Int.steps)
                if (UnitVector3Int.Dot(f, u) == 0)
                    result[f.ToByte() * 8 + u.ToByte()] =
                        Quaternion.LookRotation((Vector3Int)f, (Vector3Int)u);
        return result;
    }

    public byte ToByte()
    {
        return (byte)(bits ^ IDENTITY_BYTE);
    }

    public UnitVector3Int forward { get { return UnitVector3Int.FromByte(ToByte() >> 3); } }
    public UnitVector3Int back { get { return -forward; } }
    public UnitVector3Int up { get { return UnitVector3Int.FromByte(ToByte() & 7); } }
    public UnitVector3Int down { get { return -up; } }
    UnitVector3Int right { get { return UnitVector3Int.Cross(up, forward); } }

    /// <summary>
    /// The nearest of the 24 rotations.
    /// </summary>
    public static RotationInt RoundToInt(Quaternion rotation)
    {
        int best = IDENTITY_BYTE;
        float best_dot = -1;
        for (int i = 0; i < _quaternion.Length; i++)
        {
            if (!_quaternion[i].HasValue)
                continue;
            float dot = Mathf.Abs(Quaternion.Dot(rotation, _quaternion[i].Value));
            if (dot > best_dot)
            {
                best_dot = dot;
                best = i;
            }
        }
        return new RotationInt(best);
    }

    public static RotationInt Inverse(RotationInt r)
    {
        // the transposed matrix: its columns are the rows of r's
        Vector3Int x = r.right, y = r.up, z = r.forward;
        return FromForwardUp(UnitVector3Int.FromVector(new Vector3Int(x.z, y.z, z.z)),
                             UnitVector3Int.FromVector(new Vector3Int(x.y, y.y, z.y)));
    }

    public static Vector3Int operator *(RotationInt r, Vector3Int v)
    {
        return (Vector3Int)r.right * v.x + (Vector3Int)r.up * v.y + (Vector3Int)r.forward * v.z;
    }

    public static UnitVector3Int operator *(RotationInt r, UnitVector3Int u)
    {
        return UnitVector3Int.FromVector(r * (Vector3Int)u);
    }

    public static RotationInt operator *(RotationInt a, RotationInt b)
    {
        return FromForwardUp(a * b.forward, a * b.up);
    }

    public static implicit operator Quaternion(RotationInt r)
    {
        return _quaternion[r.ToByte()].Value;
    }

    public static bool operator ==(RotationInt a, RotationInt b)
    {
        return a.bits == b.bits;
    }

    public static bool operator !=(RotationInt a, RotationInt b)
    {
        return a.bits != b.bits;
    }

    public override bool Equals(object obj)
    {
        return obj is RotationInt && ((RotationInt)obj).bits == bits;
    }

    public override int GetHashCode()
    {
        return bits;
    }
}
