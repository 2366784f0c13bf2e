/*
 * Defines integer coordinate types for a tile grid and a rotation type that stores its angles in
 * tenths of a degree. TilePos holds signed tile coordinates centred on zero. TileIndex shifts them
 * by (128, 16, 128) into non-negative values and flattens them to a single int, and
 * TopDownTileIndex does the same without the vertical axis. QtrTilePos doubles x and z so that
 * each tile holds a 2x2 set of sub-cells, and CornerPos names integer lattice corners. The types
 * convert to and from each other, and most to and from Vector3, through implicit operators.
 * Rotator rounds each angle to tenths and converts through Quaternion for interpolation and
 * composition.
 */
using UnityEngine;

// Used for local tile coordinates
public struct TileIndex : System.IEquatable<TileIndex> {
    /// <summary>
    /// Each field is a TilePos coordinate plus 128, 16 or 128, so an in-bounds value runs 0..256 on
    /// x and z and 0..32 on y.
    /// </summary>
    public int ix, iy, iz;

    /// <summary>
    /// Its flat index is 128 * 8481 + 128 * 33 + 16 = 1089808, where 8481 = 257 * 33.
    /// </summary>
    public static TileIndex Zero = new TileIndex(128, 16, 128);             // Origin - (0, 0, 0)
    public static TileIndex Invalid = new TileIndex(int.MinValue, int.MinValue, int.MinValue);
    /// <summary>
    /// Step values are offsets for + and ClampedAdd; converting one to TilePos subtracts the
    /// origin, so StepXPos would become (-127, -16, -128).
    /// </summary>
    public static TileIndex StepXPos = new TileIndex(1,  0,  0);
    public static TileIndex StepXNeg = new TileIndex(-1, 0,  0);
    public static TileIndex StepZPos = new TileIndex(0,  0,  1);
    public static TileIndex StepZNeg = new TileIndex(0,  0, -1);
    public static TileIndex StepYPos = new TileIndex(0, 1,  0);
    public static TileIndex StepYNeg = new TileIndex(0, -1, 0);
    public static TileIndex StepXPosZPos = new TileIndex(1, 0,  1);
    public static TileIndex StepXPosZNeg = new TileIndex(1, 0, -1);
    public static TileIndex StepXNegZPos = new TileIndex(-1, 0,  1);
    public static TileIndex StepXNegZNeg = new TileIndex(-1, 0, -1);

    /// <summary>
    /// Index counts per axis (the exclusive limits of IsInBounds and the strides of index), and
    /// the number of indices in all: 257 * 33 * 257.
    /// </summary>
    public const int IxCount = 257;
    public const int IyCount = 33;
    public const int IzCount = 257;
    /// <summary>
    /// 257 * 33 * 257 = 2179617, so an in-bounds index lies in 0..2179616.
    /// </summary>
    public const int IndexCount = IxCount * IyCount * IzCount;

    // These are all local tile positions (ie. world indexing - 128x16x128 offset)
    public TileIndex(int ix, int iy, int iz)
    {
        this.ix = ix;
        this.iy = iy;
        this.iz = iz;
    }

    // Local tile positions
    public static implicit operator TileIndex(TilePos value)
    {
        // Example: TilePos (-3, 2, 5) becomes TileIndex (125, 18, 133); the reverse conversion
        // below subtracts the same offsets, so the two round-trip exactly.
        return new TileIndex(value.x + 128, value.y + 16, value.z + 128);
    }
    public static implicit operator TilePos (TileIndex value)
    {
        return new TilePos(value.ix - 128, value.iy - 16, value.iz - 128);
    }
    /// <summary>
    /// The implicit int is the flat index, so a TileIndex can be used directly as an int array
    /// subscript.
    /// </summary>
    public static implicit operator int(TileIndex value)
    {
        return value.index;
    }

