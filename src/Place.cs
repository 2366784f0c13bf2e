/*
 * A named location on the map that tracks which parties and pawns are present. Construction
 * registers it with the KingdomManager, and Destroy removes it. AddParty and RemoveParty wrap
 * AddToPlace and RemoveFromPlace for each member. What arrival does depends on the playing flag:
 * while playing, the kingdom's ruler learns the pawn's opinion information. Otherwise present
 * pawns exchange race and kingdom information.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Place : IOctSavePostLoad, ISubject
{
	public List<Party> parties = new List<Party>();

	public List<Pawn> present = new List<Pawn>();

	public Kingdom kingdom;

	string name;

	public Vector3 pos;

	public float diplomacyDistance;

	public Place(Vector3 pos)
	{
		this.pos = pos;
		GenerateName();
		// Random in the range 0 to 50.
		diplomacyDistance = UnityEngine.Random.value * 50f;
		Manager<KingdomManager>.Instance.places.Add(this);
	}

	/// <summary>
	/// The load constructor sets nothing, and PostLoad repairs state after fields are filled.
	/// </summary>
	public Place(OctSaveInitializer initializer)
	{
	}

	public void PostLoad()
	{
		// Saved names beginning with "Place" are regenerated. Pawns destroyed since saving are
		// dropped, iterating backward so RemoveAt keeps indices valid.
		if (name.StartsWith("Place", StringComparison.Ordinal))
		{
			GenerateName();
		}
		for (var i = present.Count - 1; i >= 0; i--)
		{
			if (present[i].destroyed)
			{
				present.RemoveAt(i);
			}
		}
	}

	public void Destroy()
	{
		Manager<KingdomManager>.Instance.places.Remove(this);
	}

	void GenerateName()
	{
		OctDatObject nameObject = Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Places.Generators.Name");
		if (nameObject != null)
		{
			Generator generator;
			// The name stays unset if the generator object is missing or is not a Generator.
			if ((generator = (nameObject.Instance() as Generator)) != null)
			{
				name = generator.Generate();
			}
		}
	}

	public void AddParty(Party party, bool share = true)
	{
		parties.Add(party);
		party.SetPlace(this);
		party.Entered(this);
		if (share)
		{
			Manager<KingdomManager>.Instance.Log("Parties", party.GetLogName() + ": entered " + GetLogName());
		}
		// The party walks to a random point one unit from pos. Its members are then added without
		// teleporting.
		Vector3 a = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
		party.GoTo(pos + a);
		for (var i = party.members.Count - 1; i >= 0; i--)
		{
			AddToPlace(party.members[i], false);
		}
	}

	public void RemoveParty(Party party, bool share = true)
	{
		party.SetPlace(null);
		parties.Remove(party);
		party.Left(this);
		if (share)
		{
			Manager<KingdomManager>.Instance.Log("Parties", party.GetLogName() + ": left " + GetLogName());
		}
		// Only members still recorded at this place are removed, so a member already elsewhere
		// keeps its place.
		foreach (Pawn pawn in party.members)
		{
			if (pawn.place == this)
			{
				RemoveFromPlace(pawn);
			}
		}
	}

	/// <summary>
	/// The pawn is appended without a duplicate check.
	/// </summary>
	public void AddToPlace(Pawn pawn, bool teleport)
	{
		present.Add(pawn);
		pawn.place = this;
		if (playing)
		{
			if (kingdom != null && kingdom.ruler != null)
			{
				Opinion opinion;
				if ((opinion = pawn.GetOpinion(kingdom.ruler)) != null)
				{
					kingdom.ruler.AddInformation(opinion.information);
				}
			}
		}
		else
		{

			// Information goes both ways for every other present pawn. With n pawns already here,
			// that is 4n AddInformation calls.
			foreach (Pawn other in present)
			{
				if (other != pawn)
				{
					other.AddInformation(pawn.raceInfo, null, null);
					other.AddInformation(pawn.kingdomInfo, null, null);
					pawn.AddInformation(other.raceInfo, null, null);
					pawn.AddInformation(other.kingdomInfo, null, null);
				}
			}
		}
		if (pawn.party == null)
		{
			// Pawns without a party settle at a random point half a unit from pos, while the
			// kingdom's ruler goes to pos itself. Party members are left to the party's own
			// movement.
			Vector3 forward = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward * 0.5f;
			if (kingdom != null && pawn == kingdom.ruler)
			{
				forward = Vector3.zero;
			}
			if (teleport)
			{
				pawn.SetPosition(pos + forward);
			}
			else
			{
				pawn.GoTo(pos + forward);
			}
		}
		Manager<KingdomManager>.Instance.Log("Pawns", pawn.GetLogName() + ": arrived at " + GetLogName());
	}

	public void RemoveFromPlace(Pawn pawn)
	{
		pawn.place = null;
		pawn.CloseDeals();
		present.Remove(pawn);
		// While playing, a living character that leaves is taken off the map.
		if (playing && pawn.character != null && !pawn.character.dead)
		{
			pawn.character.SetOffMap();
		}
		Manager<KingdomManager>.Instance.Log("Pawns", pawn.GetLogName() + ": left " + GetLogName());
	}

	public void VisitPresent(PawnVisitor visitor)
	{
		foreach (Pawn pawn in present)
		{
			visitor(pawn);
		}
	}

	public bool playing { get; private set; }

	public void SetPlaying(bool playing)
	{
		this.playing = playing;
	}

	public float GetImportance(float opinionDot = 0f)
	{
		// Returns 0.75 regardless of opinionDot.
		return 0.75f;
	}

	public string GetName()
	{
		return name;
	}

	public string GetLogName()
	{
		return name;
	}

	public delegate void PawnVisitor(Pawn pawn);
}
