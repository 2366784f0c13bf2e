/*
 * Petition types a complaint moment raises: the complaint while it is unresolved, and the favor
 * petition afterwards.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class ComplaintMomentType : MomentType
{
    public PetitionType complaintPetition;
    public PetitionType continuePetition;
    public PetitionType favorPetition;

    public ComplaintMomentType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
