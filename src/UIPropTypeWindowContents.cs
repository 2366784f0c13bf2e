/*
 * Builds the body of a window or tooltip that describes one buildable prop type: its name, its
 * research lock state, the building skill of the player's builders or of one chosen researcher,
 * the quality, health and prestige that skill range is expected to give, the type's extra
 * properties and its ingredients. InstanceTooltip, or the three setters, must fill type,
 * researcher and showResearch before Start runs, because Start reads them to build its labels.
 * Start's local AddLockedLabels sets the shared locked flag. That flag then decides whether the
 * expected-result table or only the base-value table is shown.
 */
using TMPro;
using UnityEngine;

public class UIPropTypeWindowContents : UIWindowContents
{
    /// <summary>
    /// The prop type being described. Start reads it throughout, so it must be set to a non-null
    /// type before Start runs; InstanceTooltip creates no contents at all when given null.
    /// </summary>
    public PropType type
    {
        get;
        private set;
    }
    /// <summary>
    /// When null, the skill section summarizes every faction character assigned to Building; when
    /// set, it shows only this pawn's skill, research progress and assignment.
    /// </summary>
    public Pawn researcher
    {
        get;
        private set;
    }
    /// <summary>
    /// Adds a Complexity line with the entry's research amount, but only on the path with no
    /// researcher and an existing player kingdom.
    /// </summary>
    public bool showResearch
    {
        get;
        private set;
    }
    /// <summary>
    /// Set only by InstanceTooltip, and it shrinks every header from 18 to 16 points.
    /// </summary>
    public bool tooltip
    {
        get;
        private set;
    }

    /// <summary>
    /// The setters only store values; call them before Start, since the content is built from these
    /// values there.
    /// </summary>
    public void SetType
    (
        PropType type
    )
    {
        this.type = type;
    }

    public void SetResearcher
    (
        Pawn researcher
    )
    {
        this.researcher = researcher;
    }

    public void SetShowResearch
    (
        bool showResearch
    )
    {
        this.showResearch = showResearch;
    }

