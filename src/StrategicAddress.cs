/*
 * Addresses a coarse grid of 3-unit cells, 86 by 86 horizontally and 12 high, with offsets placing
 * the world origin in cell (43, 6, 43). World positions and tile positions map to a cell by floor
 * division, and a cell maps back to its center point. An int index packs the three coordinates
 * into one value and back.
 */
using UnityEngine;

public struct StrategicAddress
{
    public const int CellSize = 3;
    public const int HalfCellSize = CellSize / 2;
    public const int HorizCells = 86;
    public const int HorizOffset = HorizCells / 2;
    public const int VertCells = 12;
    public const int VertOffset = VertCells / 2;

    public int x;
    public int y;
    public int z;

    public StrategicAddress(int x, int y, int z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    /// <summary>
    /// Floor division keeps negative positions in the right cell: x = -1 gives floor(-1/3) = -1,
    /// plus 43 is cell 42, while x = 2.9 gives 43. Results are not clamped to the grid.
    /// </summary>
    public static implicit operator StrategicAddress(Vector3 value)
    {
        return new StrategicAddress(
            OctoberMath.FloorToInt(value.x / CellSize) + HorizOffset,
            OctoberMath.FloorToInt(value.y / CellSize) + VertOffset,
            OctoberMath.FloorToInt(value.z / CellSize) + HorizOffset
            );
    }

    public static implicit operator StrategicAddress(TilePos value)
    {
        // Same mapping for tile coordinates, done in float so negative values floor rather than
        // truncate: tile -1 goes to cell 42.
        return new StrategicAddress(
            OctoberMath.FloorToInt((float)value.x / (float)CellSize) + HorizOffset,
            OctoberMath.FloorToInt((float)value.y / (float)CellSize) + VertOffset,
            OctoberMath.FloorToInt((float)value.z / (float)CellSize) + HorizOffset
            );
    }

    /// <summary>
    /// Inverse of index using truncating division: 7656 gives y = 1 (7656/7396), remainder 260, z =
    /// 3, x = 2. Invalid's index -7483 also decodes back to (-1, -1, -1).
    /// </summary>
    public static implicit operator StrategicAddress(int value)
    {
        var y = value / (HorizCells * HorizCells);
        value -= y * (HorizCells * HorizCells);
        var z = value / HorizCells;
        value -= z * HorizCells;
        var x = value;
        return new StrategicAddress(x, y, z);
    }

    /// <summary>
    /// Returns the cell's center: cell 42 maps to ((42 - 43) + 0.5) * 3 = -1.5.
    /// </summary>
    public static implicit operator Vector3(StrategicAddress value)
    {
        return new Vector3(
            ((value.x - HorizOffset) + 0.5f) * CellSize,
            ((value.y - VertOffset) + 0.5f) * CellSize,
            ((value.z - HorizOffset) + 0.5f) * CellSize
            );
    }

    public static implicit operator int(StrategicAddress value)
    {
        return value.index;
    }

    public override bool Equals(object obj)
    {
        if (obj == null) {
            return false;
        }

        if (!(obj is StrategicAddress)) {
            return false;
        }
        return this.Equals((StrategicAddress)obj);
    }

    public bool Equals(StrategicAddress other)
    {
        return this.x == other.x && this.y == other.y && this.z == other.z;
    }

    public override int GetHashCode()
    {
        // Multiply-xor mix of the three coordinates, so equal addresses hash alike.
        return ((unchecked(17 * 16777619) ^ this.x.GetHashCode()) * 16777619 ^ this.y.GetHashCode()) * 16777619 ^ this.z.GetHashCode();
    }

    /// <summary>
    /// Y-major layout with 86*86 = 7396 cells per layer: x 2, y 1, z 3 gives 7396 + 258 + 2 = 7656.
    /// </summary>
    public int index { get { return y * (HorizCells * HorizCells) + z * HorizCells + x; } }

    public override string ToString()
    {
        // Prints the TilePos produced from the cell's center, not the cell coordinates.
        var point = (TilePos)((Vector3)this);
        return "(" + point.x + ", " + point.y + ", " + point.z + ")";
    }

    public static StrategicAddress Invalid = new StrategicAddress(-1, -1, -1);
}
