/*
 * Pairs a kingdom with a title type. Two titles are equal only when both match, and None is the
 * default with a null kingdom and the default type.
 */
using System;

public struct PawnTitle : IEquatable<PawnTitle>
{
	public static PawnTitle None = default;

	public Kingdom kingdom;
	public PawnTitleType type;

	public PawnTitle(Kingdom kingdom, PawnTitleType type)
	{
		this.kingdom = kingdom;
		this.type = type;
	}

	public static bool operator ==(PawnTitle lhs, PawnTitle rhs)
	{
		return lhs.kingdom == rhs.kingdom && lhs.type == rhs.type;
	}

	public static bool operator !=(PawnTitle lhs, PawnTitle rhs)
	{
		return lhs.kingdom != rhs.kingdom || lhs.type != rhs.type;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;

		if (!(obj is PawnTitle))
			return false;

		return Equals((PawnTitle)obj);
	}

	public bool Equals(PawnTitle other)
	{
		return this == other;
	}
}