    /// <summary>
    /// Clamps each summed axis to the range IsInBounds accepts, so the result always passes it;
    /// (256, 32, 0) plus (1, 1, -1) stays (256, 32, 0).
    /// </summary>
    public TileIndex ClampedAdd(TileIndex rhs)
    {
        return new TileIndex(Mathf.Clamp(ix + rhs.ix, 0, 256), Mathf.Clamp(iy + rhs.iy, 0, 32), Mathf.Clamp(iz + rhs.iz, 0, 256));
    }
    public static TileIndex operator +(TileIndex lhs, TileIndex rhs) { return new TileIndex(lhs.ix + rhs.ix, lhs.iy + rhs.iy, lhs.iz + rhs.iz); }
    /// <summary>
    /// Scales an offset, e.g. 3 * StepXPosZNeg gives (3, 0, -3).
    /// </summary>
    public static TileIndex operator *(int lhs, TileIndex rhs) { return new TileIndex(lhs * rhs.ix, lhs * rhs.iy, lhs * rhs.iz); }
    public static TileIndex operator -(TileIndex lhs, TileIndex rhs) { return new TileIndex(lhs.ix - rhs.ix, lhs.iy - rhs.iy, lhs.iz - rhs.iz); }
    public static TileIndex operator -(TileIndex index) { return new TileIndex(-index.ix, -index.iy, -index.iz); }
    public static bool operator ==(TileIndex lhs, TileIndex rhs) { return lhs.ix == rhs.ix && lhs.iy == rhs.iy && lhs.iz == rhs.iz; }
    public static bool operator !=(TileIndex lhs, TileIndex rhs) { return lhs.ix != rhs.ix || lhs.iy != rhs.iy || lhs.iz != rhs.iz; }

    public float magnitude
    {
        // Length in index units; useful on offsets, while on a position it measures from index (0,
        // 0, 0) rather than from Zero.
        get { return Mathf.Sqrt(ix * ix + iy * iy + iz * iz); }
    }

    public int index
    {
        // iy varies fastest, then iz, then ix: one step in y adds 1, in z adds 33, in x adds 8481.
        // Only in-bounds values map one-to-one; (0, 33, 0) gives the same 33 as (0, 0, 1).
        get { return ix * 257 * 33 + iz * 33 + iy; }
    }

    public override bool Equals(object obj)
    {
        // Null and boxed values of other types return false before the unboxing cast is reached.
        if (obj == null) return false;
        if (!(obj is TileIndex)) return false;
        return Equals((TileIndex)obj);
    }
    public bool Equals(TileIndex other)
    {
        return ix == other.ix && iy == other.iy && iz == other.iz;
    }

    public int Dot(TileIndex other)
    {
        return ix * other.ix + iy * other.iy + iz * other.iz;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Each component is mixed as (hash * 16777619) ^ value, since * binds tighter than ^;
            // unchecked lets the product wrap instead of throwing in a checked build.
            int hash = 17;
            hash = hash * 16777619 ^ ix.GetHashCode();
            hash = hash * 16777619 ^ iy.GetHashCode();
            hash = hash * 16777619 ^ iz.GetHashCode();
            return hash;
        }
    }
    public override string ToString()
    {
        return "[" + ix + ", " + iy + ", " + iz + "]";
    }

    /// <summary>
    /// Accepts 0..256 on x and z and 0..32 on y, the same ranges ClampedAdd clamps to.
    /// </summary>
    public bool IsInBounds()
    {
        if (ix < 0) return false;
        if (ix >= 257) return false;
        if (iz < 0) return false;
        if (iz >= 257) return false;
        if (iy < 0) return false;
        if (iy >= 33) return false;
        return true;
    }

}

// Used for global tile coordinates
public struct TopDownTileIndex : System.IEquatable<TopDownTileIndex> {
    /// <summary>
    /// The x and z of TileIndex with the vertical axis dropped, using the same +128 offsets.
    /// </summary>
    public int ix, iz;

    /// <summary>
    /// Its flat index is 128 * 257 + 128 = 33024.
    /// </summary>
    public static TopDownTileIndex Zero = new TopDownTileIndex(128, 128);             // Origin - (0, 0, 0)
    public static TopDownTileIndex Invalid = new TopDownTileIndex(int.MinValue, int.MinValue);
    public static TopDownTileIndex StepXPos = new TopDownTileIndex(1,  0);
    public static TopDownTileIndex StepXNeg = new TopDownTileIndex(-1, 0);
    public static TopDownTileIndex StepZPos = new TopDownTileIndex(0,  1);
    public static TopDownTileIndex StepZNeg = new TopDownTileIndex(0, -1);
    public static TopDownTileIndex StepXPosZPos = new TopDownTileIndex(1, 1);
    public static TopDownTileIndex StepXPosZNeg = new TopDownTileIndex(1, -1);
    public static TopDownTileIndex StepXNegZPos = new TopDownTileIndex(-1, 1);
    public static TopDownTileIndex StepXNegZNeg = new TopDownTileIndex(-1, -1);

    // These are all local tile positions (ie. world indexing - 128x16x128 offset)
    public TopDownTileIndex(int ix, int iz)
    {
        this.ix = ix;
        this.iz = iz;
    }