    protected override void Start
    (
    )
    {
        base.Start(
        );

        UIManager manager = Manager<UIManager>.Instance;
        ManagerBehavior behavior = ManagerBehavior.Instance;
        // Tooltips use 16-point headers and full windows use 18; the title label and every
        // AddHeader call share this size.
        float headerSize = tooltip ? 16 : 18;
        // locked is set only inside AddLockedLabels and later switches the stat section to the
        // base-only table; blockedByPrerequisite chooses which requirement line AddLockedLabels
        // shows.
        bool locked = false;
        bool blockedByPrerequisite = false;

        // Lists why the type cannot be built yet.
        void AddLockedLabels
        (
        )
        {
            // Recorded so the rest of Start shows base ranges instead of expected ones.
            locked = true;

            manager.AddPadding(
                window
            ).SetHeight(
                8.0f
            );
            manager.AddLabel(
                window,
                "Locked"
            ).SetFontColor(
                behavior.badUIColor
            ).SetFontStyle(
                FontStyles.Bold
            ).SetFontSize(
                headerSize
            ).SizeHeightToContent(
            ).SizeWidthToContent(
            );

            // The prerequisite is named instead of the skill level when any Building-assigned,
            // non-prisoner member already has enough potential skill but has not unlocked the
            // prerequisite. For example, with a required skill of 8 and a builder at potential 10
            // who lacks the prerequisite, the label reads "Requires " followed by the
            // prerequisite's name.
            if
            (
                type.researchEntry.prerequisite != null
            )
            {
                foreach
                (
                    Pawn pawn
                    in
                    Manager<KingdomManager>.Instance.playerKingdom.members
                )
                {
                    if
                    (
                        pawn.character.IsAssignedTo(
                            "Building"
                        )
                        &&
                        pawn.title.type != PawnTitleType.Prisoner
                        &&
                        pawn.character.GetMaxModifiedAttributeLevel(
                            type.researchEntry.skill
                        ) >= type.researchEntry.requiredSkill
                        &&
                        !pawn.ResearchUnlocked(
                            type.researchEntry.prerequisite
                        )
                    )
                    {
                        blockedByPrerequisite = true;
                    }
                }
            }

            if
            (
                !blockedByPrerequisite
            )
            {
                manager.AddLabel(
                    window,
                    "Requires " + type.researchEntry.skill + " " + type.researchEntry.requiredSkill
                ).SizeWidthToContent(
                );
            }
            else
            {
                manager.AddLabel(
                    window,
                    "Requires " + type.researchEntry.prerequisite.name
                ).SizeWidthToContent(
                );
            }
        }

        // Adds a bold header label to a layout.
        UILabelBehavior AddHeader
        (
            UILayoutBehavior layout,
            string text
        )
        {
            return (UILabelBehavior)manager.AddLabel(
                layout,
                text
            ).SetFontColor(
                behavior.headerTextColor
            ).SetFontStyle(
                FontStyles.Bold
            ).SetFontSize(
                headerSize
            ).SizeHeightToContent(
            );
        }

        // The title is the type's plural name in the title color, sized to its text.
        manager.AddLabel(
            window,
            type.PluralName(
            )
        ).SetFontColor(
            behavior.titleTextColor
        ).SetFontStyle(
            FontStyles.Bold
        ).SetFontSize(
            headerSize
        ).SizeHeightToContent(
        ).SizeWidthToContent(
        );

        // A type without a research entry skips every lock check, so it is never locked.
        if
        (
            type.researchEntry != null
        )
        {
            // Without a researcher, the lock is judged against the player kingdom; if there is no
            // kingdom, no research information is shown.
            if
            (
                researcher == null
            )
            {
                if
                (
                    Manager<KingdomManager>.Instance.playerKingdom != null
                )
                {
                    if
                    (
                        showResearch
                    )
                    {
                        manager.AddLabel(
                            window,
                            "Complexity: " + type.researchEntry.research
                        ).SizeHeightToContent(
                        ).SizeWidthToContent(
                        );
                    }

                    if
                    (
                        !type.researchEntry.AvailableFor(
                            Manager<KingdomManager>.Instance.playerKingdom
                        )
                    )
                    {
                        AddLockedLabels(
                        );
                    }
                }
            }
            else if
            (
                (
                    type.researchEntry.prerequisite != null
                    &&
                    !researcher.ResearchUnlocked(
                        type.researchEntry.prerequisite
                    )
                )
                ||
                !type.researchEntry.AvailableFor(
                    researcher
                )
            )
            {
                // A researcher is locked out either by not having the entry's prerequisite or by
                // failing the entry's own availability test for that pawn.
                AddLockedLabels(
                );
            }
        }

        manager.AddPadding(
            window
        ).SetHeight(
            8.0f
        );

        // The expected-results section first finds a building skill range and then turns it into
        // quality, health and prestige ranges.
        if
        (
            !locked
        )
        {
            // minSkill starts at 20 as a high bound and maxSkill at 0, so counted builders can
            // only lower the first and raise the second.
            int minSkill = 20;
            int maxSkill = 0;

            if
            (
                researcher == null
            )
            {
                // Only faction characters assigned to Building are counted; all others leave both
                // bounds unchanged.
                foreach
                (
                    Character character
                    in
                    Manager<FactionManager>.Instance.playerFaction.characters
                )
                {
                    if
                    (
                        character.IsAssignedTo(
                            "Building"
                        )
                    )
                    {
                        int potential = character.GetMaxModifiedAttributeLevel(
                            "Building"
                        );

                        maxSkill = Mathf.Max(
                            maxSkill,
                            potential
                        );

                        int current = Mathf.RoundToInt(
                            character.stats.GetStatValue(
                                "Building"
                            )
                        );

                        // A builder who already meets the requirement adds their current rounded
                        // skill to the minimum. One who does not, but whose potential is strictly
                        // higher, adds that potential instead. One whose potential is at or below
                        // the requirement is left out. For example, with a required skill of 8:
                        // current 5 with potential 12 gives 12, current 10 gives 10, and current 5
                        // with potential 8 is skipped.
                        if
                        (
                            type.researchEntry == null
                            ||
                            current >= type.researchEntry.requiredSkill
                        )
                        {
                            minSkill = Mathf.Min(
                                minSkill,
                                current
                            );
                        }
                        else if
                        (
                            potential > type.researchEntry.requiredSkill
                        )
                        {
                            minSkill = Mathf.Min(
                                minSkill,
                                potential
                            );
                        }
                    }
                }

                // Keeps the range in order. With no builders the bounds stay at 20 and 0, so both
                // end up as 0 and the label reads "Building: 0".
                if
                (
                    minSkill > maxSkill
                )
                {
                    minSkill = maxSkill;
                }

                AddHeader(
                    window,
                    "Your Builders"
                ).SizeWidthToContent(
                );
            }
            else
            {
                // For one researcher the maximum is their potential. The minimum is their current
                // skill, capped at 20, when it meets the requirement; otherwise it is the
                // potential, so the range shrinks to a single value.
                maxSkill = researcher.character.GetMaxModifiedAttributeLevel(
                    "Building"
                );

                int current = Mathf.RoundToInt(
                    researcher.character.stats.GetStatValue(
                        "Building"
                    )
                );

                if
                (
                    type.researchEntry == null
                    ||
                    current >= type.researchEntry.requiredSkill
                )
                {
                    minSkill = Mathf.Min(
                        minSkill,
                        current
                    );
                }
                else
                {
                    minSkill = maxSkill;
                }

                AddHeader(
                    window,
                    researcher.GetName(
                    )
                ).SizeWidthToContent(
                );

                // Progress is shown as a floored percentage, so 0.456 becomes 45%; an unlocked
                // entry shows Learned instead.
                if
                (
                    type.researchEntry != null
                )
                {
                    if
                    (
                        !researcher.ResearchUnlocked(
                            type.researchEntry
                        )
                    )
                    {
                        manager.AddLabel(
                            window,
                            "Progress: " + OctoberMath.FloorToInt(
                                researcher.ResearchProgress(
                                    type.researchEntry
                                ) * 100.0f
                            ) + "%"
                        );
                    }
                    else
                    {
                        manager.AddLabel(
                            window,
                            "Learned"
                        );
                    }
                }
            }

            // A dashed range is shown only when the bounds differ; equal bounds print a single
            // number.
            if
            (
                maxSkill > minSkill
            )
            {
                manager.AddLabel(
                    window,
                    "Building: " + minSkill + "-" + maxSkill
                );
            }
            else
            {
                manager.AddLabel(
                    window,
                    "Building: " + minSkill
                );
            }

            // Only the single-researcher view can show this warning, because the faction path
            // already counts only builders assigned to Building.
            if
            (
                researcher != null
                &&
                !researcher.character.IsAssignedTo(
                    "Building"
                )
            )
            {
                manager.AddLabel(
                    window,
                    "Not Assigned to Building"
                ).SetFontColor(
                    behavior.badUIColor
                ).SizeWidthToContent(
                );
            }

            manager.AddPadding(
                window
            ).SetHeight(
                8.0f
            );

            // The header columns are 100, 100 and 80 wide, while AddStatRow's columns are 100, 100
            // and 75.
            UILayoutBehavior headerRow = manager.AddHorizontalGroup(
                window
            );

            AddHeader(
                headerRow,
                "Stat"
            ).SetWidth(
                100.0f
            );
            AddHeader(
                headerRow,
                "Potential"
            ).SetWidth(
                100.0f
            );
            AddHeader(
                headerRow,
                "Expected"
            ).SetWidth(
                80.0f
            );

            // A type without a research entry uses a required skill of 0. The low end of quality
            // comes from the minimum skill with 0 as the first argument, and the high end from the
            // maximum skill with 1. Both use the type's difficulty and skill curve.
            float requiredSkill = type.researchEntry != null ? type.researchEntry.requiredSkill : 0;
            float minQuality = Character.DistributedQualityResult(
                0.0f,
                minSkill,
                requiredSkill,
                type.difficulty,
                type.skillCurve
            );
            float maxQuality = Character.DistributedQualityResult(
                1.0f,
                maxSkill,
                requiredSkill,
                type.difficulty,
                type.skillCurve
            );
            // Health grows linearly from 25% of maxHealth at quality 0 to the full maxHealth at
            // quality 1; for example, maxHealth 200 and quality 0.5 give (0.25 + 0.375) * 200 =
            // 125.
            float minHealth = (0.25f + 0.75f * minQuality) * type.maxHealth;
            float maxHealth = (0.25f + 0.75f * maxQuality) * type.maxHealth;

            // Quality fractions are shown as rounded-up percentages next to the fixed 0-100 range.
            AddStatRow(
                "Quality",
                "0-100",
                OctoberMath.CeilToInt(minQuality * 100.0f) + "-" + OctoberMath.CeilToInt(maxQuality * 100.0f),
                Color.white
            );
            AddStatRow(
                "Health",
                OctoberMath.CeilToInt(0.25f * type.maxHealth) + "-" + type.maxHealth,
                OctoberMath.CeilToInt(minHealth) + "-" + OctoberMath.CeilToInt(maxHealth),
                Color.white
            );

            // Prestige grows with the square of quality between minValue and maxValue, and is
            // shown only for types with a positive maxValue; for example, minValue 10, maxValue 50
            // and quality 0.5 give 10 + 0.25 * 40 = 20.
            if
            (
                type.maxValue > 0.0f
            )
            {
                AddStatRow(
                    "Prestige",
                    type.minValue + "-" + type.maxValue,
                    Mathf.RoundToInt(type.minValue + Mathf.Pow(minQuality, 2.0f) * (type.maxValue - type.minValue))
                        + "-"
                        + Mathf.RoundToInt(type.minValue + Mathf.Pow(maxQuality, 2.0f) * (type.maxValue - type.minValue)),
                    Color.yellow
                );
            }
        }
        else
        {
            // Locked types get a two-column table of base ranges only, because no builder skill
            // applies.
            UILayoutBehavior headerRow = manager.AddHorizontalGroup(
                window
            );

            AddHeader(
                headerRow,
                "Stat"
            ).SetWidth(
                100.0f
            );
            AddHeader(
                headerRow,
                "Base"
            ).SetWidth(
                100.0f
            );

            AddBaseStatRow(
                "Quality",
                "0-100",
                Color.white
            );
            AddBaseStatRow(
                "Health",
                OctoberMath.CeilToInt(0.25f * type.maxHealth) + "-" + type.maxHealth,
                Color.white
            );

            if
            (
                type.maxValue > 0.0f
            )
            {
                AddBaseStatRow(
                    "Prestige",
                    type.minValue + "-" + type.maxValue,
                    Color.yellow
                );
            }
        }

        // Each name and value pair the type reports becomes a padded header with its value below
        // it.
        type.VisitTypeProperties(
            new PropType.PropTypePropertyVisitor(
                (
                    string name,
                    string value
                ) =>
                {
                    manager.AddPadding(
                        window
                    ).SetHeight(
                        8.0f
                    );
                    AddHeader(
                        window,
                        name
                    ).SizeWidthToContent(
                    );
                    manager.AddLabel(
                        window,
                        value
                    ).SizeWidthToContent(
                    );
                }
            )
        );

        // Ingredients are listed as the count followed by the filter's string form, and only when
        // a filter exists.
        if
        (
            type.buildItemFilter != null
        )
        {
            manager.AddPadding(
                window
            ).SetHeight(
                8.0f
            );
            AddHeader(
                window,
                "Ingredients"
            ).SizeWidthToContent(
            );
            manager.AddLabel(
                window,
                type.buildItemCount + " " + type.buildItemFilter
            );
        }
    }

