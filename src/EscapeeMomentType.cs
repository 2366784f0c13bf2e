/*
 * Petition types an escapee moment raises: one for the escapee and one for the pursuit.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class EscapeeMomentType : MomentType
{
	public PetitionType escapeePetition;
	public PetitionType pursuitPetition;

	public EscapeeMomentType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
}
