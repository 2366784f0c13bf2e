/*
 * Ordered waves of a breach. EndlessMonsterMoment reads them by wave % count, so the list must not
 * be empty.
 */
using System.Collections.Generic;
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class EndlessMonsterMomentType : MomentType
{
    public List<EndlessMonsterMomentWave> waves = new List<EndlessMonsterMomentWave>();

    public EndlessMonsterMomentType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