    // Local tile positions
    public static implicit operator TopDownTileIndex(TilePos value)
    {
        // value.y is discarded.
        return new TopDownTileIndex(value.x + 128, value.z + 128);
    }
    public static implicit operator TopDownTileIndex(TileIndex value)
    {
        // Copies ix and iz unchanged, since both types share the same x and z offsets; iy is lost.
        return new TopDownTileIndex(value.ix, value.iz);
    }
    public static implicit operator TilePos (TopDownTileIndex value)
    {
        // y comes back as 0, so TilePos (4, 7, -2) goes to (132, 126) and returns as (4, 0, -2).
        return new TilePos(value.ix - 128, 0, value.iz - 128);
    }
    public static implicit operator int(TopDownTileIndex value)
    {
        return value.index;
    }

    public TopDownTileIndex ClampedAdd(TopDownTileIndex rhs)
    {
        // Clamps both axes to 0..256, the range IsInBounds accepts.
        return new TopDownTileIndex(Mathf.Clamp(ix + rhs.ix, 0, 256), Mathf.Clamp(iz + rhs.iz, 0, 256));
    }
    public static TopDownTileIndex operator +(TopDownTileIndex lhs, TopDownTileIndex rhs) { return new TopDownTileIndex(lhs.ix + rhs.ix, lhs.iz + rhs.iz); }
    public static TopDownTileIndex operator *(int lhs, TopDownTileIndex rhs) { return new TopDownTileIndex(lhs * rhs.ix, lhs * rhs.iz); }
    public static TopDownTileIndex operator -(TopDownTileIndex lhs, TopDownTileIndex rhs) { return new TopDownTileIndex(lhs.ix - rhs.ix, lhs.iz - rhs.iz); }
    public static TopDownTileIndex operator -(TopDownTileIndex index) { return new TopDownTileIndex(-index.ix, -index.iz); }
    public static bool operator ==(TopDownTileIndex lhs, TopDownTileIndex rhs) { return lhs.ix == rhs.ix && lhs.iz == rhs.iz; }
    public static bool operator !=(TopDownTileIndex lhs, TopDownTileIndex rhs) { return lhs.ix != rhs.ix || lhs.iz != rhs.iz; }

    public float magnitude
    {
        get { return Mathf.Sqrt(ix * ix + iz * iz); }
    }

    public int index
    {
        // iz varies fastest; 257 * 257 = 66049 slots, so an in-bounds index lies in 0..66048.
        get { return ix * 257 + iz; }
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (!(obj is TopDownTileIndex)) return false;
        return Equals((TopDownTileIndex)obj);
    }
    public bool Equals(TopDownTileIndex other)
    {
        return ix == other.ix && iz == other.iz;
    }

    public int Dot(TopDownTileIndex other)
    {
        return ix * other.ix + iz * other.iz;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Same multiply-then-XOR mixing as TileIndex, over two components.
            int hash = 17;
            hash = hash * 16777619 ^ ix.GetHashCode();
            hash = hash * 16777619 ^ iz.GetHashCode();
            return hash;
        }
    }
    public override string ToString()
    {
        return "[" + ix + ", " + iz + "]";
    }

    public bool IsInBounds()
    {
        if (ix < 0) return false;
        if (ix >= 257) return false;
        if (iz < 0) return false;
        if (iz >= 257) return false;
        return true;
    }

}

/// <summary>
/// Angles are kept as whole tenths of a degree, so == compares exact integers: 45.04 and 44.96 both
/// store 450.
/// </summary>
public struct Rotator
{
    /// <summary>
    /// Yaw, pitch and roll in tenths of a degree.
    /// </summary>
    int yaw10, pitch10, roll10;

    public static Rotator Zero = new Rotator(0.0f, 0.0f, 0.0f);

    public float yaw
    {
        get { return yaw10 / 10.0f; }
        // The setter rounds but skips NormalizeAngle, so assigning 370 stores 3700 and reads back
        // 370.0 until an operator or constructor renormalizes it.
        set { yaw10 = Mathf.RoundToInt(value * 10.0f); }
    }
    public int iyaw
    {
        // Integer division truncates toward zero: 45.7 stored as 457 gives 45, and -0.5 stored as
        // -5 gives 0.
        get { return yaw10 / 10; }
    }
    public float pitch
    {
        get { return pitch10 / 10.0f; }
        set { pitch10 = Mathf.RoundToInt(value * 10.0f); }
    }
    public int ipitch
    {
        get { return pitch10 / 10; }
    }
    public float roll
    {
        get { return roll10 / 10.0f; }
        set { roll10 = Mathf.RoundToInt(value * 10.0f); }
    }
    public int iroll
    {
        get { return roll10 / 10; }
    }

