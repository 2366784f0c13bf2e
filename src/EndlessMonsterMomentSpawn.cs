/*
 * One monster group in a wave; SpawnWave scales its count by cycle and picks its tiles by
 * bigPortal.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class EndlessMonsterMomentSpawn
{
    public CharacterType monsterType;
    public float delay;
    public int min;
    public int max;
    public bool bigPortal;
}
