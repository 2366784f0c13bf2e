/*
 * Bundles a pawn with the kingdom of its title and that kingdom's ruler, captured when
 * constructed, so later changes to the pawn are not reflected. A Pawn converts to one implicitly.
 * Contexts are equal only when all three references match.
 */
using System;
using UnityEngine;

public struct PawnContext : IEquatable<PawnContext>
{
	public static PawnContext None = default;

	public Pawn pawn { get; private set; }
	public Kingdom kingdom { get; private set; }
	public Pawn ruler { get; private set; }

	public static implicit operator PawnContext(Pawn pawn)
	{
		return new PawnContext(pawn);
	}

	public PawnContext(Pawn pawn)
	{
		this.pawn = pawn;
		// A null pawn yields all-null fields, the same as None.
		this.kingdom = pawn != null ? pawn.title.kingdom : null;
		this.ruler = kingdom != null ? kingdom.ruler : null;
	}

	public PawnContext(Pawn pawn, Kingdom kingdom, Pawn ruler)
	{
		this.pawn = pawn;
		this.kingdom = kingdom;
		this.ruler = ruler;
	}

	/// <summary>
	/// Prefers the ruler and falls back to the pawn when there is no kingdom or ruler.
	/// </summary>
	public Pawn RulerOrPawn()
	{
		if (ruler != null)
		{
			return ruler;
		}
		else
		{
			return pawn;
		}
	}

	public static bool operator==(PawnContext lhs, PawnContext rhs)
	{
		return lhs.pawn == rhs.pawn && lhs.kingdom == rhs.kingdom && lhs.ruler == rhs.ruler;
	}

	public static bool operator!=(PawnContext lhs, PawnContext rhs)
	{
		return lhs.pawn != rhs.pawn || lhs.kingdom != rhs.kingdom || lhs.ruler != rhs.ruler;
	}

	/// <summary>
	/// Only the pawn is compared, so a context equals its pawn whatever its kingdom or ruler.
	/// </summary>
	public static bool operator ==(PawnContext lhs, Pawn rhs)
	{
		return lhs.pawn == rhs;
	}

	public static bool operator !=(PawnContext lhs, Pawn rhs)
	{
		return lhs.pawn != rhs;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;

		if (!(obj is PawnContext))
			return false;

		return Equals((PawnContext)obj);
	}

	public bool Equals(PawnContext other)
	{
		return this == other;
	}
}