    public static float NormalizeAngle(float angle)
    {
        // Adds or removes whole turns until the angle lies in [0, 360]; 360 itself is kept since
        // only values above it are reduced. Examples: 725 → 365 → 5, and -30 → 330. The loop steps
        // one turn at a time, so large magnitudes take many iterations.
        while (true)
        {
            if (angle > 360.0f)
                angle -= 360.0f;
            else if (angle < 0.0f)
                angle += 360.0f;
            else
                break;
        }

        return angle;
    }

    public Rotator(float yaw, float pitch = 0.0f, float roll = 0.0f)
    {
        // Normalizes before rounding, so 359.96 becomes 3600 tenths (360.0) rather than wrapping
        // to 0.
        this.yaw10 = Mathf.RoundToInt(NormalizeAngle(yaw) * 10.0f);
        this.pitch10 = Mathf.RoundToInt(NormalizeAngle(pitch) * 10.0f);
        this.roll10 = Mathf.RoundToInt(NormalizeAngle(roll) * 10.0f);
    }

    public Rotator(Vector3 angles)
    {
        // Follows Unity's Euler layout, y is yaw, x pitch and z roll; the components are rounded
        // but not passed through NormalizeAngle.
        this.yaw10 = Mathf.RoundToInt(angles.y * 10.0f);
        this.pitch10 = Mathf.RoundToInt(angles.x * 10.0f);
        this.roll10 = Mathf.RoundToInt(angles.z * 10.0f);
    }
    public Rotator(Quaternion quat)
    {
        var euler = quat.eulerAngles;
        // Reads the quaternion's Euler angles and maps them the same way as the Vector3
        // constructor.
        this.yaw10 = Mathf.RoundToInt(euler.y * 10.0f);
        this.pitch10 = Mathf.RoundToInt(euler.x * 10.0f);
        this.roll10 = Mathf.RoundToInt(euler.z * 10.0f);
    }
    public static implicit operator Rotator(Quaternion quat)
    {
        return new Rotator(quat);
    }

    public static implicit operator Quaternion(Rotator rot)
    {
        // Quaternion.Euler takes (x, y, z), so pitch goes first and yaw second, mirroring the
        // constructors.
        return Quaternion.Euler(rot.pitch10 * 0.1f, rot.yaw10 * 0.1f, rot.roll10 * 0.1f);
    }

    public Rotator Lerp(Rotator to, float t)
    {
        // Both operands convert to Quaternion and interpolate there; the result converts back
        // through the Quaternion constructor, so it is rounded to tenths again.
        return Quaternion.Lerp(this, to, t);
    }
    public Rotator RotateTowards(Rotator to, float rate)
    {
        // rate is the most degrees the rotation may turn in this call; the result is rounded back
        // to tenths like Lerp's.
        return Quaternion.RotateTowards(this, to, rate);
    }

    /// <summary>
    /// Rotates the unit axes by the quaternion form; with yaw 90 the forward vector points along
    /// +x.
    /// </summary>
    public Vector3 forward { get { return this * Vector3.forward; } }
    public Vector3 right { get { return this * Vector3.right; } }
    public Vector3 up { get { return this * Vector3.up; } }
    public Rotator inverse { get { return Quaternion.Inverse(this); } }

    public Rotator WithYaw(float yaw)
    {
        // pitch and roll are kept but pass again through the normalizing constructor along with
        // the new yaw.
        return new Rotator(yaw, pitch10 * 0.1f, roll10 * 0.1f);
    }

    /// <summary>
    /// Compares exact tenths, so a setter-assigned yaw of 370 and a constructed yaw of 10 are
    /// unequal although they face the same way.
    /// </summary>
    public static bool operator ==(Rotator lhs, Rotator rhs) { return lhs.yaw10 == rhs.yaw10 && lhs.roll10 == rhs.roll10 && lhs.pitch10 == rhs.pitch10; }
    public static bool operator !=(Rotator lhs, Rotator rhs) { return lhs.yaw10 != rhs.yaw10 || lhs.roll10 != rhs.roll10 || lhs.pitch10 != rhs.pitch10; }

