/*
 * Builds and maintains a game item whose quality, rarity, substance, variant, colors, buffs, bits,
 * durability and per-stat values are rolled per instance rather than fixed by its type. The
 * constructor and CraftingComplete both set quality first, because rarity, every weighted roll in
 * RollBuffs and RollBits, damage scaling and decay time all read it. Bits and buffs are rolled
 * from the type's definitions, and their results change the live scene through RefreshBehaviors
 * and the owner's stats through Equipped and Unequipped. Stats either read a stored per-instance
 * value or are computed by the type from quality and durability. InstancedItemBehavior shows or
 * hides stat-driven child objects from those stored values.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

/// <summary>
/// Carries the starting roll inputs for an InstancedItem: a quality, a durability given as a
/// fraction of the type's maxDurability, and an optional per-definition weight multiplier for
/// buffs.
/// </summary>
public struct InstancedItemInitializer
{
    public float quality;
    public float durabilityNorm;
    public InstancedItemBuffInfluencer buffInfluencer;

    /// <summary>
    /// Leaves buffInfluencer null, so buff weights in RollBuffs are used unscaled.
    /// </summary>
    public InstancedItemInitializer(float quality, float durabilityNorm)
    {
        this.quality = quality;
        this.durabilityNorm = durabilityNorm;
        this.buffInfluencer = null;
    }

    public InstancedItemInitializer(float quality, float durabilityNorm, InstancedItemBuffInfluencer buffInfluencer)
    {
        this.quality = quality;
        this.durabilityNorm = durabilityNorm;
        this.buffInfluencer = buffInfluencer;
    }
}

/// <summary>
/// Extends Item with per-instance rolled state; every accessor goes through instancedType, so the
/// item's type definition must be an InstancedItemType.
/// </summary>
public class InstancedItem : Item, IOctSavePostLoad {

    public float durability { get; private set; }
    /// <summary>
    /// Caps only the upper end at the type's maxDurability; zero and negative values are stored as
    /// given.
    /// </summary>
    public void SetDurability(float durability)
    {
        this.durability = Mathf.Min(durability, type.definition.maxDurability);
    }

    public InstancedItemType instancedType { get { return type.definition as InstancedItemType; } }
    public Dictionary<string, InstancedItemBitInstance> bits { get; private set; }
    public ItemRarity rarity { get; private set; }
    /// <summary>
    /// Must run after any change to quality, since rarity is derived only from it; the owning
    /// belonging, if any, then recomputes its value.
    /// </summary>
    private void UpdateRarity()
    {
        rarity = instancedType.RarityFromQuality(quality);

        if (belonging != null)
        {
            belonging.UpdateValue();
        }
    }

    public InstancedItemSubstance substance { get; private set; }
    /// <summary>
    /// Resets to null first so a type with no substances never keeps an old roll.
    /// </summary>
    private void RollSubstance()
    {
        substance = null;
        if (instancedType.substances.Count > 0)
        {
            substance = instancedType.RollSubstance(this);
        }
    }

    public InstancedItemTypeVariant variant { get; private set; }
    private void RollVariant()
    {
        variant = null;
        if (instancedType.variants.Count > 0)
        {
            variant = instancedType.RollVariant(this);
        }
    }

    private float quality;
    public void SetQuality(float quality)
    {
        this.quality = quality;
        UpdateRarity();
    }

    public new string name { get; private set; }
    public List<InstancedItemBuff> buffs { get; private set; }
    public List<StatDelta> appliedStaticBuffs { get; private set; }
    public List<Color> colors { get; private set; }
    public void SetColors(List<Color> colors)
    {
        this.colors = colors;
    }

    /// <summary>
    /// Builds one color per entry of the type's colorSlots in the same order, which is what lets
    /// GetColor look a color up by slot index.
    /// </summary>
    private void RollColors()
    {
        colors = null;
        if (instancedType.colorSlots != null)
        {
            colors = new List<Color>();
            foreach(InstancedItemColorSlot slot in instancedType.colorSlots)
            {
                colors.Add(slot.Roll(this));
            }
        }
    }
    /// <summary>
    /// Falls back to white when the type has no color slots or no slot has that name.
    /// </summary>
    public Color GetColor(string slot)
    {
        if (instancedType.colorSlots != null)
        {
            for(int i = 0; i < instancedType.colorSlots.Count; i++)
            {
                if (instancedType.colorSlots[i].name == slot)
                {
                    return colors[i];
                }
            }
        }

        return Color.white;
    }

    /// <summary>
    /// Writes the raw value with no min or max clamp; GetStat only returns it for stats whose
    /// formula is None.
    /// </summary>
    public void SetStatValue(string name, float value)
    {
        for(int i = 0; i < instancedType.stats.Count; i++)
        {
            if (instancedType.stats[i].name == name)
            {
                if (statValues != null && i < statValues.Count)
                {
                    statValues[i] = value;
                }
            }
        }
    }
    /// <summary>
    /// Parallel to instancedType.stats: entry i holds the stored value of stat i, starting at that
    /// stat's min.
    /// </summary>
    private List<float> statValues;

    /// <summary>
    /// Order matters: quality is clamped to at least 0 and rarity set before any roll, and
    /// substance, variant and colors are already set when RollBuffs calls NameItem.
    /// </summary>
    public InstancedItem(IItemType type, InstancedItemInitializer initializer) : base (type)
    {
        quality = Mathf.Max(initializer.quality, 0);
        UpdateRarity();

        RollSubstance();
        RollVariant();
        RollColors();

        RollBuffs(initializer.buffInfluencer);
        RollBits();

        // For example durabilityNorm 0.5 with maxDurability 200 gives a starting durability of
        // 100.
        durability = initializer.durabilityNorm * type.definition.maxDurability;

        statValues = new List<float>();

        for(int i = 0; i < instancedType.stats.Count; i++)
        {
            statValues.Add(instancedType.stats[i].min);
        }

        if (belonging != null)
        {
            belonging.MaybeAutoJunk();
        }
    }

    /// <summary>
    /// Save-load path: nothing is rolled here, and PostLoad fills in bits if needed.
    /// </summary>
    public InstancedItem(OctSaveInitializer initializer) : base (initializer) {  }

    /// <summary>
    /// Rolls bits only for non-partial items whose type has bit slots but which came back from the
    /// save with none.
    /// </summary>
    public void PostLoad()
    {
        if (!partial)
        {
            if (instancedType.bitSlots.Count > 0 && bits == null)
            {
                RollBits();
            }
        }
    }

    /// <summary>
    /// Takes each buff back off the character holding the inventory before dropping the list, so a
    /// reroll cannot leave stale stat modifiers behind.
    /// </summary>
    public void RemoveBuffs()
    {
        if (buffs != null)
        {
            if (inInventory != null)
            {
                Character inventoryOwner = inInventory.actor as Character;

                if (inventoryOwner != null)
                {
                    foreach(InstancedItemBuff buff in buffs)
                    {
                        buff.Remove(inventoryOwner);
                    }
                }
            }

            buffs = null;
        }
    }

    /// <summary>
    /// Spends a random budget of buff points on up to three distinct buffs, each chosen by weight,
    /// and only items with quality of at least 0.6 get any. The item's name is regenerated at the
    /// end even when no buffs are rolled.
    /// </summary>
    public void RollBuffs(InstancedItemBuffInfluencer influencer = null)
    {
        RemoveBuffs();

        if (instancedType.potentialBuffs != null)
        {
            if (quality >= 0.6f)
            {
                // Maps quality 0.6..1.0 onto 0..1; for example quality 0.8 gives 0.5.
                float qualityFactor = (quality - 0.6f) / 0.4f;

                // With qualityFactor 0.5, a random value of 0.6 and buffScale 10, this is 1 +
                // round(3) = 4 points.
                int buffPoints = 1 + Mathf.RoundToInt(qualityFactor * UnityEngine.Random.value * instancedType.buffScale);

                if (buffPoints > 0)
                {
                    buffs = new List<InstancedItemBuff>();

                    while(buffPoints > 0 && buffs.Count < 3)
                    {
                        InstancedItemBuffDefinition roll = null;

                        float totalWeight = 0;

                        // Single-pass weighted pick: each eligible definition replaces the current
                        // pick with chance weight / totalWeight, which gives every definition a
                        // final chance proportional to its weight. Definitions already rolled, or
                        // whose weight is zero or below after the influencer, are skipped.
                        foreach(InstancedItemBuffDefinition potential in instancedType.potentialBuffs)
                        {
                            bool isDuplicate = false;
                            foreach(InstancedItemBuff existing in buffs)
                            {
                                if (existing.definition == potential)
                                {
                                    isDuplicate = true;
                                    break;
                                }
                            }

                            if (!isDuplicate)
                            {
                                float weight = potential.weight;

                                if (influencer != null)
                                {
                                    weight *= influencer(potential);
                                }

                                if (weight > 0)
                                {
                                    totalWeight += weight;

                                    if (UnityEngine.Random.value * totalWeight <= weight)
                                    {
                                        roll = potential;
                                    }
                                }
                            }
                        }

                        // A null roll means no eligible definition is left, which ends the loop
                        // early.
                        if (roll != null)
                        {
                            // Clamped to at least 1 so every pick spends points, and to at most
                            // the remaining budget.
                            int localPoints = Mathf.Clamp(1 + Mathf.RoundToInt(qualityFactor * UnityEngine.Random.value * instancedType.buffScale), 1, buffPoints);
                            buffPoints -= localPoints;

                            StatModifierInstancedItemBuffDefinition statBuff = roll as StatModifierInstancedItemBuffDefinition;

                            if (statBuff != null)
                            {
                                // Lerp fraction is (points - 1) / 5 and Mathf.Lerp clamps it, so 6
                                // or more points give modifierMax. For example min 1, max 6 and 3
                                // points give t 0.4 and a modifier of 3.
                                int rolledModifier = Mathf.RoundToInt(Mathf.Lerp(statBuff.modifierMin, statBuff.modifierMax, (float)(localPoints - 1) / 5.0f));

                                // A zero modifier adds no buff but its points are already spent;
                                // definitions that are not stat modifiers likewise use points and
                                // add nothing.
                                if (rolledModifier != 0)
                                {
                                    buffs.Add(new StatModifierInstancedItemBuff(this, statBuff, rolledModifier));
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    // An empty list is turned back into null, so callers only need a null check.
                    if (buffs.Count == 0)
                    {
                        buffs = null;
                    }
                    else
                    {
                        // Sorted by SortKey in descending order, so for stat buffs the largest
                        // modifier comes first.
                        buffs.Sort(delegate(InstancedItemBuff a, InstancedItemBuff b)
                        {
                            return b.SortKey().CompareTo(a.SortKey());
                        });
                    }
                }
            }
        }

        name = Manager<ItemManager>.Instance.NameItem(this);
    }

    public void RemoveBits()
    {
        if (bits != null)
        {
            bits = null;
        }
    }

    /// <summary>
    /// For each bit slot whose quality window holds the item's quality, rolls whether the slot is
    /// filled, then picks a bit, a substance, an inlay and colors by weight, and stores the result
    /// under the slot's name. RefreshBehaviors runs at the end so the scene shows the new bits.
    /// </summary>
    public void RollBits()
    {
        RemoveBits();

        if (instancedType.bitSlots != null)
        {
            foreach(InstancedItemBitSlot bitSlot in instancedType.bitSlots)
            {
                InstancedItemBit rolledBit = null;

                // Windows are half-open: minQuality is included and maxQuality is not.
                if (quality >= bitSlot.minQuality && quality < bitSlot.maxQuality)
                {
                    // The lerp span is capped at quality 1 because maxQuality can be left at
                    // float.MaxValue. For example min 0.2, chanceFrom 0.1, chanceTo 0.9 and
                    // quality 0.6 give t 0.5 and a chance of 0.5.
                    float bitChance = Mathf.Lerp(bitSlot.chanceFrom, bitSlot.chanceTo, (quality - bitSlot.minQuality) / (Mathf.Min(bitSlot.maxQuality, 1.0f) - bitSlot.minQuality));

                    if (UnityEngine.Random.value <= bitChance)
                    {
                        float totalWeight = 0;
                        foreach(InstancedItemBit bit in bitSlot.bits)
                        {
                            if (quality >= bit.minQuality && quality < bit.maxQuality)
                            {
                                float weight = Mathf.Lerp(bit.chanceFrom, bit.chanceTo, (quality - bit.minQuality) / (Mathf.Min(bit.maxQuality, 1.0f) - bit.minQuality));

                                totalWeight += weight;

                                // The strict comparison means a weight of zero or below is never
                                // picked.
                                if (UnityEngine.Random.value * totalWeight < weight)
                                {
                                    rolledBit = bit;
                                }
                            }
                        }

                        if (rolledBit != null)
                        {
                            if (bits == null)
                            {
                                bits = new Dictionary<string, InstancedItemBitInstance>();
                            }

                            InstancedItemSubstance substance = null;

                            {
                                // The bit's own substances and the item type's substances share
                                // one running total, so the result is a single weighted pick over
                                // both lists.
                                totalWeight = 0;

                                foreach(InstancedItemSubstance bitSubstance in rolledBit.substances)
                                {
                                    if (quality >= bitSubstance.minQuality && quality < bitSubstance.maxQuality)
                                    {
                                        float weight = Mathf.Lerp(bitSubstance.chanceFrom, bitSubstance.chanceTo, (quality - bitSubstance.minQuality) / (Mathf.Min(bitSubstance.maxQuality, 1.0f) - bitSubstance.minQuality));
                                        totalWeight += weight;

                                        if (UnityEngine.Random.value * totalWeight < weight)
                                        {
                                            substance = bitSubstance;
                                        }
                                    }
                                }

                                foreach(InstancedItemSubstance itemSubstance in instancedType.substances)
                                {
                                    if (quality >= itemSubstance.minQuality && quality < itemSubstance.maxQuality)
                                    {
                                        float weight = Mathf.Lerp(itemSubstance.chanceFrom, itemSubstance.chanceTo, (quality - itemSubstance.minQuality) / (Mathf.Min(itemSubstance.maxQuality, 1.0f) - itemSubstance.minQuality));
                                        totalWeight += weight;

                                        if (UnityEngine.Random.value * totalWeight < weight)
                                        {
                                            substance = itemSubstance;
                                        }
                                    }
                                }

                            }

                            InstancedItemBitInlay inlay = null;

                            {
                                totalWeight = 0;

                                foreach(InstancedItemBitInlay potential in rolledBit.inlays)
                                {
                                    if (quality >= potential.minQuality && quality < potential.maxQuality)
                                    {
                                        float weight = Mathf.Lerp(potential.chanceFrom, potential.chanceTo, (quality - potential.minQuality) / (Mathf.Min(potential.maxQuality, 1.0f) - potential.minQuality));
                                        totalWeight += weight;

                                        if (UnityEngine.Random.value * totalWeight < weight)
                                        {
                                            inlay = potential;
                                        }
                                    }
                                }

                            }

                            Color primaryColor = Color.white;
                            // Stays zero until the inlay color is weighed against it below.
                            float primaryColorTotalWeight = 0;

                            if (substance != null)
                            {
                                primaryColor = substance.RollColor(this);
                            }

                            Color secondaryColor = Color.clear;
                            float secondaryColorTotalWeight = 0;

                            if (inlay != null)
                            {
                                foreach(InstancedItemColor color in inlay.colors)
                                {
                                    if (quality >= color.minQuality && quality < color.maxQuality)
                                    {
                                        float weight = Mathf.Lerp(color.chanceFrom, color.chanceTo, (quality - color.minQuality) / (Mathf.Min(color.maxQuality, 1.0f) - color.minQuality));
                                        secondaryColorTotalWeight += weight;

                                        if (UnityEngine.Random.value * secondaryColorTotalWeight < weight)
                                        {
                                            secondaryColor = color.RollColor();
                                        }
                                    }
                                }

                                // With primaryColorTotalWeight still zero the comparison below
                                // always holds, so the primary color is replaced by the inlay's
                                // rolled color, which stays clear if no inlay color was eligible.
                                if (inlay.inlay == null) // Inlay isn't real, just applies color
                                {
                                    primaryColorTotalWeight += secondaryColorTotalWeight;

                                    if (UnityEngine.Random.value * primaryColorTotalWeight <= secondaryColorTotalWeight)
                                    {
                                        primaryColor = secondaryColor;
                                    }

                                    inlay = null;
                                    secondaryColor = Color.clear;
                                }
                                else
                                {
                                    if (UnityEngine.Random.value <= 0.25f) // Some chance to switch `em around
                                    {
                                        Color swap = primaryColor;
                                        primaryColor = secondaryColor;
                                        secondaryColor = swap;
                                    }
                                }
                            }

                            InstancedItemBitInstance bitInstance = new InstancedItemBitInstance(
                                rolledBit, substance, inlay, primaryColor, secondaryColor);

                            foreach(InstancedItemBitSecondarySubstance secondary in rolledBit.secondarySubstances)
                            {
                                bitInstance.AddSecondarySubstance(secondary.substance, secondary.substance.RollColor(this));
                            }

                            // Indexed by slot name, so a later slot with the same name overwrites
                            // an earlier one.
                            bits[bitSlot.name] = bitInstance; 
                        }
                    }
                }
            }
        }

        RefreshBehaviors();
    }

    /// <summary>
    /// Matches by name against the type's stat list; false when the type has no stats.
    /// </summary>
    public bool HasStat(string name)
    {
        if (instancedType.stats != null)
        {
            for(int i = 0; i < instancedType.stats.Count; i++)
            {
                if (instancedType.stats[i].name == name)
                {
                    return true;
                }
            }
        }

        return false;
    } 

    /// <summary>
    /// Returns 0 when no stat has that name, which is also a valid stat value.
    /// </summary>
    public float GetStat(string name)
    {
        if (instancedType.stats != null)
        {
            for(int i = 0; i < instancedType.stats.Count; i++)
            {
                if (instancedType.stats[i].name == name)
                {
                    return GetStat(i);
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// None-formula stats read the stored value. All other stats are computed from quality and
    /// durability on each call.
    /// </summary>
    public float GetStat(int index)
    {
        // Indices past the end return 0; negative indices are not checked.
        if (instancedType.stats != null && index < instancedType.stats.Count) {

            InstancedItemStatFormula formula = instancedType.stats[index].formula;
            if (formula == InstancedItemStatFormula.None)
            {
                return statValues[index];
            }
            else
            {
                return instancedType.GetStat(index, GetQuality(), durability);
            }
        }

        return 0;
    }

    public string GetStatName(int index)
    {
        if (instancedType.stats != null && index < instancedType.stats.Count) {
            return instancedType.stats[index].name;
        }
        return null;
    }

    public string GetStatSubObject(int index)
    {
        if (instancedType.stats != null && index < instancedType.stats.Count) {
            return instancedType.stats[index].subObject;
        }
        return null;
    }

    /// <summary>
    /// A sub-object is shown only while the stored value is strictly above the stat's min, so a
    /// stat sitting at its min hides it.
    /// </summary>
    public bool GetStatSubObjectVisible(int index)
    {
        return instancedType.stats != null && index < instancedType.stats.Count && statValues != null && index < statValues.Count && statValues[index] > instancedType.stats[index].min;
    }

    /// <summary>
    /// Reads the type's max for a named stat; 0 when no stat matches.
    /// </summary>
    public float GetStatMax(string name)
    {
        if (instancedType.stats != null)
        {
            for(int i = 0; i < instancedType.stats.Count; i++)
            {
                if (instancedType.stats[i].name == name)
                {
                    return instancedType.stats[i].max;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Reads the type's min for a named stat; 0 when no stat matches.
    /// </summary>
    public float GetStatMin(string name)
    {
        if (instancedType.stats != null)
        {
            for(int i = 0; i < instancedType.stats.Count; i++)
            {
                if (instancedType.stats[i].name == name)
                {
                    return instancedType.stats[i].min;
                }
            }
        }

        return 0;
    }

    public int GetStatCount()
    {
        return instancedType.stats.Count;
    }

    /// <summary>
    /// Adds delta to a stored stat value, clamped to the stat's range, then refreshes the visible
    /// sub-objects. A negative delta is ignored once the value is at min; reaching min runs the
    /// stat's onMin action. For example min 0, value 3 and delta -5 give -2, which is clamped to 0
    /// and runs onMin. Reaching max has no callback.
    /// </summary>
    public void DeltaStat(string name, float delta)
    {
        if (instancedType.stats != null)
        {
            for(int i = 0; i < instancedType.stats.Count; i++)
            {
                if (instancedType.stats[i].name == name)
                {
                    if (delta < 0)
                    {
                        if (statValues[i] > instancedType.stats[i].min)
                        {
                            statValues[i] += delta;

                            if (statValues[i] <= instancedType.stats[i].min)
                            {
                                statValues[i] = instancedType.stats[i].min;

                                if (instancedType.stats[i].onMin != null)
                                {
                                    instancedType.stats[i].onMin.Execute(this);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (statValues[i] < instancedType.stats[i].max)
                        {
                            statValues[i] += delta;

                            if (statValues[i] >= instancedType.stats[i].max)
                            {
                                statValues[i] = instancedType.stats[i].max;
                            }
                        }
                    }

                    // A world item refreshes through its behavior; an item in an inventory asks
                    // the inventory to refresh instead.
                    if (inActor != null)
                    {
                        if (inActor.behavior != null)
                        {
                            (inActor.behavior as InstancedItemBehavior).RefreshStatSubobjects();
                        }
                    }
                    else if (inInventory != null)
                    {
                        inInventory.RefreshStatSubobjects(this);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts a craft from a blank item: a fixed raw durability of 10, quality 0, no bits or buffs,
    /// and fresh cosmetic rolls. Real quality and durability are only set in CraftingComplete.
    /// </summary>
    public override void BeginCrafting(ItemRecipe recipe, int batch)
    {
        base.BeginCrafting(recipe, batch);

        durability = 10;
        quality = 0;
        RemoveBits();
        RemoveBuffs();

        RollSubstance();
        RollVariant();
        RollColors();

        UpdateRarity();
    }

    /// <summary>
    /// Durability is pinned to 10 before each step of crafting progress.
    /// </summary>
    public override void ProgressCraft(float progress, float precision)
    {
        durability = 10;
        base.ProgressCraft(progress, precision);
    }

    /// <summary>
    /// Rolls the final quality from craft precision, required skill and the recipe's difficulty and
    /// curve, then the durability, then rerolls all quality-dependent state.
    /// </summary>
    public override void CraftingComplete()
    {
        float requiredSkill = recipe.researchEntry != null ? (float)recipe.researchEntry.requiredSkill : 0;

        quality = Character.DistributedQualityResult(OctoberMath.DistributedRandom(0, 1, 2), craftPrecision, requiredSkill, recipe.qualityDifficulty, recipe.skillCurve);
        // The factor is clamped to 0.5..1 of maxDurability, so durability here is only 0 or below
        // when maxDurability is not positive.
        durability = Mathf.Clamp(0.5f + Character.DistributedRoll(Mathf.Max(craftPrecision - requiredSkill, 0) / 20.0f, recipe.durabilityDifficulty + 0.5f, 2.0f, 1.0f), 0.5f, 1.0f) * type.definition.maxDurability;

        //If in tutorial, set the quality and durability to the max as we don't want the player to make a "bad" sword on accident
        if(Manager<FlowManager>.Instance.GetFlag("Oct.Tips.Crafting.GuaranteeUncommon"))
        {
            Manager<FlowManager>.Instance.ClearFlag("Oct.Tips.Crafting.GuaranteeUncommon");
            // 0.6 is also the lowest quality at which RollBuffs grants buffs.
            if(quality < 0.6f)
                quality = 0.6f;//Ensure this is above the uncommon rarity
            if(durability < (0.5f * type.definition.maxDurability))
                durability = 0.5f* type.definition.maxDurability;
        }

        if (durability <= 0)
        {
            Destroy();
        }
        else
        {
            // From here on everything that depends on quality is rerolled, and the final
            // UpdateRarity then reads the new quality.
            base.CraftingComplete();

            RollBits();
            RollBuffs();

            RollSubstance();
            RollVariant();
            RollColors();

            UpdateRarity();

            if (belonging != null)
            {
                belonging.MaybeAutoJunk();
            }

            Manager<ItemManager>.Instance.ItemAdded("crafted", this);

            if (rarity != null && rarity.lootSound != null)
            {
                Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle(rarity.lootSound));
            }

            if (inActor != null)
            {
                if (inActor.craftCommand != null)
                {
                    inActor.craftCommand.rule.Crafted(inActor);
                }
            }
        }
    }

    /// <summary>
    /// Each call deals raw damage equal to progress times maxDurability, reduced by quality in
    /// Damage; for example progress 0.25, max 100 and quality 0.5 give 25 / 1.25 = 20.
    /// </summary>
    public override void ProgressSalvage(Actor salvagor, Vector3 from, float progress, float yield)
    {
        Damage(type.definition.maxDurability * progress, false, true);

        base.ProgressSalvage(salvagor, from, progress, yield);
    }


    /// <summary>
    /// Returns the time left until decay: the remaining fraction of durability times the decay
    /// period, stretched by 1 + quality². Items in an inventory or indoors use the indoor period;
    /// items outside use the outdoor one and get an " (Outdoors)" suffix only when it differs. For
    /// example half durability, a 1000-second period and quality 0.5 give 0.5 × 1000 × 1.25 = 625
    /// seconds.
    /// </summary>
    public override string GetDecayTimeframe()
    {
        if (inInventory != null)
        {
            if (!type.definition.indoorDecayAfter.IsZero())
            {
                return Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (durability / type.definition.maxDurability) * (type.definition.indoorDecayAfter.Seconds() * (1.0f + Mathf.Pow(quality, 2.0f))));
            }
            else
            {
                return "Never";
            }

        }
        else if (indoors)
        {
            if (!type.definition.indoorDecayAfter.IsZero())
            {
                return Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (durability / type.definition.maxDurability) * (type.definition.indoorDecayAfter.Seconds() * (1.0f + Mathf.Pow(quality, 2.0f))));
            }
            else
            {
                return "Never";
            }

        }
        else
        {
            if (!type.definition.outdoorDecayAfter.IsZero())
            {
                if (type.definition.outdoorDecayAfter != type.definition.indoorDecayAfter)
                {
                    return Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (durability / type.definition.maxDurability) * (type.definition.outdoorDecayAfter.Seconds() * (1.0f + Mathf.Pow(quality, 2.0f)))) + " (Outdoors)";
                }
                else
                {
                    return Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (durability / type.definition.maxDurability) * (type.definition.indoorDecayAfter.Seconds() * (1.0f + Mathf.Pow(quality, 2.0f))));
                }
            }
            else
            {
                return "Never";
            }

        }

    }

    /// <summary>
    /// Needs inInventory to be set. Static buffs are added to the owner's stats under the item's
    /// name, and the handles they return are kept so Unequipped can remove exactly those.
    /// </summary>
    public override void Equipped()
    {
        base.Equipped();

        Character owner = inInventory.actor as Character;

        if (owner != null)
        {
            foreach(InstancedItemStaticBuff buff in instancedType.staticBuffs)
            {
                StatDelta delta = null;

                StatMultiplierInstancedItemStaticBuff statMultInstanceBuff = buff as StatMultiplierInstancedItemStaticBuff;

                if (statMultInstanceBuff != null)
                {
                    delta = owner.stats.AddStatMultiplier(statMultInstanceBuff.statName, name, statMultInstanceBuff.multiplier);
                }
                else
                {
                    StatModifierInstancedItemStaticBuff statModInstanceBuff = buff as StatModifierInstancedItemStaticBuff;

                    if (statModInstanceBuff != null)
                    {
                        delta = owner.stats.AddStatModifier(statModInstanceBuff.statName, name, statModInstanceBuff.modifier);
                    }
                }

                if (delta != null)
                {
                    if (appliedStaticBuffs == null)
                    {
                        appliedStaticBuffs = new List<StatDelta>();
                    }

                    appliedStaticBuffs.Add(delta);
                }
            }

            if (buffs != null)
            {
                // Created at most once per call, the first time a buff is found that affects a
                // research-relevant attribute of a job the owner is assigned to.
                EquipmentChangedSkillResearchLogEntry logEntry = null;

                foreach(InstancedItemBuff buff in buffs)
                {
                    bool affectsExpPoint = false;
                    int prevValue = 0;

                    StatModifierInstancedItemBuff asStatModified = buff as StatModifierInstancedItemBuff;
                    if (asStatModified != null && Manager<FactionManager>.Instance.IsPlayerFaction(owner.faction) && !owner.dead && !owner.offMap)
                    {
                        Job job = Manager<CommandManager>.Instance.GetJobFromAttribute(asStatModified.statModifierDefinition.statName);
                        if (job != null && owner.commands.IsAssignedTo(job.name))
                        {
                            string modAttribute = asStatModified.statModifierDefinition.statName;

                            if (Manager<ResearchManager>.Instance.IsRelevantToResearch(modAttribute))
                            {
                                if (logEntry == null)
                                {
                                    logEntry = new EquipmentChangedSkillResearchLogEntry(owner.pawn, true, this);
                                }

                                affectsExpPoint = true;
                                // Read before Apply so the log entry below can record how much the
                                // buff changed the max attribute level.
                                prevValue = owner.GetMaxModifiedAttributeLevel(asStatModified.statModifierDefinition.statName);
                            }
                        }
                    }

                    buff.Apply(owner);

                    if (affectsExpPoint && asStatModified != null)
                    {
                        int newValue = owner.GetMaxModifiedAttributeLevel(asStatModified.statModifierDefinition.statName);
                        new MaxSkillChangedResearchLogEntry(owner.pawn, asStatModified.statModifierDefinition.statName, newValue, newValue - prevValue);
                    }
                }

                // Job assignment and research are marked dirty once after all buffs are applied,
                // not once per buff.
                Manager<CommandManager>.Instance.AutoAssignJobsDirty();
                Manager<ResearchManager>.Instance.ResearchDirty();
            }
        }
    }

    /// <summary>
    /// Undoes Equipped: removes each stored static-buff handle by its concrete type, removes the
    /// buffs with the same research logging, then calls the base method last.
    /// </summary>
    public override void Unequipped()
    {
        Character owner = inInventory.actor as Character;

        if (owner != null)
        {
            if (appliedStaticBuffs != null)
            {
                foreach(StatDelta delta in appliedStaticBuffs)
                {
                    StatMultiplier statMultDelta = delta as StatMultiplier;

                    if (statMultDelta != null)
                    {
                        owner.stats.RemoveStatMultiplier(statMultDelta);
                    }
                    else
                    {
                        StatModifier statModDelta = delta as StatModifier;

                        if (statModDelta != null)
                        {
                            owner.stats.RemoveStatModifier(statModDelta);
                        }
                    }
                }

                appliedStaticBuffs = null;
            }


            if (buffs != null)
            {
                EquipmentChangedSkillResearchLogEntry logEntry = null;

                foreach(InstancedItemBuff buff in buffs)
                {
                    bool affectsExpPoint = false;
                    int prevValue = 0;

                    StatModifierInstancedItemBuff asStatModified = buff as StatModifierInstancedItemBuff;
                    if (asStatModified != null)
                    {
                        string modAttribute = asStatModified.statModifierDefinition.statName;
                        if (Manager<FactionManager>.Instance.IsPlayerFaction(owner.faction) && !owner.dead)
                        {
                            Job job = Manager<CommandManager>.Instance.GetJobFromAttribute(modAttribute);
                            if (job != null && owner.commands.IsAssignedTo(job.name))
                            {
                                if (Manager<ResearchManager>.Instance.IsRelevantToResearch(modAttribute))
                                {
                                    if (logEntry == null)
                                    {
                                        logEntry = new EquipmentChangedSkillResearchLogEntry(owner.pawn, false, this);
                                    }

                                    affectsExpPoint = true;
                                    prevValue = owner.GetMaxModifiedAttributeLevel(modAttribute);
                                }
                            }
                        }
                    }

                    buff.Remove(owner);

                    if (affectsExpPoint && asStatModified != null)
                    {
                        int newValue = owner.GetMaxModifiedAttributeLevel(asStatModified.statModifierDefinition.statName);
                        new MaxSkillChangedResearchLogEntry(owner.pawn, asStatModified.statModifierDefinition.statName, newValue, newValue - prevValue);
                    }
                }

                Manager<CommandManager>.Instance.AutoAssignJobsDirty();
                Manager<ResearchManager>.Instance.ResearchDirty();
            }
        }

        base.Unequipped();
    }

    /// <summary>
    /// Called after a damage hit that does not destroy the item, so the owning belonging can
    /// recompute its value.
    /// </summary>
    public virtual void StatsUpdated()
    {
        if (belonging != null)
        {
            belonging.UpdateValue();
        }
    }

    /// <summary>
    /// Partial items stop after the base call. Decay damage is scaled by a random 0.5..1.5, then
    /// every hit is divided by 1 + quality², so quality 1 halves it. Durability at or below zero
    /// destroys the item, and only decay with a belonging is logged as "decayed".
    /// </summary>
    public override void Damage(float damage, bool decay = false, bool drops = true)
    {
        base.Damage(damage, false, true);
        if (partial)
            return;
        
        if (decay)
        {
            damage *= OctoberMath.DistributedRandom(0.5f, 1.5f, 2);
        }

        damage = damage / (1 + (Mathf.Pow(quality, 2) * 1));

        durability -= damage;
        if (durability <= 0)
        {
            if (decay && belonging != null)
            {
                Manager<ItemManager>.Instance.ItemRemoved("decayed", this);
            }

            Destroy();
        }
        else
        {
            StatsUpdated();
        }
    }

    public virtual float GetQuality()
    {
        return quality;
    }

    /// <summary>
    /// Derived from the "Value" stat and rounded to the nearest whole number.
    /// </summary>
    public virtual int GetValue()
    {
        return Mathf.RoundToInt(GetStat("Value"));
    }

    /// <summary>
    /// Prefers the rolled name that RollBuffs sets; before that it falls back to the base name.
    /// </summary>
    public override string GetName()
    {
        if (name != null)
        {
            return name;
        }

        return base.GetName();
    }
    /// <summary>
    /// Wraps the name in a rich-text color tag; rarity must already be set.
    /// </summary>
    public override string GetRarityColoredName()
    {
        return "<color=#" + ColorUtility.ToHtmlStringRGB(rarity.fontColor) + ">" + GetName() + "</color>";
    }

    /// <summary>
    /// The icon shows the floored "Damage" stat, or else the floored "Contents" stat, or else
    /// nothing.
    /// </summary>
    public override string GetIconText()
    {
        if (HasStat("Damage"))
        {
            return OctoberMath.FloorToInt(GetStat("Damage")).ToString();
        }
        else if (HasStat("Contents"))
        {
            return OctoberMath.FloorToInt(GetStat("Contents")).ToString();
        }

        return "";
    }

    /// <summary>
    /// Values of zero or less show no text.
    /// </summary>
    public override string GetIconValueText()
    {
        int value = GetValue();

        if (value > 0)
        {
            return value.ToString();
        }

        return "";
    }

    public override Color GetIconColor()
    {
        return GetColor("primary");
    }

    /// <summary>
    /// Clear when no rarity is set, so no shadow shows.
    /// </summary>
    public override Color GetIconShadowColor()
    {
        if (rarity != null)
        {
            return rarity.color;
        }

        return Color.clear;
    }

    
    public override Color GetDurabilityColor(Color defaultColor)
    {
        return instancedType.GetDurabilityColor(durability, defaultColor);
    }

    /// <summary>
    /// A world item rebuilds its behavior; an item equipped in an inventory slot refreshes the
    /// holding character's cosmetics; otherwise nothing happens.
    /// </summary>
    public void RefreshBehaviors()
    {
        if (inActor != null)
        {
            Manager<ItemManager>.Instance.RefreshItemBehavior(inActor);
        }
        else if (equippedInSlot != -1)
        {
            Character chara = inInventory.actor as Character;

            if (chara != null && chara.charBeh != null)
            {
                chara.charBeh.RefreshCosmetics();
            }
        }
    }

}

/// <summary>
/// Scene component for an instanced item lying in the world.
/// </summary>
public class InstancedItemBehavior : ItemBehavior
{

    /// <summary>
    /// For each stat that names a sub-object, finds that child transform and turns it on or off
    /// with GetStatSubObjectVisible; names that match no child are skipped.
    /// </summary>
    public void RefreshStatSubobjects()
    {
        InstancedItem instancedItem = (actor as ItemActor).item as InstancedItem;

        for(int i = 0; i < instancedItem.GetStatCount(); i++)
        {
            string subObject = instancedItem.GetStatSubObject(i);

            if (subObject != null)
            {
                Transform findIt = transform.FindInChildren(subObject);

                if (findIt != null)
                {
                    findIt.gameObject.SetActive(instancedItem.GetStatSubObjectVisible(i));
                }
            }
        }
    }
}
