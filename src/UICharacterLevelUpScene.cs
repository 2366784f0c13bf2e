/*
 * Runs the level-up screen for one character, which SetCharacter must supply before Start runs.
 * When banked experience covers the next level, Start records the level, max health and
 * attributes, applies the banked levels, and queues a timed animation. That animation fills the
 * experience bar once per level gained, reveals the level, health and changed-attribute deltas,
 * then shows a Continue button. The stage field drives the rest: 0 is that summary, 1 is a roll in
 * which Update keeps swapping random abilities into three icons until each slot's stop time, and 2
 * is the choice, where clicking an icon adds that ability. After a pick, another roll starts if
 * the character can take a further ability; otherwise the scene closes. Showing the character
 * sheet pushes portrait and property panels in front, and OnDisable pops them however the scene
 * ends.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class UICharacterLevelUpScene : UIScene
{
    /// <summary>
    /// Pairs an attribute name, used to look up its tooltip, with the text shown for its row, such
    /// as "Strength: 5 (+1)".
    /// </summary>
    private struct AttributeDelta
    {
        public string attribute;

        public string delta;

        public AttributeDelta(string attribute, string delta)
        {
            this.attribute = attribute;
            this.delta = delta;
        }
    }

    private Character character;

    private const int DisplayedSkillRows = 6;

    private const int AbilityChoices = 3;

    /// <summary>
    /// One label per visible row of the skill list; DisplaySkillRow and DisplayBlankSkillRow fill
    /// them by row position.
    /// </summary>
    private UILabelBehavior[] skillLabels = new UILabelBehavior[6];

    /// <summary>
    /// Rerolls left for the current choice. Each fresh roll from Progress, Start or AbilityChosen
    /// resets it to the number of abilities the character already owns, and the Reroll button
    /// decrements it.
    /// </summary>
    private int rerolls;

    private List<UIAbilityIcon> abilityIcons = new List<UIAbilityIcon>();

    /// <summary>
    /// Time at which each slot next swaps to a new random ability; float.MaxValue marks a slot that
    /// is not rolling, which also keeps Update from locking it a second time.
    /// </summary>
    private float[] abilityRollTime = new float[3];

    /// <summary>
    /// Time at which each slot stops rolling and locks; staggered 3, 4 and 5 seconds after
    /// rollTime, and pulled forward by Skip.
    /// </summary>
    private float[] abilityStopTime = new float[3];

    /// <summary>
    /// 0 is the level-up summary, 1 the ability roll, 2 the ability choice; Progress, Skip and
    /// Update each branch on it.
    /// </summary>
    private int stage;

    private UILabelBehavior headerLabel;

    private UIImageBehavior portrait;

    private UILabelBehavior nameLabel;

    private UISpriteBehavior experienceBackground;

    private UILabelBehavior experienceLabel;

    private UISpriteBehavior experienceForeground;

    private UISpriteBehavior experienceProgress;

    private UILabelBehavior levelLabel;

    private UILabelBehavior healthLabel;

    private UIVerticalScrollList skillList;

    private UIElementBehavior abilitiesPanel;

    /// <summary>
    /// Holds only attributes whose rounded value changed with the applied levels; the skill list's
    /// entry numbers index into it.
    /// </summary>
    private List<AttributeDelta> attributeDeltas = new List<AttributeDelta>();

    /// <summary>
    /// The three slot contents: either the character's pending choices list itself, or three null
    /// placeholders that RollAbilities overwrites.
    /// </summary>
    private List<AbilityType> abilityTypes;

    private UIButtonBehavior reroll;

    private UIButtonBehavior progress;

    /// <summary>
    /// Animation time at which the current roll began; the base for the stop times and for the
    /// easing progress in Update.
    /// </summary>
    private float rollTime;

    /// <summary>
    /// Experience needed for the level the bar is currently filling; set through the animation so
    /// Update can print the running count.
    /// </summary>
    private int experienceGoal;

    /// <summary>
    /// Guards the push and pop calls so each push in ShowCharacterSheet is matched by exactly one
    /// pop in HideCharacterSheet.
    /// </summary>
    private bool showedCharacterSheet;

    public void SetCharacter(Character character)
    {
        this.character = character;
    }

    private UIElementBaseBehavior SetStage(int stage)
    {
        this.stage = stage;
        return this;
    }

    /// <summary>
    /// Returns this so it can be handed to anims.AnimateInt as a setter, as the experience loop in
    /// Start does.
    /// </summary>
    private UIElementBaseBehavior SetExperienceGoal(int goal)
    {
        experienceGoal = goal;
        return this;
    }

    /// <summary>
    /// Fills visible row disp with delta entry; the entry number is stored as the label's index so
    /// DisplaySkillTooltip can find the attribute later.
    /// </summary>
    private void DisplaySkillRow(int disp, int entry)
    {
        skillLabels[disp].SetText(attributeDeltas[entry].delta).SetIndex(entry)
            .SetWantsTooltips(wantsTooltips: true);
    }

    /// <summary>
    /// Index -1 with tooltips off marks an empty row, which DisplaySkillTooltip skips.
    /// </summary>
    private void DisplayBlankSkillRow(int disp)
    {
        skillLabels[disp].SetText("").SetIndex(-1).SetWantsTooltips(wantsTooltips: false);
    }

    /// <summary>
    /// Tooltip provider shared by all skill labels; UIElementBehavior.current is the hovered label,
    /// and its index selects the attribute.
    /// </summary>
    private void DisplaySkillTooltip(UIWindowBehavior popup)
    {
        if (UIElementBehavior.current.index != -1)
        {
            AttributeTooltipWindowContents.InstanceTooltip(popup, character, attributeDeltas[UIElementBehavior.current.index].attribute);
        }
    }

    /// <summary>
    /// Left-click handler for all three icons. The icon's object is the AbilityType set by
    /// UpdateAbility, and icons that never received one are ignored by the null check.
    /// </summary>
    private void AbilityChosen()
    {
        UIElementBehavior current = UIElementBehavior.current;
        if (current.obj != null)
        {
            Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("AbilityTriggered"));
            character.abilities.AddAbilityOfType(current.obj as AbilityType);
            // Clearing the stored choices means a later visit will not offer this set again.
            character.abilities.ClearAbilityChoices();
            if (character.abilities.CanOfferNewAbility())
            {
                // Counted after the new ability was added, so each further roll grants one more
                // reroll than the last.
                rerolls = character.abilities.abilities.Count;
                RollAbilities();
            }
            else
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Redraws slot index from abilityTypes[index]; locked marks a settled slot and shows the icon
    /// as active, while clickable decides whether the icon takes clicks.
    /// </summary>
    private void UpdateAbility(int index, bool clickable, bool locked)
    {
        AbilityType data = abilityTypes[index];
        UIAbilityIcon uIAbilityIcon = abilityIcons[index];
        // A tick plays for each swap on a visible rolling icon, a lock sound when a rolling slot
        // settles; ChooseAbility passes clickable and locked together and so plays neither.
        if (!locked)
        {
            if (!uIAbilityIcon.hidden)
            {
                Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("AbilityRoll"));
            }
        }
        else if (!clickable)
        {
            Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("AbilityLocked"));
        }
        uIAbilityIcon.SetPassive(data.activation is PassiveAbilityActivationType).SetIconTexture(data.icon).SetAbilityActive(locked)
            .SetModifierTexture(data.modifierIcon ? data.modifierIcon : ManagerBehavior.Instance.BlankTexture);
        // Passive abilities show an empty cooldown, others a full one.
        uIAbilityIcon.SetCooldownProgress(uIAbilityIcon.passive ? 0f : 1f);
        uIAbilityIcon.SetUsable(true);
        uIAbilityIcon.SetRaycastTarget(clickable);
        // AbilityChosen reads this object back on click.
        uIAbilityIcon.SetObject(data);
    }

    /// <summary>
    /// Brings the character's portrait group and properties to the front, selects the character and
    /// opens the Jobs tab.
    /// </summary>
    private void ShowCharacterSheet()
    {
        if (!showedCharacterSheet)
        {
            showedCharacterSheet = true;
            Manager<CharacterManager>.Instance.PushPortraitGroupInFront();
            Manager<SelectionManager>.Instance.PushPropertiesInFront();
            Manager<SelectionManager>.Instance.Select(character.behavior);
            UICharacterWindowContents.Instance.SetTab(UICharacterWindowContents.Tab.Jobs);
        }
    }

    /// <summary>
    /// Undoes ShowCharacterSheet; called before each roll and from OnDisable, and does nothing if
    /// the sheet is not shown.
    /// </summary>
    private void HideCharacterSheet()
    {
        if (showedCharacterSheet)
        {
            showedCharacterSheet = false;
            Manager<CharacterManager>.Instance.PopPortraitGroupInFront();
            Manager<SelectionManager>.Instance.PopPropertiesInFront();
            Manager<SelectionManager>.Instance.ClearSelection();
        }
    }

    /// <summary>
    /// Continue button handler. In stage 0 it resumes pending choices, starts a new roll, or closes
    /// when neither applies; stage 2 closes; stage 1 does nothing.
    /// </summary>
    protected void Progress()
    {
        if (stage == 0)
        {
            if (character.abilities.choices != null)
            {
                ChooseAbility();
            }
            else if (character.abilities.CanOfferNewAbility())
            {
                rerolls = character.abilities.abilities.Count;
                RollAbilities();
            }
            else
            {
                Close();
            }
        }
        else if (stage == 2)
        {
            Close();
        }
    }

    /// <summary>
    /// Builds the whole layout, then takes one of two paths: the animated summary when experience
    /// reaches the next level, or straight into a pending choice, a fresh roll, or closing.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        Manager<SelectionManager>.Instance.ClearSelection();
        Manager<ToolsManager>.Instance.DeactivateAll();
        headerLabel = Manager<UIManager>.Instance.AddLabel(this, "Level up!").SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps) as UILabelBehavior;
        headerLabel.SetAutoSize(autosize: true, 24, 64).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetAlignment(TextAlignmentOptions.Center)
            .SetWidth(0f)
            .SetHeight(75f);
        headerLabel.SetAnchoredPosition(new Vector3(0f, 170f));
        // The portrait starts at zero size and is grown to 128 by the queued animation.
        portrait = Manager<UIManager>.Instance.AddImage(this, character.portrait.GetTexture()).SetHeight(0f).SetWidth(0f) as UIImageBehavior;
        portrait.SetMaterial(ManagerBehavior.Instance.PortraitMaterial);
        portrait.SetAnchoredPosition(new Vector3(0f, 50f));
        nameLabel = Manager<UIManager>.Instance.AddLabel(this, character.GetName()).SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps) as UILabelBehavior;
        nameLabel.SetAutoSize(autosize: true, 16, 48).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetAlignment(TextAlignmentOptions.Center)
            .SetWidth(0f)
            .SetHeight(50f);
        nameLabel.SetAnchoredPosition(new Vector3(0f, -55f));
        nameLabel.SetFontColor(CharacterBehavior.GetCharacterColor(character));
        // The experience bar is a 400 by 30 black background, a left-pivoted fill grown from 0 to
        // 398 (the width less 2), and a frame and label on top. It stays inactive until the
        // animation turns it on.
        experienceBackground = Manager<UIManager>.Instance.AddSprite(this, Manager<UIManager>.Instance.sharedAssets.buttonBackground).SetColor(Color.black).SetAnchoredPosition(new Vector3(0f, -115f))
            .SetWidth(400f)
            .SetHeight(30f) as UISpriteBehavior;
        experienceProgress = Manager<UIManager>.Instance.AddSprite(experienceBackground, PortraitUIAssets.Instance.statBar).SetColor(ManagerBehavior.Instance.experienceColor).SetAnchoredPositionWithAnchors(new Vector3(1f, 0f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f))
            .SetPivot(new Vector2(0f, 0.5f))
            .SetWidth(0f)
            .SetHeight(26f) as UISpriteBehavior;
        experienceForeground = Manager<UIManager>.Instance.AddSprite(experienceBackground, Manager<UIManager>.Instance.sharedAssets.container).Stretch() as UISpriteBehavior;
        experienceLabel = Manager<UIManager>.Instance.AddLabel(experienceBackground, "XP : " + character.xp).SetAlignment(TextAlignmentOptions.Center).SetAnchoredPositionWithAnchors(Vector3.zero, Vector2.zero, Vector2.one) as UILabelBehavior;
        experienceBackground.SetActive(active: false);
        levelLabel = Manager<UIManager>.Instance.AddLabel(this, "Level: " + character.level).SetPivot(new Vector2(0f, 1f)).SetAnchoredPosition(new Vector3(25f, 88f)) as UILabelBehavior;
        levelLabel.SetWidth(0f);
        healthLabel = Manager<UIManager>.Instance.AddLabel(this, "Health: " + Mathf.RoundToInt(character.stats.GetStatRawValue("MaxHealth"))).SetPivot(new Vector2(0f, 1f)).SetAnchoredPosition(new Vector3(25f, 70f)) as UILabelBehavior;
        healthLabel.SetWidth(0f);
        // Six visible rows backed by attributeDeltas, drawn by DisplaySkillRow or
        // DisplayBlankSkillRow.
        skillList = Manager<UIManager>.Instance.AddVerticalScrollList(this, 6, DisplaySkillRow, DisplayBlankSkillRow);
        for (int i = 0; i < 6; i++)
        {
            skillLabels[i] = Manager<UIManager>.Instance.AddLabel(skillList, "Skill: 2", true).SetWidth(200f)
                .SetWantsTooltips(wantsTooltips: false)
                .SetTooltipProvider(DisplaySkillTooltip) as UILabelBehavior;
        }
        skillList.SetPivot(new Vector2(0f, 1f)).SetAnchoredPosition(new Vector3(25f, 34f)).SetHeight(108f);
        skillList.Refresh(0);
        // Three hidden ability icons at x 40, 120 and 200; a roll time of float.MaxValue marks
        // each slot as not rolling.
        for (int j = 0; j < 3; j++)
        {
            UIAbilityIcon uIAbilityIcon = Manager<UIManager>.Instance.AddAbilityIcon(this).SetWidth(48f).SetHeight(48f) as UIAbilityIcon;
            uIAbilityIcon.SetAnchoredPosition(new Vector3(40 + 80 * j, 49f));
            uIAbilityIcon.SetHidden(true);
            uIAbilityIcon.AddLeftClickHandler(AbilityChosen);
            abilityIcons.Add(uIAbilityIcon);
            abilityRollTime[j] = float.MaxValue;
        }
        // Pending choices from an earlier visit are kept; otherwise three null placeholders give
        // RollAbilities slots to fill.
        if (character.abilities.choices != null)
        {
            abilityTypes = character.abilities.choices;
        }
        else
        {
            abilityTypes = new List<AbilityType>();
            for (int k = 0; k < 3; k++)
            {
                abilityTypes.Add(null);
            }
        }
        reroll = Manager<UIManager>.Instance.AddButton(this, "Reroll", RerollAbilities).SetAutoSize(autosize: true, 14, 20) as UIButtonBehavior;
        reroll.SetTooltipProvider(delegate (UIWindowBehavior popup)
        {
            TextTooltipWindowContents.InstanceTooltip(popup, "You may reroll the choices given a limited number of times.");
        });

        // Formats a value with its gain: from 3 to 5 gives "5 (+2)", while an unchanged value
        // gives just "5".
        string BuildDeltaString(int from, int to)
        {
            if (to == from)
            {
                return to.ToString() ;
            }

            return to + " (+" + (to - from) + ")" ;
        }
        reroll.SetAnchoredPosition(new Vector3(120f, -25f)).SetHeight(32f).SetWidth(164f);
        reroll.SetHidden(true);
        progress = Manager<UIManager>.Instance.AddButton(this, "Continue", Progress).SetAutoSize(autosize: true, 14, 24) as UIButtonBehavior;
        progress.SetAnchoredPosition(new Vector3(0f, -150f)).SetWidth(400f).SetHeight(45f);
        progress.SetHidden(true);
        // Banked experience covers the next level, so the animated summary runs.
        if (character.xp >= character.ExperienceNeeded(character.level))
        {
            // Level, max health and each attribute are recorded before ApplyBankedLevels so the
            // deltas can be computed against the new values afterwards; list follows the order of
            // character.type.attributes.
            int level = character.level;
            int num = Mathf.RoundToInt(character.stats.GetStatValue("MaxHealth"));
            List<int> list = new List<int>();
            foreach (string attribute in character.type.attributes)
            {
                list.Add(Mathf.RoundToInt(character.stats.GetStatValue(attribute)));
            }
            character.ApplyBankedLevels();
            Manager<MusicManager>.Instance.PlayStinger("/Music/levelUpIntro.ogg");
            // Both size animations are queued in one batch, so the portrait grows in width and
            // height together.
            using (anims.Batch())
            {
                anims.AnimateFloat(anims.End(), anims.End() + 0.75f, portrait.SetHeight, 0f, 128f, EasingFunction.Ease.EaseInOutBack);
                anims.AnimateFloat(anims.End(), anims.End() + 0.75f, portrait.SetWidth, 0f, 128f, EasingFunction.Ease.EaseInOutBack);
            }
            anims.AnimateFloat(anims.End(), anims.End() + 0.75f, nameLabel.SetWidth, 0f, 200f, EasingFunction.Ease.EaseInOutBack);
            anims.AnimateBool(anims.End(), experienceBackground.SetActive, true);
            // One pass per level gained: set the goal, then fill the bar over a second after a
            // half-second pause. The first pass widens the header into view; later passes relabel
            // it, so gaining three levels shows "Level Up! (x2)" then "(x3)".
            for (int i = 0; i < character.level - level; i++)
            {
                anims.AnimateInt(anims.End(), anims.End(), SetExperienceGoal, 0, character.ExperienceNeeded(character.level + i));
                anims.AnimateFloat(anims.End() + 0.5f, anims.End() + 1.5f, experienceProgress.SetWidth, 0f, experienceBackground.GetWidth() - 2f, EasingFunction.Ease.EaseInOutExpo);
                if (i > 0)
                {
                    anims.AnimateString(anims.End() + 0.5f, headerLabel.SetText, "Level Up! (x" + (i + 1) + ")");
                }
                else
                {
                    anims.AnimateFloat(anims.End(), anims.End() + 0.5f, headerLabel.SetWidth, 0f, 500f, EasingFunction.Ease.EaseInOutElastic);
                }
            }
            anims.AddRest(anims.End() + 1f);
            anims.AddCheckpoint();
            // Only changed attributes get a row; Strength rounding from 4 to 5 adds "Strength: 5
            // (+1)".
            for (int j = 0; j < character.type.attributes.Count; j++)
            {
                string text = character.type.attributes[j];
                int num2 = Mathf.RoundToInt(character.stats.GetStatValue(text));
                if (list[j] != num2)
                {
                    attributeDeltas.Add(new AttributeDelta(text, text + ": " + BuildDeltaString(list[j], num2)));
                }
            }
            anims.AnimateBool(anims.End(), experienceBackground.SetActive, false);
            // Slides portrait and name 100 units left together, clearing room for the level,
            // health and skill rows at x 25.
            using (anims.Batch())
            {
                anims.AnimateVector(anims.End(), anims.End() + 1f, portrait.SetAnchoredPosition, new Vector3(0f, 50f), new Vector3(-100f, 50f), EasingFunction.Ease.EaseInOutExpo);
                anims.AnimateVector(anims.End(), anims.End() + 1f, nameLabel.SetAnchoredPosition, new Vector3(0f, -55f), new Vector3(-100f, -55f), EasingFunction.Ease.EaseInOutExpo);
            }
            anims.AddRest(anims.End() + 0.5f);
            anims.AnimateString(anims.End(), levelLabel.SetText, "Level: " + BuildDeltaString(level, character.level));
            anims.AnimateFloat(anims.End(), anims.End(), levelLabel.SetWidth, 0f, 200f, EasingFunction.Ease.EaseInOutBack);
            anims.AddRest(anims.End() + 0.5f);
            anims.AnimateString(anims.End(), healthLabel.SetText, "Max Health: " + BuildDeltaString(num, Mathf.RoundToInt(character.stats.GetStatValue("MaxHealth"))));
            anims.AnimateFloat(anims.End(), anims.End(), healthLabel.SetWidth, 0f, 200f, EasingFunction.Ease.EaseInOutBack);
            anims.AddRest(anims.End() + 0.5f);
            // Refresh is called with 1, 2 and so on up to the number of deltas, half a second
            // apart, so the rows appear one at a time.
            for (int k = 1; k <= attributeDeltas.Count; k++)
            {
                anims.AnimateInt(anims.End(), anims.End(), skillList.Refresh, k, k);
                anims.AddRest(anims.End() + 0.5f);
            }
            anims.AddRest(anims.End() + 0.5f);
            anims.AddCheckpoint();
            // The button names the next ability tier, (owned abilities + 1) × 5; with two
            // abilities it reads "Choose Level 15 Ability".
            if (character.abilities.choices != null || character.abilities.CanOfferNewAbility())
            {
                progress.SetText("Choose Level " + ((character.abilities.abilities.Count + 1) * 5) + " Ability");
                anims.AnimateAction(anims.End(), ShowCharacterSheet);
            }
            else
            {
                progress.SetText("OK");
            }
            progress.SetUsable(true);
            anims.AnimateBool(anims.End(), progress.SetHidden, false);
        }
        else if (character.abilities.choices != null)
        {
            ChooseAbility();
        }
        else if (character.abilities.CanOfferNewAbility())
        {
            rerolls = character.abilities.abilities.Count;
            RollAbilities();
        }
        else
        {
            // Closes with nothing to show, returning before the level-up music flag is set.
            Close();
            return;
        }

        Manager<MusicManager>.Instance.SetLevelUp(true);
    }

    /// <summary>
    /// Clears the music flag and any pushed character sheet, however the scene ends.
    /// </summary>
    protected override void OnDisable()
    {
        Manager<MusicManager>.Instance.SetLevelUp(false);
        HideCharacterSheet();
        base.OnDisable();
    }

    /// <summary>
    /// Builds the tooltip for slot index: name and description, the character's value for each
    /// related attribute, then jobs whose relevant attribute is among those. The jobs are split
    /// into ones assigned to the character and others from the global job list.
    /// </summary>
    private void AbilityTooltip(UIWindowBehavior popup, int index)
    {
        string text = "Choose " + abilityTypes[index].name + " Ability\n" + abilityTypes[index].description + "\n";
        text += "\nRelevant Skills:\n";
        foreach (string attribute in abilityTypes[index].attributes)
        {
            text = text + character.GetAttributeString(attribute) + "\n";
        }
        text += "\nRelevant Assigned Jobs:\n";
        // flag records whether any job was listed, so the section can fall back to "None".
        bool flag = false;
        for (int j = 0; j < character.commands.jobs.Count; j++)
        {
            Job job = character.commands.jobs[j];
            if (abilityTypes[index].attributes.Contains(job.relevantAttribute))
            {
                // Each job is tinted by the character's opinion strength, used as an index into
                // preferenceColors; assigned jobs also show their 1-based position in the
                // character's list.
                Color c = ManagerBehavior.Instance.preferenceColors[(int)character.pawn.GetOpinionStrength(job)];
                text = string.Concat(text + "<color=#", ColorUtility.ToHtmlStringRGBA(c), ">", job.name, ": ", j + 1, "</color>\n");
                flag = true;
            }
        }
        if (!flag)
        {
            text += "None\n";
        }
        text += "\nRelevant Unassigned Jobs:\n";
        flag = false;
        foreach (Job job2 in Manager<CommandManager>.Instance.jobs)
        {
            if (abilityTypes[index].attributes.Contains(job2.relevantAttribute) && !character.commands.jobs.Contains(job2))
            {
                Color c2 = ManagerBehavior.Instance.preferenceColors[(int)character.pawn.GetOpinionStrength(job2)];
                text = text + "<color=#" + ColorUtility.ToHtmlStringRGBA(c2) + ">" + job2.name + "</color>\n";
                flag = true;
            }
        }
        if (!flag)
        {
            text += "None\n";
        }
        TextTooltipWindowContents.InstanceTooltip(popup, text);
    }

    /// <summary>
    /// Enters stage 2 and sets the final summary layout directly, since Start and Progress also
    /// reach this without the summary playing. All three icons become clickable settled choices
    /// with tooltips. The Reroll button shows the remaining count and hides at zero.
    /// </summary>
    private void ChooseAbility()
    {
        SetStage(2);
        ShowCharacterSheet();
        portrait.SetHeight(128f);
        portrait.SetWidth(128f);
        nameLabel.SetWidth(200f);
        portrait.SetAnchoredPosition(new Vector3(-100f, 50f));
        nameLabel.SetAnchoredPosition(new Vector3(-100f, -55f));
        levelLabel.SetText("");
        healthLabel.SetText("");
        skillList.Refresh(0);
        abilityIcons[0].SetHidden(false);
        abilityIcons[1].SetHidden(false);
        abilityIcons[2].SetHidden(false);
        UpdateAbility(0, clickable: true, locked: true);
        UpdateAbility(1, clickable: true, locked: true);
        UpdateAbility(2, clickable: true, locked: true);
        abilityIcons[0].SetTooltipProvider(delegate (UIWindowBehavior popup)
        {
            AbilityTooltip(popup, 0);
        });
        abilityIcons[1].SetTooltipProvider(delegate (UIWindowBehavior popup)
        {
            AbilityTooltip(popup, 1);
        });
        abilityIcons[2].SetTooltipProvider(delegate (UIWindowBehavior popup)
        {
            AbilityTooltip(popup, 2);
        });
        headerLabel.SetWidth(500f);
        headerLabel.SetText("Choose Level " + ((character.abilities.abilities.Count + 1) * 5) + " Ability!");
        reroll.SetText("Reroll (" + rerolls + ")");
        reroll.SetHidden(rerolls == 0);
    }

    /// <summary>
    /// During a roll, each call stops the first slot still spinning by moving its stop time to now,
    /// and Update locks it on the next frame. Stopping the last slot this way also brings the
    /// choice forward.
    /// </summary>
    public override void Skip()
    {
        base.Skip();
        if (stage == 1)
        {
            for (int i = 0; i < 3; i++)
            {
                if (!(anims.t > rollTime) || !(anims.t < abilityStopTime[i]))
                {
                    continue;
                }
                abilityStopTime[i] = anims.t;
                return;
            }
        }
    }

    /// <summary>
    /// Stores the rolled three on the character, so a later visit finds them through choices and
    /// resumes the choice, then shows them.
    /// </summary>
    private void SetupAbilityChoice()
    {
        character.abilities.SetAbilityChoices(abilityTypes);
        ChooseAbility();
    }

    /// <summary>
    /// Reroll button handler; spends one reroll before rolling again.
    /// </summary>
    private void RerollAbilities()
    {
        rerolls--;
        RollAbilities();
    }

    /// <summary>
    /// Starts stage 1 at the current animation time, with slots stopping left to right at 3, 4 and
    /// 5 seconds. Stored choices are dropped, the buttons and stats are hidden, and the icons are
    /// revealed half a second later.
    /// </summary>
    private void RollAbilities()
    {
        SetStage(1);
        HideCharacterSheet();
        rollTime = anims.t;
        abilityStopTime[0] = rollTime + 3f;
        abilityStopTime[1] = rollTime + 4f;
        abilityStopTime[2] = rollTime + 5f;
        character.abilities.ClearAbilityChoices();
        // Each slot gets an immediate random ability as an unlocked, unclickable icon; icons still
        // hidden on the first roll stay silent, while on rerolls each swap ticks.
        for (int i = 0; i < 3; i++)
        {
            abilityRollTime[i] = rollTime;
            abilityTypes[i] = character.abilities.ChooseRandomAbility(abilityTypes);
            UpdateAbility(i, clickable: false, locked: false);
        }
        reroll.SetHidden(true);
        progress.SetHidden(true);
        levelLabel.SetText("");
        healthLabel.SetText("");
        skillList.Refresh(0);
        anims.AnimateString(rollTime, headerLabel.SetText, "Rolling Level " + ((character.abilities.abilities.Count + 1) * 5) + " Ability!");
        anims.AnimateBool(rollTime + 0.5f, abilityIcons[0].SetHidden, false);
        anims.AnimateBool(rollTime + 0.5f, abilityIcons[1].SetHidden, false);
        anims.AnimateBool(rollTime + 0.5f, abilityIcons[2].SetHidden, false);
    }

    /// <summary>
    /// Keeps the experience label in step with the fill width: with a goal of 100 and a fill of 199
    /// out of 398 it reads "XP : 50/100".
    /// </summary>
    public override void Update()
    {
        base.Update();
        if (experienceLabel.isActiveAndEnabled)
        {
            experienceLabel.SetText("XP : " + Mathf.RoundToInt(experienceProgress.GetWidth() / (experienceBackground.GetWidth() - 2f) * experienceGoal) + "/" + experienceGoal);
        }

        // The rest only runs while rolling.
        if (stage != 1)
        {
            return;
        }
        for (int i = 0; i < 3; i++)
        {
            float num = abilityStopTime[i];
            if (anims.t < num)
            {
                // A slot swaps whenever its next roll time has passed.
                if (anims.t >= abilityRollTime[i])
                {
                    abilityTypes[i] = character.abilities.ChooseRandomAbility(abilityTypes);
                    UpdateAbility(i, clickable: false, locked: false);
                    // num2 runs from 0 at rollTime to 1 at this slot's stop. The gap to the next
                    // swap eases from 0.1 toward 0.2 seconds as it rises, scaled by a random 0.75
                    // to 1.25, so swaps slow near the stop; halfway the gap is about 0.15 s times
                    // that factor.
                    float num2 = Mathf.Clamp((anims.t - rollTime) / (abilityStopTime[i] - rollTime), 0f, 1f);
                    abilityRollTime[i] += EasingFunction.EaseInOutQuad(0.1f, 0.2f, num2) * (0.75f + 0.5f * Random.value);
                }
            }
            else if (abilityRollTime[i] < float.MaxValue)
            {
                // Past its stop time a slot locks once; resetting its roll time to float.MaxValue
                // prevents repeating this.
                UpdateAbility(i, clickable: false, locked: true);
                abilityRollTime[i] = float.MaxValue;
            }
        }
        // One second after the last slot stops, the rolled set becomes the choice;
        // SetupAbilityChoice moves stage to 2, so this fires once.
        if (anims.t > abilityStopTime[2] + 1f)
        {
            SetupAbilityChoice();
        }
    }
}