    /// <summary>
    /// Adds Euler components, not rotations, then renormalizes: yaw 350 + yaw 20 gives 3700 tenths,
    /// 370.0, normalized to 10.0.
    /// </summary>
    public static Rotator operator +(Rotator lhs, Rotator rhs) { return new Rotator((lhs.yaw10 + rhs.yaw10) * 0.1f, (lhs.pitch10 + rhs.pitch10) * 0.1f, (lhs.roll10 + rhs.roll10) * 0.1f); }
    /// <summary>
    /// Component-wise as well: yaw 10 - yaw 20 gives -10, normalized to 350.
    /// </summary>
    public static Rotator operator -(Rotator lhs, Rotator rhs) { return new Rotator((lhs.yaw10 - rhs.yaw10) * 0.1f, (lhs.pitch10 - rhs.pitch10) * 0.1f, (lhs.roll10 - rhs.roll10) * 0.1f); }
    /// <summary>
    /// Scales each angle before renormalizing: yaw 90 * 1.5 gives 135, and yaw 300 * 2 gives 600,
    /// normalized to 240.
    /// </summary>
    public static Rotator operator *(Rotator lhs, float rhs) { return new Rotator(lhs.yaw10 * rhs * 0.1f, lhs.pitch10 * rhs * 0.1f, lhs.roll10 * rhs * 0.1f); }
    public static Vector3 operator *(Rotator lhs, Vector3 rhs) { return (Quaternion)lhs * rhs; }
    /// <summary>
    /// These compose true rotations through Quaternion multiplication, where the right operand is
    /// applied first, so order matters; the result is rounded to tenths again.
    /// </summary>
    public static Rotator operator *(Quaternion lhs, Rotator rhs) { return lhs * (Quaternion)rhs; }
    public static Rotator operator *(Rotator lhs, Rotator rhs) { return (Quaternion)lhs * (Quaternion)rhs; }
    public static Rotator operator *(Rotator lhs, Quaternion rhs) { return (Quaternion)lhs * rhs; }
}

public struct TilePos : System.IEquatable<TilePos> {
    /// <summary>
    /// Signed tile coordinates centred on zero; TileIndex adds (128, 16, 128) to reach non-negative
    /// values.
    /// </summary>
    public int x, y, z;

    // Common values
    public static TilePos Zero = new TilePos(0, 0, 0);
    /// <summary>
    /// Fails IsInBounds on every axis.
    /// </summary>
    public static TilePos Invalid = new TilePos(int.MinValue, int.MinValue, int.MinValue);

    /// <summary>
    /// Exclusive limits of IsInBounds on each axis.
    /// </summary>
    public const int MinX = -128;
    public const int MaxX = 128;
    public const int MinY = -16;
    public const int MaxY = 16;
    public const int MinZ = -128;
    public const int MaxZ = 128;

    // Directional aliases
    public static TilePos StepXPos = new TilePos(1,  0,  0);
    public static TilePos StepXNeg = new TilePos(-1, 0,  0);
    public static TilePos StepZPos = new TilePos(0,  0,  1);
    public static TilePos StepZNeg = new TilePos(0,  0, -1);
    public static TilePos StepYPos = new TilePos(0, 1,  0);
    public static TilePos StepYNeg = new TilePos(0, -1, 0);

    public static TilePos StepXPosZPos = new TilePos(1, 0,  1);
    public static TilePos StepXPosZNeg = new TilePos(1, 0, -1);
    public static TilePos StepXNegZPos = new TilePos(-1, 0,  1);
    public static TilePos StepXNegZNeg = new TilePos(-1, 0, -1);

