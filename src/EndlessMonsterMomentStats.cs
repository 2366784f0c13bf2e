/*
 * Accumulates the record of one breach. EndlessMonsterMoment's Sealed attaches it to the relic,
 * and VisitProperties shows it in a custom window.
 */
using System.Collections.Generic;
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class EndlessMonsterMomentStats
{
    public int yearOpened { get; private set; }

    public void SetYearOpened(int yearOpened)
    {
        this.yearOpened = yearOpened;
    }

    public int wavesSurvived { get; private set; }

    public void IncrementWavesSurvived()
    {
        wavesSurvived++;
    }

    public float propertyDamage { get; private set; }

    public void IncrementPropertyDamage(float damage)
    {
        propertyDamage += damage;
    }

    public Dictionary<CharacterType, int> kills { get; private set; } = new Dictionary<CharacterType, int>();

    public void AddKill(CharacterType type)
    {
        // A type not yet in the dictionary reads as 0, so its first kill stores 1.
        kills.TryGetValue(type, out int count);
        count++;
        kills[type] = count;
    }

    public Dictionary<Character, float> damageDealt { get; private set; } = new Dictionary<Character, float>();

    public void LogDamage(Character character, float damage)
    {
        // A character not yet logged starts at 0 damage.
        damageDealt.TryGetValue(character, out float total);
        total += damage;
        damageDealt[character] = total;
    }

    public List<Character> losses { get; private set; } = new List<Character>();

    public void AddLoss(Character character)
    {
        // No duplicate check is made, so the same character can be listed more than once.
        losses.Add(character);
    }

    public void VisitProperties(IActorPropertyVisitor visitor)
    {
        // The first delegate fills the window with EndlessStatsUIWindowContents and refreshes it;
        // the second only refreshes. Both ignore a null window.
        visitor.VisitCustomPropertiesWindow(
            "EndlessStats",
            delegate(UIWindowBehavior window) {
                if (window != null) {
                    window.InstanceContents<EndlessStatsUIWindowContents>();
                    window.RefreshContents();
                }
            },
            delegate(UIWindowBehavior window) {
                if (window != null) {
                    window.RefreshContents();
                }
            });
    }

    public EndlessMonsterMomentStats() { }

    public EndlessMonsterMomentStats(OctSaveInitializer initializer)
    {
    }
}
