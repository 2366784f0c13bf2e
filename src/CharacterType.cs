/*
 * Defines per-species character data and the ranged attack strategies a character can use. Ranged
 * attack types share one set of hooks: a usability check, cost consumption through Use, projectile
 * type, damage cap, a roll, and failure and success callbacks. One subclass implements them from
 * the equipped secondary weapon and ammo; the other uses fixed talent values and a mana cost.
 * CharacterType holds the species configuration and registers each non-default instance with the
 * character manager; its lookup and naming methods read only its own fields.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterTypeFootDef : OctDatGlobal
{
    public Vector3 offset;
    public float scale = 1f;
    public DecalType decal;

    public CharacterTypeFootDef (OctDatGlobalInitializer initializer) : base(initializer) {}
}

/// <summary>
/// Base for ranged attacks; subclasses decide usability, cost, projectile and damage cap from the
/// character.
/// </summary>
public abstract class CharacterRangedAttackType : OctDatGlobal
{
    public string animation;
    public float animationSpeed = 1f;
    public float attackRateMultiplier = 1f;
    public bool lead = true;
    public float fireAfter = 0.5f;
    public float completeAfter = 1f;
    public float cameraShake = 0.125f;
    public float cameraShakeRadius = 1f;
    public string sound;
    public AbilityType ability;
    public float speed;
    public bool fullbody;

    public CharacterRangedAttackType (OctDatGlobalInitializer initializer) : base(initializer) {}

    /// <summary>
    /// Default roll comes from the shared distributed random helper over 0 to 1; the weapon variant
    /// replaces it with a roll on the character's Ranged skill.
    /// </summary>
    public virtual float Roll (Character character)
    {
        return OctoberMath.DistributedRandom(0f, 1f, 2f);
    }

    public abstract ProjectileType GetProjectileType (Character character);
    public abstract float GetMaxDamage (Character character);

    public abstract bool CanUse (Character character);
    public abstract ProjectileItemSource Use (Character character);

    public abstract void Failed (Character character);
    public abstract void Success (Character character);
}

public class SecondaryWeaponCharacterRangedAttackType : CharacterRangedAttackType
{
    public SecondaryWeaponCharacterRangedAttackType (OctDatGlobalInitializer initializer) : base(initializer) {}

    public override float Roll (Character character)
    {
        return character.DistributedRoll("Ranged", 1.25f, 1f);
    }

    /// <summary>
    /// Projectile type comes from the equipped Ammo stack's definition; null when no stacked ammo
    /// is equipped or its definition is not a projectile.
    /// </summary>
    public override ProjectileType GetProjectileType (Character character)
    {
        if (character.inventory.GetEquipped("Ammo") is StackedItem ammo && ammo.type.definition is ProjectileStackedItemType projectile)
            return projectile.projectileType;
        return null;
    }

    /// <summary>
    /// Damage is capped at 3 times (Ranged + 2): with Ranged 4 the cap is 18, so a weapon Damage of
    /// 25 gives 18 and 10 stays 10. With no instanced secondary equipped the result is 0.
    /// </summary>
    public override float GetMaxDamage (Character character)
    {
        if (character.inventory.GetEquipped("Secondary") is InstancedItem secondary)
            return Mathf.Min(secondary.GetStat("Damage"), 3f * (character.stats.GetStatValue("Ranged") + 2f));
        return 0f;
    }

    /// <summary>
    /// Needs both an instanced Secondary item with a Damage stat and a stacked Ammo item whose
    /// definition is a projectile; either one missing returns false.
    /// </summary>
    public override bool CanUse (Character character)
    {
        if (character.inventory.GetEquipped("Secondary") is InstancedItem secondary)
        {
            if (!secondary.HasStat("Damage"))
                return false;
        }
        else
            return false;
        if (character.inventory.GetEquipped("Ammo") is StackedItem ammo)
        {
            if (!(ammo.type.definition is ProjectileStackedItemType))
                return false;
        }
        else
            return false;
        return true;
    }

    /// <summary>
    /// Consumes one instance from the ammo stack and returns it with the ammo type; returns the
    /// default source if no usable ammo is equipped.
    /// </summary>
    public override ProjectileItemSource Use (Character character)
    {
        if (character.inventory.GetEquipped("Ammo") is StackedItem ammo && ammo.type.definition is ProjectileStackedItemType)
        {
            var ins = ammo.PopInstance();
            return new(ammo.type, ins);
        }
        return default;
    }

    /// <summary>
    /// A failed attack awards 10/3 (about 3.33) Ranged experience, a successful one 2.
    /// </summary>
    public override void Failed (Character character)
    {
        character.AwardExperience("Ranged", 10f / 3f, true);
    }

    public override void Success(Character character)
    {
        character.AwardExperience("Ranged", 2f, true);
    }
}

public class TalentCharacterRangedAttackType : CharacterRangedAttackType
{
    public string attribute;
    public float damage;
    public ProjectileType projectileType;
    public float mana;

    public TalentCharacterRangedAttackType (OctDatGlobalInitializer initializer) : base(initializer) {}

    /// <summary>
    /// Projectile type and damage cap are fixed talent values and ignore the character.
    /// </summary>
    public override ProjectileType GetProjectileType (Character character)
    {
        return projectileType;
    }

    public override float GetMaxDamage (Character character)
    {
        return damage;
    }

    public override bool CanUse (Character character)
    {
        // A cost of zero or less is always usable; otherwise the character's current Mana must be
        // at least the cost.
        return mana <= 0f || character.stats.GetStatValue("Mana") >= mana;
    }

    public override ProjectileItemSource Use (Character character)
    {
        // The mana cost is subtracted with float.MinValue and float.MaxValue as the last two
        // arguments.
        if (mana > 0f)
            character.stats.DeltaStat("Mana", -mana, float.MinValue, float.MaxValue);
        // No item is consumed, so the source is None.
        return ProjectileItemSource.None;
    }

    /// <summary>
    /// Talent attacks award no experience on either outcome.
    /// </summary>
    public override void Failed (Character character) {}
    public override void Success (Character character) {}
}

/// <summary>
/// Species definition: appearance, combat, perception, stats, needs, variants and materials for one
/// character type.
/// </summary>
public class CharacterType : OctDatGlobal, ISubject, IPluralTextSubstitution, IPawnValuable
{
    public enum Genus
    {
        Animal, Humanoid, Monster
    }

    public CharacterType.Genus genus;
    public string animalLine;
    public System.Type actorType;
    public CharacterBehavior prefab;
    public float scale = 1f;
    public string name;
    public string plural;
    public float runRate;
    public List <string> leftAttacks = new();
    public List <string> rightAttacks = new();
    public string combatIdle;
    public float attackSpeed = 1f;
    public bool canChainAttacks;
    public float rotSpeed = 1f;
    public bool reactToDamage;
    public float lootValue;
    public Vector3 rangedFirePos = 0.5f * Vector3.up;

    public List <TalentCharacterRangedAttackType> rangedAttackTalents;

    public float attackRate;
    public CorpseInstancedItemType corpseType;
    public float perceptionRange = 15f;
    public float aggression = 1f;
    public bool canBeMilked;

    public bool skipToDown;
    public bool skipToRest;
    public bool skipFromRest;
    public string introAnim;
    public string blood = "Blood";
    public string bloodFountain = "BloodFoundain";
    public string meleeHitTestBone;
    public Vector3 meleeHitTestOffset;
    public float meleeHitTestRadius;
    public float meleeHitTestKnockbackStrength;
    public float meleeDamage;
    public float perKilometer;
    public float value;
    public bool herd;
    public AnimationTracks animations = new();

    public AudioBank audio;
    public bool skinLinearColor;
    public List <string> injuries = new();
    public List <StatType> stats = new();
    public List <string> equipmentSlots = new();
    public List <string> attributes = new();
    public List <CharacterTypeOpinionRange> opinions = new();
    public List <CharacterNeedType> needs = new();
    public Color skinColorFrom = Color.clear;
    public Color skinColorTo = Color.clear;
    public Color hairColorFrom = Color.clear;
    public Color hairColorTo = Color.clear;
    public List <CharacterTypeVariant> variants = new();
    public List <OctDatObject> instincts = new();
    public List <CharacterTypeMaterialDefinition> materials = new();
    public ResearchEntry tamingResearchEntry;
    public ResearchEntry milkingResearchEntry;
    public List <CharacterTypeFootDef> feet = new();

    public string hideName;
    public string leatherName;
    public float hideLeatherImportance = 0.75f;
    public float hideLeatherImportanceRange;
    public Color hideColor;

    public CharacterType (OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
            Manager<CharacterManager>.Instance.AddCharacterType(this);
    }

    /// <summary>
    /// Linear search returning the first need with a matching name, or null if none matches.
    /// </summary>
    public CharacterNeedType GetNeedType(string name)
    {
        foreach (var need in needs)
        {
            if (need.name == name)
                return need;
        }
        return null;
    }

    /// <summary>
    /// opinionDot is ignored: humanoids return 1.25 and every other genus 0.75.
    /// </summary>
    public float GetImportance (float opinionDot = 0f)
    {
        if (genus == Genus.Humanoid)
            return 1.25f;
        return 0.75f;
    }

    /// <summary>
    /// Display and log names both use the plural form, while ToString gives the singular name.
    /// </summary>
    public string GetName()
    {
        return plural;
    }

    public string GetLogName()
    {
        return plural;
    }

    public override string ToString ()
    {
        return name;
    }

    public string ToPluralString()
    {
        return plural;
    }
}