    public TilePos(int x, int y, int z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static implicit operator TilePos(Vector3 value)
    {
        // Each component goes through OctoberMath.FloorToInt.
        return new TilePos(OctoberMath.FloorToInt(value.x), OctoberMath.FloorToInt(value.y), OctoberMath.FloorToInt(value.z));
    }

    public static implicit operator Vector3(TilePos Value)
    {
        // Gives the centre of the tile on x and z but its base height on y: (3, 2, -4) becomes
        // (3.5, 2, -3.5).
        return new Vector3(Value.x + 0.5f, Value.y, Value.z + 0.5f);
    }

    public static implicit operator TilePos(StepDirection direction)
    {
        // Starts at zero and adds at most one step per axis. The positive flag is tested first, so
        // a value carrying both PosX and NegX moves +1 on x, and a value with no flags gives (0,
        // 0, 0).
        var stepPos = default(TilePos);

        if ((direction & StepDirection.PosX) == StepDirection.PosX)         stepPos += StepXPos;
        else if ((direction & StepDirection.NegX) == StepDirection.NegX)    stepPos += StepXNeg;

        if ((direction & StepDirection.PosZ) == StepDirection.PosZ)         stepPos += StepZPos;
        else if ((direction & StepDirection.NegZ) == StepDirection.NegZ)    stepPos += StepZNeg;

        if ((direction & StepDirection.PosY) == StepDirection.PosY) stepPos += StepYPos;
        else if ((direction & StepDirection.NegY) == StepDirection.NegY) stepPos += StepYNeg;

        return stepPos;
    }

    public TilePos ClampedAdd(TilePos rhs)
    {
        // Adds, then clamps into the IsInBounds range: (127, 0, 0) plus StepXPos stays (127, 0,
        // 0).
        return (this + rhs).Clamped();
    }

    public static TilePos operator +(TilePos lhs, TilePos rhs)
    {
        return new TilePos(lhs.x + rhs.x, lhs.y + rhs.y, lhs.z + rhs.z);
    }

    public static TilePos operator -(TilePos lhs, TilePos rhs)
    {
        return new TilePos(lhs.x - rhs.x, lhs.y - rhs.y, lhs.z - rhs.z);
    }

    public static bool operator ==(TilePos lhs, TilePos rhs)
    {
        // Both operators defer to Equals(TilePos), so the three ways of comparing always agree.
        return lhs.Equals(rhs);
    }

    public static bool operator !=(TilePos lhs, TilePos rhs)
    {
        return !lhs.Equals(rhs);
    }

    public float magnitude
    {
        get{ return Mathf.Sqrt(x * x + y * y + z * z); }
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (!(obj is TilePos)) return false;
        return Equals((TilePos)obj);
    }
    public bool Equals(TilePos other)
    {
        return x == other.x && y == other.y && z == other.z;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = 17;
            // Same multiply-then-XOR mixing as TileIndex.
            hash = hash * 16777619 ^ x.GetHashCode();
            hash = hash * 16777619 ^ y.GetHashCode();
            hash = hash * 16777619 ^ z.GetHashCode();
            return hash;
        }
    }
    public override string ToString()
    {
        return "(" + x + ", " + y  + ", " + z + ")";
    }

    public bool IsInBounds()
    {
        // Both limits are exclusive, so x and z run -127..127 and y runs -15..15.
        if (x <= -128) return false;
        if (x >= 128) return false;
        if (z <= -128) return false;
        if (z >= 128) return false;
        if (y <= -16) return false;
        if (y >= 16) return false;
        return true;
    }

    public TilePos Clamped()
    {
        // Works on a copy and leaves this value unchanged; the clamp ranges equal the IsInBounds
        // ranges, so the result always passes it.
        var p = this;
        p.x = Mathf.Clamp(p.x, -127, 127);
        p.y = Mathf.Clamp(p.y, -15, 15);
        p.z = Mathf.Clamp(p.z, -127, 127);
        return p;
    }
}

public struct QtrTilePos : System.IEquatable<QtrTilePos> {
    /// <summary>
    /// qx and qz count half tiles, so each tile spans two values on x and two on z, four sub-cells
    /// in all; y counts whole tiles.
    /// </summary>
    public int qx, y, qz;

    // Common values
    public static QtrTilePos Zero = new QtrTilePos(0, 0, 0);
    public static QtrTilePos Invalid = new QtrTilePos(int.MinValue, int.MinValue, int.MinValue);

    // Directional aliases
    public static QtrTilePos StepXPos = new QtrTilePos(1, 0, 0);
    public static QtrTilePos StepXNeg = new QtrTilePos(-1, 0, 0);
    public static QtrTilePos StepZPos = new QtrTilePos(0, 0, 1);
    public static QtrTilePos StepZNeg = new QtrTilePos(0, 0, -1);
    public static QtrTilePos StepYPos = new QtrTilePos(0, 1, 0);
    public static QtrTilePos StepYNeg = new QtrTilePos(0, -1, 0);

    public static QtrTilePos StepXPosZPos = new QtrTilePos(1, 0, 1);
    public static QtrTilePos StepXPosZNeg = new QtrTilePos(1, 0, -1);
    public static QtrTilePos StepXNegZPos = new QtrTilePos(-1, 0, 1);
    public static QtrTilePos StepXNegZNeg = new QtrTilePos(-1, 0, -1);

