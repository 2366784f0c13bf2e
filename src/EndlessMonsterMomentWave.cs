/*
 * One wave; SpawnWave spawns all of its entries together.
 */
using System.Collections.Generic;
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class EndlessMonsterMomentWave
{
    public List<EndlessMonsterMomentSpawn> spawns = new List<EndlessMonsterMomentSpawn>();
}
