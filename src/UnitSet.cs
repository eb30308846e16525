/// <summary>
/// A set of unit steps, one bit for each UnitVector3Int.ToByte().
/// </summary>
public struct UnitSet
{
    readonly byte bits;

    UnitSet(byte bits)
    {
        this.bits = bits;
    }

    public UnitSet(UnitVector3Int step)
    {
        bits = (byte)(1 << step.ToByte());
    }

    public bool Contains(UnitVector3Int step)
    {
        return (bits & (1 << step.ToByte())) != 0;
    }

    /// <summary>
    /// More than one step in the set.
    /// </summary>
    public bool Multiple()
    {
        return (bits & (bits - 1)) != 0;
    }

    public static UnitSet operator |(UnitSet a, UnitSet b)
    {
        return new UnitSet((byte)(a.bits | b.bits));
    }
}