    /// <summary>
    /// The arithmetic shift rounds toward negative infinity, so qx -1 gives tile -1, qx -3 gives -2
    /// and qx 5 gives 2.
    /// </summary>
    public int x { get { return qx >> 1; } }

    public int z { get { return qz >> 1; } }

    public QtrTilePos(int qx, int y, int qz)
    {
        this.qx = qx;
        this.y = y;
        this.qz = qz;
    }

    public QtrTilePos(TilePos tilePos, int qtr)
    {
        // Starts from the tile's qtr 0 sub-cell at doubled coordinates; bit 0 of qtr steps x and
        // bit 1 steps z. TilePos (3, 0, -2) with qtr 3 gives qx 7 and qz -3.
        this = (QtrTilePos)tilePos;
        this.qx += (qtr & 0x01);
        this.qz += (qtr & 0x02) >> 1;
    }

    /// <summary>
    /// Inverse of the constructor, with a range of 0..3: qx 7 and qz -3 both have low bit 1 in
    /// two's complement, giving 1 + 1 * 2 = 3.
    /// </summary>
    public int qtr { get { return (qx & 0x01) + (qz & 0x01) * 2; } }

    public static implicit operator QtrTilePos(Vector3 value)
    {
        // x and z are doubled before OctoberMath.FloorToInt, so they land on a half-tile cell; y
        // is not scaled.
        return new QtrTilePos(OctoberMath.FloorToInt(value.x * 2.0f), OctoberMath.FloorToInt(value.y), OctoberMath.FloorToInt(value.z * 2.0f));
    }

    public static implicit operator QtrTilePos(TilePos value)
    {
        // Maps to the tile's qtr 0 sub-cell.
        return new QtrTilePos(value.x * 2, value.y, value.z * 2);
    }

    public static implicit operator Vector3(QtrTilePos Value)
    {
        // Gives the centre of the sub-cell on x and z and the base height on y; qx 7 gives 3.75.
        return new Vector3(Value.qx * 0.5f + 0.25f, Value.y, Value.qz * 0.5f + 0.25f);
    }

    public static implicit operator TilePos(QtrTilePos Value)
    {
        // Takes the containing tile of qx and qz by arithmetic shift and routes it through a
        // Vector3 into TilePos's conversion from Vector3.
        return (TilePos)(Vector3)new Vector3(Value.qx >> 1, Value.y, Value.qz >> 1);
    }

    public static QtrTilePos operator +(QtrTilePos lhs, QtrTilePos rhs)
    {
        return new QtrTilePos(lhs.qx + rhs.qx, lhs.y + rhs.y, lhs.qz + rhs.qz);
    }
    public static QtrTilePos operator -(QtrTilePos lhs, QtrTilePos rhs) { return new QtrTilePos(lhs.qx - rhs.qx, lhs.y - rhs.y, lhs.qz - rhs.qz); }
    public static bool operator ==(QtrTilePos lhs, QtrTilePos rhs) { return lhs.qx == rhs.qx && lhs.y == rhs.y && lhs.qz == rhs.qz; }
    public static bool operator !=(QtrTilePos lhs, QtrTilePos rhs) { return lhs.qx != rhs.qx || lhs.y != rhs.y || lhs.qz != rhs.qz; }

    public static implicit operator QtrTilePos(StepDirection direction)
    {
        var stepPos = default(QtrTilePos);

        // Same flag rule as TilePos, but a step is one sub-cell (half a tile) on x and z and a
        // full tile on y.
        if ((direction & StepDirection.PosX) == StepDirection.PosX) stepPos += StepXPos;
        else if ((direction & StepDirection.NegX) == StepDirection.NegX) stepPos += StepXNeg;

        if ((direction & StepDirection.PosZ) == StepDirection.PosZ) stepPos += StepZPos;
        else if ((direction & StepDirection.NegZ) == StepDirection.NegZ) stepPos += StepZNeg;

        if ((direction & StepDirection.PosY) == StepDirection.PosY) stepPos += StepYPos;
        else if ((direction & StepDirection.NegY) == StepDirection.NegY) stepPos += StepYNeg;

        return stepPos;
    }

