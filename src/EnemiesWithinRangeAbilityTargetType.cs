/*
 * Targets every other character that is an enemy of the caster within range, measured horizontally
 * with floor height ignored.
 */
using UnityEngine;

public class EnemiesWithinRangeAbilityTargetType : AbilityTargetType
{
    public float range;

    public override bool CollectTargets(Ability ability, bool manual = false)
    {
        Character caster = ability.abilities.character;
        Vector3 abilityPosition = ability.abilities.character.pos;

        Manager<CharacterManager>.Instance.VisitCharacters((Character character) =>
        {
            if (character == ability.abilities.character)
                return;
            if (OctoberMath.DiffIgnoreFloorHeight(character.pos, abilityPosition).magnitude > range)
                return;
            if (!(caster.AreEnemies(character, true)))
                return;

            ability.AddTarget(character);
        });

        // Reports success even when no enemy was found, so activation can proceed with an empty
        // target list.
        return true;
    }

    public override bool TargetWithinRange(Ability ability, Actor target)
    {
        Vector3 abilityPosition = ability.abilities.character.pos;
        // Uses the same horizontal distance as the collection pass.
        return OctoberMath.DiffIgnoreFloorHeight(target.pos, abilityPosition).magnitude <= range;
    }
}
