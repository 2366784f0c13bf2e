/*
 * Data for a battle moment: the context keys that BattleMoment reads for its party and for the
 * three pawns of an optional moral interaction.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class BattleMomentType : MomentType
{
    public MoralInteractionType moralInteraction;
    public string moralInteracterKey;
    public string moralInteracteeKey;
    public string moralOpposeeKey;
    public string partyKey;

    public BattleMomentType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