    public float magnitude
    {
        // Measured in tiles: qx and qz are halved, so StepXPosZPos has length sqrt(0.5), about
        // 0.707.
        get { return Mathf.Sqrt(Mathf.Pow(qx * 0.5f, 2f) + y * y + Mathf.Pow(qz * 0.5f, 2f)); }
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (!(obj is QtrTilePos)) return false;
        return Equals((QtrTilePos)obj);
    }
    public bool Equals(QtrTilePos other)
    {
        return qx == other.qx && y == other.y && qz == other.qz;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = 17;
            hash = hash * 16777619 ^ qx.GetHashCode();
            hash = hash * 16777619 ^ y.GetHashCode();
            hash = hash * 16777619 ^ qz.GetHashCode();
            return hash;
        }
    }
    public override string ToString()
    {
        // Prints the sub-cell centres that the Vector3 conversion produces.
        return "(" + (qx * 0.5f + 0.25f) + ", " + y  + ", " + (qz * 0.5f + 0.25f) + ")";
    }

    public bool IsInBounds()
    {
        // Both limits are exclusive and are measured on the containing tile on x and z.
        if (x <= -128) return false;
        // Through the shift, qx and qz from -254 to 255 pass the checks, because -255 >> 1 is -128
        // and 256 >> 1 is 128.
        if (x >= 128) return false;
        if (z <= -128) return false;
        if (z >= 128) return false;
        if (y <= -16) return false;
        if (y >= 16) return false;
        return true;
    }
}

/// <summary>
/// Integer lattice points; unlike TilePos, conversion to Vector3 adds no half-tile offset, and
/// conversion from Vector3 rounds to the nearest integer instead of flooring.
/// </summary>
public struct CornerPos : System.IEquatable<CornerPos>
{
    public int x, y, z;

    public static CornerPos Zero = new CornerPos(0, 0, 0);
    public static CornerPos Invalid = new CornerPos(int.MinValue, int.MinValue, int.MinValue);

    public static CornerPos StepXPos = new CornerPos(1,  0,  0);
    public static CornerPos StepXNeg = new CornerPos(-1, 0,  0);
    public static CornerPos StepZPos = new CornerPos(0,  0,  1);
    public static CornerPos StepZNeg = new CornerPos(0,  0, -1);
    public static CornerPos StepYPos = new CornerPos(0, 1,  0);
    public static CornerPos StepYNeg = new CornerPos(0, -1, 0);

    public CornerPos(int x, int y, int z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    /// <summary>
    /// Copies the components unchanged, so a tile and the corner built from it share the same
    /// numbers.
    /// </summary>
    public CornerPos(TilePos Value) : this(Value.x, Value.y, Value.z)
    {
    }

    public static implicit operator CornerPos(Vector3 Value)
    {
        // Rounds each component to the nearest integer: (2.6, 0.4, -1.7) gives (3, 0, -2).
        return new CornerPos(Mathf.RoundToInt(Value.x), Mathf.RoundToInt(Value.y), Mathf.RoundToInt(Value.z));
    }

    public static implicit operator Vector3(CornerPos Value)
    {
        return new Vector3(Value.x, Value.y, Value.z);
    }

    public static implicit operator TilePos(CornerPos Value)
    {
        return new TilePos(Value.x, Value.y, Value.z);
    }

    public static implicit operator TileIndex(CornerPos Value)
    {
        // Goes through TilePos, so the result gains the (128, 16, 128) offset.
        return (TileIndex)(TilePos)Value;
    }

    public static CornerPos operator +(CornerPos lhs, CornerPos rhs) { return new CornerPos(lhs.x + rhs.x, lhs.y + rhs.y, lhs.z + rhs.z); }
    public static CornerPos operator -(CornerPos lhs, CornerPos rhs) { return new CornerPos(lhs.x - rhs.x, lhs.y - rhs.y, lhs.z - rhs.z); }
    public static bool operator ==(CornerPos lhs, CornerPos rhs) { return lhs.x == rhs.x && lhs.y == rhs.y && lhs.z == rhs.z; }
    public static bool operator !=(CornerPos lhs, CornerPos rhs) { return lhs.x != rhs.x || lhs.y != rhs.y || lhs.z != rhs.z; }

    public float magnitude
    {
        get { return Mathf.Sqrt(x * x + y * y + z * z); }
    }

    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (!(obj is CornerPos)) return false;
        return Equals((CornerPos)obj);
    }
    public bool Equals(CornerPos other)
    {
        return x == other.x && y == other.y && z == other.z;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = 17;
            // Same multiply-then-XOR mixing as TilePos.
            hash = hash * 16777619 ^ x.GetHashCode();
            hash = hash * 16777619 ^ y.GetHashCode();
            hash = hash * 16777619 ^ z.GetHashCode();
            return hash;
        }
    }
    public override string ToString()
    {
        return "(" + x + ", " + y  + ", " + z + ")";
    }
}
