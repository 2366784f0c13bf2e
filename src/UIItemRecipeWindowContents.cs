/*
 * Builds the body of a window or tooltip that describes one item recipe: a title, whether the
 * recipe's research is locked, the skill range of whoever would craft it, rarity odds, a table of
 * item stats, the ingredients and any opinions about the crafted item. Everything is built once in
 * Start from the recipe and crafter properties, so SetRecipe and, if wanted, SetCrafter must run
 * before Start does; InstanceTooltip sets them right after instancing. With no crafter the numbers
 * are pooled over the player faction's characters, and with one they describe that character
 * alone. Instanced item types get quality, rarity and per-stat rows, stacked types get nutrition,
 * value and durability rows, and local functions shared by both branches append rows to the same
 * window.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;

public class UIItemRecipeWindowContents : UIWindowContents
{
    /// <summary>
    /// The recipe that Start reads throughout. It must be non-null by then, because the title line
    /// dereferences it without a check.
    /// </summary>
    public ItemRecipe recipe { get; private set; }
    public void SetRecipe(ItemRecipe recipe)
    {
        this.recipe = recipe;
    }

    /// <summary>
    /// Optional character to evaluate. When it is null, skill ranges and research checks are
    /// computed over the player faction, and the lock test uses the player kingdom.
    /// </summary>
    public Character crafter { get; private set; }
    public void SetCrafter(Character crafter)
    {
        this.crafter = crafter;
    }

    /// <summary>
    /// Only chooses header and title font sizes: 16 when true, 18 otherwise. It is set only by
    /// InstanceTooltip.
    /// </summary>
    public bool tooltip { get; private set; }

    /// <summary>
    /// Appends all labels in a fixed top-to-bottom order: title, lock notice, crafter and skill
    /// section, rarity, stat table, ingredients, then opinions. Each row is added as soon as it is
    /// computed, so moving a step also moves its rows in the window.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        // Instanced item definitions show their plural form. Any other type falls back to GetName.
        Manager<UIManager>.Instance.AddLabel(window, recipe.type.definition is InstancedItemType definition ? definition.ToPluralString() : recipe.type.GetName()).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();
        
        // The attribute that governs this recipe. It is the research entry's skill when there is
        // one, otherwise the relevant attribute of the first job whose command list contains the
        // recipe's command type. It stays null if neither applies, and only the stacked item
        // branch reads it.
        string skill = null;

        if (recipe.researchEntry != null)
        {
            skill = recipe.researchEntry.skill;
        }
        else if (recipe.commandType != null)
        {
            // An unknown command type name yields null here, which leaves skill unset.
            if (Manager<CommandManager>.Instance.GetCommandType(recipe.commandType) is var commandType && commandType != null)
            {
                foreach (var job in Manager<CommandManager>.Instance.jobs)
                {
                    // CommandTypeIndex returns -1 when the job lacks the command type. The break
                    // makes the first matching job win.
                    if (job.CommandTypeIndex(commandType) != -1)
                    {
                        skill = job.relevantAttribute;
                        break;
                    }
                }
            }
        }

        // researchLocked switches the stat tables below to the base-only layout. researchEnabled
        // picks which requirement the lock notice shows.
        bool researchLocked = false;
        bool researchEnabled = false;

        if (recipe.researchEntry != null)
        {
            if (crafter == null)
            {
                // When there is no player kingdom, the recipe is never shown as locked in the
                // faction view.
                if (Manager<KingdomManager>.Instance.playerKingdom != null && !recipe.researchEntry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom))
                {
                    researchLocked = true;

                    Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
                    Manager<UIManager>.Instance.AddLabel(window, "Locked").SetFontColor(ManagerBehavior.Instance.badUIColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();

                    // Sets researchEnabled when at least one character assigned to Crafting, who
                    // is not a prisoner, reaches the required modified skill level and has not
                    // unlocked the prerequisite. In that case the notice names the prerequisite
                    // instead of the skill level.
                    foreach (var character in Manager<FactionManager>.Instance.playerFaction.characters)
                    {
                        if (character.IsAssignedTo("Crafting") && character.pawn.title.type != PawnTitleType.Prisoner && character.GetMaxModifiedAttributeLevel(recipe.researchEntry.skill) >= recipe.researchEntry.requiredSkill && !character.pawn.ResearchUnlocked(recipe.researchEntry.prerequisite))
                        {
                            researchEnabled = true;
                        }
                    }

                    if (!researchEnabled)
                    {
                        // For example, a requiredSkill of 5 renders "Requires: ", then the skill
                        // name, then " 5".
                        Manager<UIManager>.Instance.AddLabel(window, "Requires: " + recipe.researchEntry.skill + " " + recipe.researchEntry.requiredSkill).SizeWidthToContent();
                    }
                    else
                    {
                        Manager<UIManager>.Instance.AddLabel(window, "Requires: " + recipe.researchEntry.prerequisite.name).SizeWidthToContent();
                    }
                }
            }
            else
            {
                // A crafter is locked out when the prerequisite is not unlocked or the entry is
                // not available to its pawn.
                if ((recipe.researchEntry.prerequisite != null && !crafter.pawn.ResearchUnlocked(recipe.researchEntry.prerequisite)) || !recipe.researchEntry.AvailableFor(crafter.pawn))
                {
                    researchLocked = true;

                    Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
                    Manager<UIManager>.Instance.AddLabel(window, "Locked").SetFontColor(ManagerBehavior.Instance.badUIColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();

                    // Same test as the faction loop, applied to the single crafter but without the
                    // assignment and prisoner checks.
                    if (crafter.GetMaxModifiedAttributeLevel(recipe.researchEntry.skill) >= recipe.researchEntry.requiredSkill && !crafter.pawn.ResearchUnlocked(recipe.researchEntry.prerequisite))
                    {
                        researchEnabled = true;
                    }

                    if (!researchEnabled)
                    {
                        Manager<UIManager>.Instance.AddLabel(window, "Requires: " + recipe.researchEntry.skill + " " + recipe.researchEntry.requiredSkill).SizeWidthToContent();
                    }
                    else
                    {
                        Manager<UIManager>.Instance.AddLabel(window, "Requires: " + recipe.researchEntry.prerequisite.name).SizeWidthToContent();
                    }
                }
            }
        }

        // The level the recipe's research demands, or 0 when there is no research. Crafting levels
        // are measured above it for durability, and it is passed alongside them to the quality
        // curve.
        var baseSkill = recipe.researchEntry != null ? recipe.researchEntry.requiredSkill : 0;

        if (recipe.type is InstancedItemType instancedItemType)
        {
            // A locked recipe shows only the theoretical range that any crafted item of this type
            // can fall in. There is no column for what a crafter would be expected to produce.
            if (researchLocked)
            {
                Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
                var header = Manager<UIManager>.Instance.AddHorizontalGroup(window);
                Manager<UIManager>.Instance.AddLabel(header, "Stat").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(100);
                Manager<UIManager>.Instance.AddLabel(header, "Base").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(100);

                AddBaseStatRow("Quality", "0-100", Color.white);
                // Durability spans half to full maximum. With maxDurability 45 the text is
                // "22.5-45", because the lower bound is formatted as an unrounded float.
                AddBaseStatRow("Durability", (0.5f * instancedItemType.maxDurability).ToString() + "-" + OctoberMath.CeilToInt(1f * instancedItemType.maxDurability).ToString(), Color.white);
                if (!instancedItemType.indoorDecayAfter.IsZero())
                {
                    // Base lifetime runs from half to double the indoor decay time. TimeUntil,
                    // applied to the current time plus each offset, turns the seconds into display
                    // text.
                    float low = 0.5f * instancedItemType.indoorDecayAfter.Seconds();
                    float high = 2f * instancedItemType.indoorDecayAfter.Seconds();

                    AddBaseStatRow("Lifetime", Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + low) + "-" + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + high), Color.white);
                }
                else
                {
                    AddBaseStatRow("Lifetime", "Forever", Color.white);
                }

                // Stats whose formula is None are skipped. Each remaining stat is evaluated at
                // quality 0 with half durability and at quality 1 with full durability to give its
                // bounds. The stat named "Value" gets a "c" suffix and the value colour.
                for (int i = 0; i < instancedItemType.stats.Count; i++)
                {
                    if (instancedItemType.stats[i].formula != InstancedItemStatFormula.None)
                    {
                        string postString = null;
                        Color color = Color.white;
                        if (instancedItemType.stats[i].name == "Value")
                        {
                            postString = "c";
                            color = ManagerBehavior.Instance.valueColor;
                        }
                        AddBaseStatRow(instancedItemType.stats[i].name, OctoberMath.FloorToInt(instancedItemType.GetStat(i, 0f, 0.5f * instancedItemType.maxDurability)).ToString() + "-" + OctoberMath.FloorToInt(instancedItemType.GetStat(i, 1f, 1f * instancedItemType.maxDurability)).ToString() + postString, color);
                    }
                }
            }
            else
            {
                Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);

                // Starting values: low begins at 20 so any qualifying level lowers it, and high
                // begins at 0 so any modified level raises it.
                int craftingLow = 20;
                int craftingHigh = 0;

                // Only characters assigned to "Crafting" count. High is the best modified level.
                // Low is the lowest base level among those who meet the research requirement. A
                // character below the requirement counts with their modified level, but only if
                // that exceeds the requirement; otherwise they do not affect low. Example with
                // requiredSkill 4: A (base 6, modified 8) and B (base 3, modified 5) give high 8
                // and low min(6, 5) = 5, shown as "Crafting: 5-8".
                if (crafter == null)
                {
                    foreach (var character in Manager<FactionManager>.Instance.playerFaction.characters)
                    {
                        if (character.IsAssignedTo("Crafting"))
                        {
                            var modifiedLevel = character.GetMaxModifiedAttributeLevel("Crafting");
                            craftingHigh = Mathf.Max(craftingHigh, modifiedLevel);

                            var level = Mathf.RoundToInt(character.stats.GetStatValue("Crafting"));
                            if (recipe.researchEntry == null || level >= recipe.researchEntry.requiredSkill)
                            {
                                craftingLow = Mathf.Min(craftingLow, level);
                            }
                            else if (modifiedLevel > recipe.researchEntry.requiredSkill)
                            {
                                craftingLow = Mathf.Min(craftingLow, modifiedLevel);
                            }
                        }
                    }

                    // If no character qualifies, low is still 20 and high is 0. Clamping makes
                    // both 0 instead of showing an inverted range.
                    if (craftingLow > craftingHigh)
                    {
                        craftingLow = craftingHigh;
                    }

                    Manager<UIManager>.Instance.AddLabel(window, "Your Crafters").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();
                }
                else
                {
                    // For one crafter the range runs from base level to modified level. When the
                    // base level falls short of the research requirement, both ends use the
                    // modified level. The Min with 20 caps the base level at 20.
                    craftingHigh = crafter.GetMaxModifiedAttributeLevel("Crafting");
                    
                    var level = Mathf.RoundToInt(crafter.stats.GetStatValue("Crafting"));
                    if (recipe.researchEntry == null || level >= recipe.researchEntry.requiredSkill)
                    {
                        craftingLow = Mathf.Min(craftingLow, level);
                    }
                    else
                    {
                        craftingLow = craftingHigh;
                    }

                    Manager<UIManager>.Instance.AddLabel(window, crafter.GetName()).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();
                    if (recipe.researchEntry != null)
                    {
                        if (!crafter.pawn.ResearchUnlocked(recipe.researchEntry))
                        {
                            // Progress is a fraction scaled to a whole percent and floored, so
                            // 0.996 shows as 99%.
                            Manager<UIManager>.Instance.AddLabel(window, "Progress: " + OctoberMath.FloorToInt(crafter.pawn.ResearchProgress(recipe.researchEntry) * 100f) + "%");
                        }
                        else
                        {
                            Manager<UIManager>.Instance.AddLabel(window, "Learned");
                        }
                    }
                }

                // A single number is shown whenever high does not exceed low. This also covers a
                // base level above the modified level.
                if (craftingHigh > craftingLow)
                {
                    Manager<UIManager>.Instance.AddLabel(window, "Crafting: " + craftingLow + "-" + craftingHigh);
                }
                else
                {
                    Manager<UIManager>.Instance.AddLabel(window, "Crafting: " + craftingLow);
                }

                // The warning appears only for a named crafter, since the faction view already
                // filters by assignment.
                if (crafter != null && !crafter.IsAssignedTo("Crafting"))
                {
                    Manager<UIManager>.Instance.AddLabel(window, "Not Assigned to Crafting").SetFontColor(ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
                }

                if (instancedItemType.hasRarity)
                {
                    // Rarity odds are estimated at both ends of the skill range. Each count is how
                    // many of the percent-step rolls land in that tier.
                    AddQualityChances(craftingLow, out var lowEpic, out var lowRare, out var lowUncommon);

                    AddQualityChances(craftingHigh, out var highEpic, out var highRare, out var highUncommon);

                    // Tiers the best crafter can never reach are left out. The Rarity header
                    // appears only if at least one tier is reachable.
                    if (highEpic > 0 || highRare > 0 || highUncommon > 0)
                    {
                        Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
                        Manager<UIManager>.Instance.AddLabel(window, "Rarity").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();
                    }

                    if (highEpic > 0)
                    {
                        AddRarityRow(Manager<ItemManager>.Instance.GetRarity("Epic"), lowEpic, highEpic);
                    }
                    if (highRare > 0)
                    {
                        AddRarityRow(Manager<ItemManager>.Instance.GetRarity("Rare"), lowRare, highRare);
                    }
                    if (highUncommon > 0)
                    {
                        AddRarityRow(Manager<ItemManager>.Instance.GetRarity("Uncommon"), lowUncommon, highUncommon);
                    }
                }

                Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
                var header = Manager<UIManager>.Instance.AddHorizontalGroup(window);
                Manager<UIManager>.Instance.AddLabel(header, "Stat").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(100);
                Manager<UIManager>.Instance.AddLabel(header, "Potential").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(100);
                Manager<UIManager>.Instance.AddLabel(header, "Expected").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(80);

                // The lower bound pairs the worst roll (0) with the lowest level, and the upper
                // bound pairs the best roll (1) with the highest level, giving the widest expected
                // spread. Both are fractions that are later scaled to 0-100.
                float qualityLow = Character.DistributedQualityResult(0f, craftingLow, baseSkill, recipe.qualityDifficulty, recipe.skillCurve);
                float qualityHigh = Character.DistributedQualityResult(1f, craftingHigh, baseSkill, recipe.qualityDifficulty, recipe.skillCurve);
                // Quality fractions are shown as ceiled percents, so 0.123 displays as 13.
                AddStatRow("Quality", "0-100", OctoberMath.CeilToInt(qualityLow * 100f).ToString() + "-" + OctoberMath.CeilToInt(qualityHigh * 100f).ToString(), Color.white);

                // Levels below baseSkill give a surplus of 0, and the surplus is divided by 20.
                // For example, craftingLow 5 with baseSkill 4 passes 0.05. The result is offset by
                // 0.5 and capped at 1 before being scaled by maxDurability.
                float durabilityLow = Mathf.Min(0.5f + Character.DistributedResult(0f,  Mathf.Max(craftingLow - baseSkill, 0f) / 20f, recipe.durabilityDifficulty + 0.5f, 2f, 1f), 1f) * instancedItemType.maxDurability;
                float durabilityHigh = Mathf.Min(0.5f + Character.DistributedResult(1f,  Mathf.Max(craftingHigh - baseSkill, 0f) / 20f, recipe.durabilityDifficulty + 0.5f, 2f, 1f), 1f) * instancedItemType.maxDurability;
                AddStatRow("Durability", (0.5f * instancedItemType.maxDurability).ToString() + "-" + OctoberMath.CeilToInt(instancedItemType.maxDurability).ToString(), OctoberMath.CeilToInt(durabilityLow).ToString() + "-" + OctoberMath.CeilToInt(durabilityHigh).ToString(), Color.white);

                if (!instancedItemType.indoorDecayAfter.IsZero())
                {
                    float baseLow = 0.5f * instancedItemType.indoorDecayAfter.Seconds();
                    float baseHigh = 2f * instancedItemType.indoorDecayAfter.Seconds();

                    // Expected lifetime is the durability fraction times the decay time times (1 +
                    // quality squared). Example: fraction 0.8, decay 1000 seconds and quality 0.5
                    // give 0.8 × 1000 × 1.25 = 1000 seconds.
                    float low = (durabilityLow / instancedItemType.maxDurability) * (instancedItemType.indoorDecayAfter.Seconds() * (1f + Mathf.Pow(qualityLow, 2f)));
                    float high = (durabilityHigh / instancedItemType.maxDurability) * (instancedItemType.indoorDecayAfter.Seconds() * (1f + Mathf.Pow(qualityHigh, 2f)));
                    AddStatRow("Lifetime", Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + baseLow) + "-" + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + baseHigh), Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + low) + "-" + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + high), Color.white);
                }
                else
                {
                    AddStatRow("Lifetime", "Forever", "Forever", Color.white);
                }

                for (int i = 0; i < instancedItemType.stats.Count; i++)
                {
                    if (instancedItemType.stats[i].formula != InstancedItemStatFormula.None)
                    {
                        string postString = null;
                        Color color = Color.white;
                        if (instancedItemType.stats[i].name == "Value")
                        {
                            postString = "c";
                            color = ManagerBehavior.Instance.valueColor;
                        }
                        // The Potential column repeats the theoretical bounds. The Expected column
                        // evaluates the stat at the quality and durability bounds computed above.
                        AddStatRow(instancedItemType.stats[i].name, OctoberMath.FloorToInt(instancedItemType.GetStat(i, 0f, 0.5f * instancedItemType.maxDurability)).ToString() + "-" + OctoberMath.FloorToInt(instancedItemType.GetStat(i, 1f, 1f * instancedItemType.maxDurability)).ToString() + postString, OctoberMath.FloorToInt(instancedItemType.GetStat(i, qualityLow, durabilityLow)).ToString() + "-" + OctoberMath.FloorToInt(instancedItemType.GetStat(i, qualityHigh, durabilityHigh)).ToString() + postString, color);
                    }
                }
            }
        }
        else if (recipe.type is StackedItemType stackedItemType)
        {
            // The local function captures statsHeaderAdded. The "Stats" header and its padding are
            // therefore added once, just before the first stat row, and not at all if no row is
            // shown.
            bool statsHeaderAdded = false;
            void AddHeaderIfNeeded()
            {
                if (!statsHeaderAdded)
                {
                    statsHeaderAdded = true;
                    Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
                    Manager<UIManager>.Instance.AddLabel(window, "Stats").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();
                }
            }

            if (stackedItemType is INutrition nutrition)
            {
                // Nutrition that is zero or negative is not listed.
                float nutritionPerValue = nutrition.NutritionPer();
                if (nutritionPerValue > 0f)
                {
                    AddHeaderIfNeeded();
                    Manager<UIManager>.Instance.AddLabel(AddLabeledRow("Nutrition Per"), nutritionPerValue.ToString("0.00#")).SizeWidthToContent();
                }
                float moodBoost = nutrition.MoodBoost();
                if (moodBoost != 0f)
                {
                    AddHeaderIfNeeded();
                    // Mood boost is shown as a signed percent: 0.05 renders "+5" and -0.125
                    // renders "-12.5".
                    Manager<UIManager>.Instance.AddLabel(AddLabeledRow("Base Esteem"), (moodBoost * 100f).ToString("+#.##;-#.##")).SizeWidthToContent();
                }
            }
            if (stackedItemType.consumableModifiers != null)
            {
                foreach (var statMod in stackedItemType.consumableModifiers)
                {
                    if (statMod.name == "Food")
                    {
                        continue; // Skip adding food value, as this is already provided by "Nutrition Per"
                    }
                    AddHeaderIfNeeded();
                    Manager<UIManager>.Instance.AddLabel(AddLabeledRow(statMod.name + " Per"), Mathf.RoundToInt(statMod.delta).ToString()).SizeWidthToContent();
                }
            }

            if (stackedItemType.value > 0f)
            {
                AddHeaderIfNeeded();
                // Value is divided by stackLimit to give a per-unit figure: value 10 with
                // stackLimit 4 shows "2.50c".
                Manager<UIManager>.Instance.AddLabel(AddLabeledRow("Value Per"), (stackedItemType.value / stackedItemType.stackLimit).ToString("0.00") + "c").SetFontColor(ManagerBehavior.Instance.valueColor).SizeWidthToContent();
            }

            if (researchLocked)
            {
                Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
                var header = Manager<UIManager>.Instance.AddHorizontalGroup(window);
                Manager<UIManager>.Instance.AddLabel(header, "Stat").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(100);
                Manager<UIManager>.Instance.AddLabel(header, "Base").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(100);
           
                // Locked stacked items show durability from half to full maximum. Unlike instanced
                // items, their lifetime runs from half to one times the decay time.
                AddBaseStatRow("Durability", (0.5f * stackedItemType.maxDurability).ToString() + "-" + OctoberMath.CeilToInt(stackedItemType.maxDurability).ToString(), Color.white);
                if (!stackedItemType.indoorDecayAfter.IsZero())
                {
                    float low = 0.5f * stackedItemType.indoorDecayAfter.Seconds();
                    float high = 1f * stackedItemType.indoorDecayAfter.Seconds();

                    AddBaseStatRow("Lifetime", Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + low) + "-" + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + high), Color.white);
                }
                else
                {
                    AddBaseStatRow("Lifetime", "Forever", Color.white);
                }
            }
            else
            {
                Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);

                // Same range computation as the instanced branch, but keyed on the skill chosen at
                // the top of Start instead of the fixed "Crafting" attribute. In the faction view
                // it is headed "Assigned".
                int craftingLow = 20;
                int craftingHigh = 0;

                if (crafter == null)
                {
                    foreach (var character in Manager<FactionManager>.Instance.playerFaction.characters)
                    {
                        if (character.IsAssignedTo(skill))
                        {
                            var modifiedLevel = character.GetMaxModifiedAttributeLevel(skill);
                            craftingHigh = Mathf.Max(craftingHigh, modifiedLevel);

                            var level = Mathf.RoundToInt(character.stats.GetStatValue(skill));
                            if (recipe.researchEntry == null || level >= recipe.researchEntry.requiredSkill)
                            {
                                craftingLow = Mathf.Min(craftingLow, level);
                            }
                            else if (modifiedLevel > recipe.researchEntry.requiredSkill)
                            {
                                craftingLow = Mathf.Min(craftingLow, modifiedLevel);
                            }
                        }
                    }

                    if (craftingLow > craftingHigh)
                    {
                        craftingLow = craftingHigh;
                    }

                    Manager<UIManager>.Instance.AddLabel(window, "Assigned").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();
                }
                else
                {
                    craftingHigh = crafter.GetMaxModifiedAttributeLevel(skill);

                    var level = Mathf.RoundToInt(crafter.stats.GetStatValue(skill));
                    if (recipe.researchEntry == null || level >= recipe.researchEntry.requiredSkill)
                    {
                        craftingLow = Mathf.Min(craftingLow, level);
                    }
                    else
                    {
                        craftingLow = craftingHigh;
                    }

                    Manager<UIManager>.Instance.AddLabel(window, crafter.GetName()).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();
                    if (recipe.researchEntry != null)
                    {
                        if (!crafter.pawn.ResearchUnlocked(recipe.researchEntry))
                        {
                            Manager<UIManager>.Instance.AddLabel(window, "Progress: " + OctoberMath.FloorToInt(crafter.pawn.ResearchProgress(recipe.researchEntry) * 100f) + "%");
                        }
                        else
                        {
                            Manager<UIManager>.Instance.AddLabel(window, "Learned");
                        }
                    }
                }

                // Labels here use the recipe's skill name in place of "Crafting".
                if (craftingHigh > craftingLow)
                {
                    Manager<UIManager>.Instance.AddLabel(window, skill + ": " + craftingLow + "-" + craftingHigh);
                }
                else
                {
                    Manager<UIManager>.Instance.AddLabel(window, skill + ": " + craftingLow);
                }

                if (crafter != null && !crafter.IsAssignedTo(skill))
                {
                    Manager<UIManager>.Instance.AddLabel(window, "Not Assigned to " + skill).SetFontColor(ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
                }
                Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
                var header = Manager<UIManager>.Instance.AddHorizontalGroup(window);
                Manager<UIManager>.Instance.AddLabel(header, "Stat").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(100);
                Manager<UIManager>.Instance.AddLabel(header, "Potential").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(100);
                Manager<UIManager>.Instance.AddLabel(header, "Expected").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SetWidth(80);

                // Durability bounds use the same formula as instanced items.
                float durabilityLow = Mathf.Min(0.5f + Character.DistributedResult(0f,  Mathf.Max(craftingLow - baseSkill, 0f) / 20f, recipe.durabilityDifficulty + 0.5f, 2f, 1f), 1f) * stackedItemType.maxDurability;
                float durabilityHigh = Mathf.Min(0.5f + Character.DistributedResult(1f,  Mathf.Max(craftingHigh - baseSkill, 0f) / 20f, recipe.durabilityDifficulty + 0.5f, 2f, 1f), 1f) * stackedItemType.maxDurability;
                AddStatRow("Durability", (0.5f * stackedItemType.maxDurability).ToString() + "-" + OctoberMath.CeilToInt(stackedItemType.maxDurability).ToString(), OctoberMath.CeilToInt(durabilityLow).ToString() + "-" + OctoberMath.CeilToInt(durabilityHigh).ToString(), Color.white);

                if (!stackedItemType.indoorDecayAfter.IsZero())
                {
                    float baseLow = 0.5f * stackedItemType.indoorDecayAfter.Seconds();
                    float baseHigh = 1f * stackedItemType.indoorDecayAfter.Seconds();

                    // Stacked items have no quality term, so expected lifetime scales only with
                    // the durability fraction. A fraction of 0.6 on a 1000-second decay gives 600
                    // seconds.
                    float low = (durabilityLow / stackedItemType.maxDurability) * (stackedItemType.indoorDecayAfter.Seconds());
                    float high = (durabilityHigh / stackedItemType.maxDurability) * (stackedItemType.indoorDecayAfter.Seconds());
                    AddStatRow("Lifetime", Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + baseLow) + "-" + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + baseHigh), Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + low) + "-" + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + high), Color.white);
                }
                else
                {
                    AddStatRow("Lifetime", "Forever", "Forever", Color.white);
                }
            }
        }

        Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
        Manager<UIManager>.Instance.AddLabel(window, "Ingredients").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();

        // Item ingredients show their count and filter. Nutrition ingredients show the amount and
        // how many distinct sources are needed, with singular wording for one source. Other
        // ingredient kinds add nothing.
        foreach (var ingredient in recipe.ingredients)
        {
            if (ingredient is ItemRecipeIngredient i)
            {
                Manager<UIManager>.Instance.AddLabel(window, i.count + " " + ingredient.filter);
            }
            else if (ingredient is NutritionRecipeIngredient n)
            {
                if (n.sources > 1)
                {
                    Manager<UIManager>.Instance.AddLabel(window, n.nutrition + " Nutrition\nFrom " + n.sources + " different sources").SizeWidthToContent().SizeHeightToContent();
                }
                else
                {
                    Manager<UIManager>.Instance.AddLabel(window, n.nutrition + " Nutrition\nFrom 1 source").SizeWidthToContent().SizeHeightToContent();
                }
            }
        }

        // Opinions attach to the item type itself if it is flagged as a subject. Otherwise they
        // attach to the nearest ancestor category flagged as one, found by walking parent links
        // until null.
        ISubject subject = null;

        if (recipe.type.subject)
        {
            subject = recipe.type;
        }
        else
        {
            for (ItemCategory itemCategory = recipe.type.category; itemCategory != null; itemCategory = itemCategory.parent)
            {
                if (itemCategory.subject)
                {
                    subject = itemCategory;
                    break;
                }
            }
        }

        if (subject != null)
        {
            Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
            Manager<UIManager>.Instance.AddLabel(window, "Opinions").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();

            // BucketOpinions decides whether the nested list is shown. When it returns false, the
            // section shows "None".
            if (UIOpinionsWindowContents.BucketOpinions(subject))
            {
                // The nested window has no sprite, padding or spacing, so the opinions list sits
                // flush inside this window.
                var contents = Manager<UIManager>.Instance.AddWindow(window);
                contents.SetSprite(null);
                contents.SetPadding(new RectOffset());
                contents.SetSpacing(0);
                contents.InstanceContents<UIOpinionsWindowContents>();
            }
            else
            {
                Manager<UIManager>.Instance.AddLabel(window, "None").SetFontColor(Color.white).SizeWidthToContent();
            }
        }

        // Two-column row for the locked layout. Its widths match the Stat and Base headers.
        void AddBaseStatRow(string stat, string theoretical, Color color)
        {
            var row = Manager<UIManager>.Instance.AddHorizontalGroup(window);
            Manager<UIManager>.Instance.AddLabel(row, stat).SetWidth(100);
            Manager<UIManager>.Instance.AddLabel(row, theoretical).SetFontColor(color).SetWidth(100);
        }

        // Steps the roll down from 1 in 0.01 increments and classifies the quality result at the
        // given level: 0.95 and up is epic, 0.85 and up is rare, and 0.6 and up is uncommon. The
        // loop stops at the first roll whose result falls below 0.6, so only the top run of rolls
        // is counted, and each count approximates a percent chance. Example: if rolls 1.00 through
        // 0.97 reach 0.95, epic is 4.
        void AddQualityChances(float precision, out int epic, out int rare, out int uncommon)
        {
            epic = 0;
            rare = 0;
            uncommon = 0;

            for (float quality = 1f; quality >= 0f; quality = quality - 0.01f)
            {
                float value = Character.DistributedQualityResult(quality, precision, baseSkill, recipe.qualityDifficulty, recipe.skillCurve);

                if (value >= 0.95f)
                {
                    epic++;
                }
                else if (value >= 0.85f)
                {
                    rare++;
                }
                else if (value >= 0.6f)
                {
                    uncommon++;
                }
                else
                {
                    break;
                }
            }
        }

        // Shows the rarity name in its own colour, then "low-high%", or a single percent when both
        // ends match.
        void AddRarityRow(ItemRarity rarity, int low, int high)
        {
            var row = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetChildAlignment(TextAnchor.MiddleLeft);
            Manager<UIManager>.Instance.AddLabel(row, rarity.name).SetFontColor(rarity.fontColor).SetWidth(100);
            if (low != high)
            {
                Manager<UIManager>.Instance.AddLabel(row, low + "-" + high + "%").SizeWidthToContent();
            }
            else
            {
                Manager<UIManager>.Instance.AddLabel(row, high + "%").SizeWidthToContent();
            }
        }

        // Three-column row that lines up under the Stat, Potential and Expected headers.
        void AddStatRow(string stat, string theoretical, string current, Color color)
        {
            var row = Manager<UIManager>.Instance.AddHorizontalGroup(window);
            Manager<UIManager>.Instance.AddLabel(row, stat).SetWidth(100);
            Manager<UIManager>.Instance.AddLabel(row, theoretical).SetFontColor(color).SetWidth(100);
            Manager<UIManager>.Instance.AddLabel(row, current).SetFontColor(color).SetWidth(75);
        }
    }

    /// <summary>
    /// Fills a popup with recipe contents in tooltip mode. A null recipe leaves the popup without
    /// contents. Start reads the values set here, so they must be assigned before it runs.
    /// </summary>
    public static void InstanceTooltip(UIWindowBehavior popup, ItemRecipe recipe, Character crafter = null)
    {
        if (recipe != null)
        {
            var windowContents = popup.InstanceContents<UIItemRecipeWindowContents>();

            windowContents.SetRecipe(recipe);
            windowContents.SetCrafter(crafter);
            windowContents.tooltip = true;
        }
    }
}