    /// <summary>
    /// Creates the contents inside a tooltip popup and fills them in; a null type adds nothing.
    /// tooltip has no setter method, so it is assigned here directly, which only code in this class
    /// can do.
    /// </summary>
    public static void InstanceTooltip
    (
        UIWindowBehavior popup,
        PropType type,
        Pawn researcher = null,
        bool showResearch = false
    )
    {
        if
        (
            type != null
        )
        {
            UIPropTypeWindowContents contents = popup.InstanceContents<UIPropTypeWindowContents>(
            );

            contents.SetType(
                type
            );
            contents.SetResearcher(
                researcher
            );
            contents.SetShowResearch(
                showResearch
            );
            contents.tooltip = true;
        }
    }

    /// <summary>
    /// Adds a row with a stat's possible range and its expected range.
    /// </summary>
    private void AddStatRow
    (
        string stat,
        string theoretical,
        string current,
        Color color
    )
    {
        // Three columns: the stat name, 100 wide in the default color; the theoretical range, 100
        // wide; and the expected range, 75 wide. The last two are tinted.
        UILayoutBehavior row = Manager<UIManager>.Instance.AddHorizontalGroup(
            window
        );

        Manager<UIManager>.Instance.AddLabel(
            row,
            stat
        ).SetWidth(
            100.0f
        );
        Manager<UIManager>.Instance.AddLabel(
            row,
            theoretical
        ).SetFontColor(
            color
        ).SetWidth(
            100.0f
        );
        Manager<UIManager>.Instance.AddLabel(
            row,
            current
        ).SetFontColor(
            color
        ).SetWidth(
            75.0f
        );
    }

    /// <summary>
    /// Adds a row with a stat's base range.
    /// </summary>
    private void AddBaseStatRow
    (
        string stat,
        string theoretical,
        Color color
    )
    {
        // Unlike AddStatRow, the stat name is tinted too, and the base range column is 75 wide.
        UILayoutBehavior row = Manager<UIManager>.Instance.AddHorizontalGroup(
            window
        );

        Manager<UIManager>.Instance.AddLabel(
            row,
            stat
        ).SetFontColor(
            color
        ).SetWidth(
            100.0f
        );
        Manager<UIManager>.Instance.AddLabel(
            row,
            theoretical
        ).SetFontColor(
            color
        ).SetWidth(
            75.0f
        );
    }
}
