/*
 * Builds and drives a persistent window for inspecting one character, with a column of tab buttons
 * beside a stack of panels for overview, needs, vitals, jobs, prestige, esteem, obedience,
 * history, opinions, relationships, properties and debug. Awake creates every panel once, and each
 * list inside one is a UIVerticalScrollList that calls back this class's Display, Blank and Filter
 * methods with a display slot and a data entry index. SetCharacter stores the character, passes it
 * to the three sub-window tabs and, while the window is active, picks a tab, rebuilds the
 * properties panel and calls Refresh. Refresh reads the character's current state, rebuilds the
 * shared information and opinionsList collections, and hands each scroll list its entry count. The
 * row callbacks read those collections, so they only show current data after Refresh has run. The
 * selected tab is static, so it stays selected when another character is shown.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System;

public class UICharacterWindowContents : UIWindowContents
{
    /// <summary>
    /// Member order matters: SetTab, DisplayTab and TabClicked cast between this enum and plain
    /// ints, and Refresh sizes the tab list from the number of values, which is twelve.
    /// </summary>
    public enum Tab
    {
        Overview,
        Needs,
        Vitals,
        Jobs,
        Prestige,
        Esteem,
        Obedience,
        Opinions,
        Relationships,
        History,
        Properties,
        Debug
	}

    /// <summary>
    /// Backing field for the lazily created Instance; once set, it is reused for every later
    /// access.
    /// </summary>
    static UICharacterWindowContents instance;

    public Character character	{ get; private set; }
    /// <summary>
    /// Static, so every character shown in this window opens on the tab that was last selected.
    /// </summary>
    public static Tab tab { get; private set; }
    /// <summary>
    /// Hides the base Instance. On first access it adds a window anchored at the manager's
    /// front-bottom-left slot, creates these contents in it, and hides the window so that nothing
    /// shows until a caller activates it.
    /// </summary>
    public static new UICharacterWindowContents Instance
    {
        get
        {
            if (instance == null)
            {
                UIWindowBehavior window = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.frontBottomLeft);
                instance = window.InstanceContents<UICharacterWindowContents>();
                // The window starts inactive. Because SetCharacter tests isActiveAndEnabled, a
                // character set before the window is shown does not choose a tab or refresh
                // anything.
                window.SetActive(false);
            }
            return instance;
        }
    }
    public override bool Persistent()
    {
        return true;
    }
    /// <summary>
    /// Refilled on every Refresh, then read by both the opinions list and the relationships list,
    /// each with its own filter.
    /// </summary>
    List<OpinionInformation> opinionsList = new List<OpinionInformation>();

    /// <summary>
    /// Overview, jobs and prestige are nested window contents with their own SetCharacter and
    /// Refresh. The other tabs are plain layout groups filled in directly by this class.
    /// </summary>
    UICharacterOverviewTabWindowContents overviewTab = null;
    UILayoutBehavior needsTab = null;
    UILayoutBehavior vitalsTab = null;
    UICharacterJobsTabWindowContents jobsTab = null;
    UICharacterPrestigeTabWindowContents prestigeTab = null;
    UILayoutBehavior esteemTab = null;
    UILayoutBehavior obedienceTab = null;
    UILayoutBehavior opinionsTab = null;
    UILayoutBehavior informationTab = null;
    UILayoutBehavior relationshipsTab = null;
    UILayoutBehavior propertiesTab = null;
    
    /// <summary>
    /// Stores the tab and shows only the panel that matches it. Every panel field is dereferenced
    /// here, so this can only run after Awake has built them all.
    /// </summary>
    public void SetTab(Tab newTab)
    {

        tab = newTab;

        overviewTab.window.SetActive(tab == Tab.Overview);
        needsTab.SetActive(tab == Tab.Needs);
        vitalsTab.SetActive(tab == Tab.Vitals);
        jobsTab.window.SetActive(tab == Tab.Jobs);
        prestigeTab.window.SetActive(tab == Tab.Prestige);
        esteemTab.SetActive(tab == Tab.Esteem);
        obedienceTab.SetActive(tab == Tab.Obedience);
        // The History tab is displayed by informationTab, whose name differs from the enum member.
        informationTab.SetActive(tab == Tab.History);
        opinionsTab.SetActive(tab == Tab.Opinions);
        relationshipsTab.SetActive(tab == Tab.Relationships);
        propertiesTab.SetActive(tab == Tab.Properties);
        debugTab.SetActive(tab == Tab.Debug);

        // Selecting the Prestige or Esteem tab reports an action to the tips manager, using the
        // tip key shown in each case.
        switch(tab)
        {
            case Tab.Prestige:
                {
                    Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Prestige.BelongingsTab");
                    break;
                }
            case Tab.Esteem:
                {
                    Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Esteem.Tab");
                    break;
                }
        }
    }
    /// <summary>
    /// Sub-tabs are given the character even while the window is hidden. Tab choice, the properties
    /// rebuild and Refresh only happen while it is active.
    /// </summary>
    public void SetCharacter(Character character)
    {
        this.character = character;

        // These fields stay null until Awake builds the sub-tabs, so a character set earlier is
        // passed on at the end of Awake instead.
        if(overviewTab != null)
        {
            overviewTab.SetCharacter(character);
        }
        if (jobsTab != null)
        {
            jobsTab.SetCharacter(character);
        }
        if(prestigeTab != null)
        {
            prestigeTab.SetCharacter(character);
        }
        if(isActiveAndEnabled)
        {
            // A dead character is forced onto the Properties tab. A living one is moved off that
            // tab to Overview, so Properties is only left selected for a dead character.
            if(character.dead)
            {
                SetTab(Tab.Properties);
            }
            else if(tab == Tab.Properties)
            {
                SetTab(Tab.Overview);
            }
            // Unity's Destroy only takes effect at the end of the frame, so the child would still
            // be counted. Clearing its parent removes it from childCount at once, which is what
            // lets this loop end.
            while (propertiesPanel.transform.childCount > 0)
            {
                Transform child = propertiesPanel.transform.GetChild(0);
                Destroy(child.gameObject);
                child.parent = null;
            }

            // Fills the emptied panel with the selection manager's generic property UI for the
            // current selection.
            Manager<SelectionManager>.Instance.AddGenericPropertyUI(propertiesPanel);

            // Runs after the tab choice, so the newly visible panel is filled with the new
            // character's data.
            Refresh();
        }
    }

    #region Tabs
    /// <summary>
    /// Ten buttons show the twelve tab entries. The scroll list maps each visible button slot to an
    /// entry that passes FilterTab.
    /// </summary>
    UIButtonBehavior[] tabButton = new UIButtonBehavior[10];
    const int DisplayedTabsCount = 10;
    UIVerticalScrollList tabList = null;
    private void DisplayTab(int disp, int entry)
    {
        // Shows the button, highlights it when its entry is the current tab, labels it with the
        // enum member name, and stores the entry index so TabClicked can read it back.
        tabButton[disp].SetHidden(false).SetActivated(tab == (Tab)entry).SetText(((Tab)entry).ToString()).SetIndex(entry);
    }
    private void DisplayBlankTab(int disp)
    {
        tabButton[disp].SetHidden(true);
    }
    /// <summary>
    /// Returns true for tabs to filter out of the list for this character. Tabs not named in the
    /// switch are always listed.
    /// </summary>
    private bool FilterTab(int entry)
    {
        switch((Tab)entry)
        {
            // Mages get no Jobs tab.
            case Tab.Jobs:
                {
                    if(character.pawn.mage)
                    {
                        return true;
                    }
                    break;
                }
            // Prestige needs a non-mage and the "Oct.Flow.Belongings" gate open. Either check
            // failing hides it.
            case Tab.Prestige:
                {
                    if(character.pawn.mage)
                    {
                        return true;
                    }
                    if(! Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Belongings"))
                    {
                        return true;
                    }
                    break;
                }
            case Tab.Esteem:
                {
                    if(character.pawn.mage)
                    {
                        return true;
                    }
                    if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Esteem"))
                    {
                        return true;
                    }
                    break;
                }
            // Obedience is listed only for a non-mage who belongs to a kingdom, holds no title
            // type above None, and has the "Oct.Flow.Esteem" gate open. For example, a titled
            // noble of a kingdom is filtered out by the title check.
            case Tab.Obedience:
                {
                    if(character.pawn.mage)
                    {
                        return true;
                    }
                    // A pawn whose title has no kingdom falls to the else branch and is filtered
                    // out.
                    if(character.pawn.title.kingdom != null)
                    {
                        if(character.pawn.title.type > PawnTitleType.None)
                        {
                            return true;
                        }
                        if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Esteem"))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                    break;
                }
            // The Debug tab appears only while the character manager's debug flag is on.
            case Tab.Debug:
                {
                    if(!Manager<CharacterManager>.Instance.debugEnabled)
                    {
                        return true;
                    }
                    break;
                }
        }
        return false;
    }
    /// <summary>
    /// The clicked button's stored index is the enum value written by DisplayTab.
    /// </summary>
    private void TabClicked()
    {
        SetTab((Tab)UIElementBehavior.current.index);
    }
    #endregion

    #region Stats
    
    /// <summary>
    /// Five label slots for the debug stats list. The entry count comes from GetStatCount in
    /// Refresh.
    /// </summary>
    UILabelBehavior[] statLabels = new UILabelBehavior[5];
    const int DisplayedStatsCount = 5;
    UIVerticalScrollList statsScroll = null;

    /// <summary>
    /// Shows the stat's name with its current value from GetStatValue, floored to an integer, so
    /// 12.7 is shown as 12 and -0.5 as -1.
    /// </summary>
    private void DisplayStat(int disp, int entry)
    {
        Stat stat = character.stats.stats[entry];
        statLabels[disp].SetText(stat.type.name + ": " + OctoberMath.FloorToInt(character.stats.GetStatValue(stat.type.name)));
    }
    private void DisplayBlankStat(int disp)
    {
        statLabels[disp].SetText("");
    }
    #endregion

    #region Attributes
    const int DisplayedAttributesCount = 10;

    #region Jobs
    const int DisplayedJobsCount = 10;
    #endregion Jobs
    #endregion Attributes

    #region Needs

    const int DisplayedNeedCount = 10;
    UIVerticalScrollList needsScroll = null;
    UILayoutBehavior[] needRowDisplays = new UILayoutBehavior[DisplayedNeedCount];
    /// <summary>
    /// One visible need row: the need name label and its bar. Awake builds one row for each of the
    /// ten slots.
    /// </summary>
    public struct NeedRow
    {
        public UILabelBehavior need;
        public UINeedBar bar;
    }
    NeedRow[] needRows = new NeedRow[DisplayedNeedCount];
    Job draggingJob;
    int jobIndex;

    /// <summary>
    /// Tooltip provider for a need bar. It only acts when the bar's object is a CharacterNeed,
    /// which DisplayNeed sets and DisplayNeedBlank clears.
    /// </summary>
    private void NeedTooltip(UIElementBehavior element, UIWindowBehavior popup)
    {
        if(element.obj is CharacterNeed need)
        {
            // A default nullable Color is null, so a need without a modifier gets a tooltip with
            // no color. With a modifier, the color comes from the modifier's delta.
            Color? color = default;
            if(need.modifier != null)
            {
                color = FeelingModifier.DeltaToColor(need.modifier.delta);
            }
            TextTooltipWindowContents.InstanceTooltip(popup, need.GetTooltip(esteemObedienceContext, color));
        }
    }
    /// <summary>
    /// Fills one row from the need at the given index in the character's needs list. Entries
    /// rejected by FilterNeed are never passed here.
    /// </summary>
    private void DisplayNeed(int disp, int entry)
    {
        CharacterNeed need = character.needs.needs[entry];
        needRows[disp].need.SetText(need.type.name);
        // Maps a need value in the range -1 to 1 onto bar progress from 0 to 1. For example, -1
        // gives 0, 0 gives 0.5 and 0.5 gives 0.75.
        needRows[disp].bar.SetProgress((need.value + 1f) * 0.5f);
        needRows[disp].bar.SetTrend(need.trend);
        needRows[disp].bar.SetHidden(false);
        needRows[disp].bar.SetWantsTooltips(true);
        needRows[disp].bar.SetObject(need);
    }
    /// <summary>
    /// Hides the bar and clears its object, so NeedTooltip's type check fails and a blank row shows
    /// no tooltip.
    /// </summary>
    private void DisplayNeedBlank(int disp)
    {
        needRows[disp].need.SetText("");
        needRows[disp].bar.SetHidden(true);
        needRows[disp].bar.SetWantsTooltips(false);
        needRows[disp].bar.SetObject(null);
    }
    /// <summary>
    /// Returns true for needs that are not active, so those needs are filtered out.
    /// </summary>
    private bool FilterNeed(int entry)
    {
        return !character.needs.needs[entry].IsActive();
    }
    #endregion

    #region Vitals
    const int DisplayedInjuryCount = 8;
    UIElementBehavior injuriesPanel = null;
    UIVerticalScrollList injuriesScroll = null;
    UILabelBehavior[] injuryLabels = new UILabelBehavior[DisplayedInjuryCount];
    /// <summary>
    /// The health and pain bars are fill sprites parented to 100-wide background sprites and
    /// anchored at their left edge, so a width set in Refresh grows each bar rightwards from zero.
    /// </summary>
    UISpriteBehavior vitalsHealthBackgroundSprite = null, vitalsHealthSprite = null, vitalsPainBackgroundSprite = null, vitalsPainSprite = null, vitalsPainThresholdSprite = null, vitalsPainBelowThresholdSprite = null;
    UILabelBehavior vitalsHealthDeathLabel = null;
    private void DisplayInjury(int disp, int entry)
    {
        injuryLabels[disp].SetText(character.GetInjuryName(entry));
    }
    private void DisplayBlankInjury(int disp)
    {
        injuryLabels[disp].SetText("");
    }
    /// <summary>
    /// Tooltip provider for the health bar. The content comes from the character health tooltip
    /// contents.
    /// </summary>
    private void DisplayHealthTooltip(UIWindowBehavior window)
    {
        CharacterHealthTooltipWindowContents.InstanceTooltip(window, character);
    }
    /// <summary>
    /// Tooltip provider for the pain bar. It lists total pain and each pain modifier, then a
    /// spacer, total tolerance, natural tolerance and each tolerance modifier.
    /// </summary>
    private void DisplayPainTooltip(UIWindowBehavior window)
    {
        // A dead character gets no rows added, so the popup stays empty.
        if(!character.dead)
        {
            UILayoutBehavior painGroup = Manager<UIManager>.Instance.AddHorizontalGroup(window);
            Manager<UIManager>.Instance.AddLabel(painGroup, "Pain").SetFontSize(16).SetFontStyle(FontStyles.Bold).SetWidth(100).SizeHeightToContent();
            // Values are rounded with Mathf.RoundToInt, which rounds halves to the even integer,
            // so 2.5 is shown as 2 and 3.5 as 4.
            Manager<UIManager>.Instance.AddLabel(painGroup, Mathf.RoundToInt(character.stats.GetStat("Pain").GetValue()).ToString()).SetFontSize(16).SetFontStyle(FontStyles.Bold).SizeWidthToContent().SizeHeightToContent();
            List<StatModifier> painModifiers = character.stats.GetStat("Pain").modifiers;
            if(painModifiers != null)
            {
                foreach(StatModifier modifier in painModifiers)
                {
                    UILayoutBehavior modifierGroup = Manager<UIManager>.Instance.AddHorizontalGroup(window);
                    Manager<UIManager>.Instance.AddLabel(modifierGroup, modifier.name).SetWidth(100);
                    Manager<UIManager>.Instance.AddLabel(modifierGroup, Mathf.RoundToInt(modifier.modifier).ToString()).SizeWidthToContent();
                }
            }
            // An 8-high, 1-wide spacer between the pain block and the tolerance block.
            Manager<UIManager>.Instance.AddPadding(window).SetHeight(8).SetWidth(1);
            Stat tolerance = character.stats.GetStat("Tolerance");
            UILayoutBehavior toleranceGroup = Manager<UIManager>.Instance.AddHorizontalGroup(window);
            Manager<UIManager>.Instance.AddLabel(toleranceGroup, "Tolerance").SetFontSize(16).SetFontStyle(FontStyles.Bold).SetWidth(100).SizeHeightToContent();
            Manager<UIManager>.Instance.AddLabel(toleranceGroup, Mathf.RoundToInt(tolerance.GetValue()).ToString()).SetFontSize(16).SetFontStyle(FontStyles.Bold).SizeWidthToContent().SizeHeightToContent();
            UILayoutBehavior naturalToleranceGroup = Manager<UIManager>.Instance.AddHorizontalGroup(window);
            Manager<UIManager>.Instance.AddLabel(naturalToleranceGroup, "Natural").SetWidth(100);
            // The natural row shows the stat's raw value before modifiers, while the heading row
            // above shows GetValue.
            Manager<UIManager>.Instance.AddLabel(naturalToleranceGroup, Mathf.RoundToInt(tolerance.raw).ToString()).SizeWidthToContent();
            List<StatModifier> toleranceModifiers = character.stats.GetStat("Tolerance").modifiers;
            if(toleranceModifiers != null)
            {
                foreach(StatModifier modifier in toleranceModifiers)
                {
                    UILayoutBehavior toleranceModifierGroup = Manager<UIManager>.Instance.AddHorizontalGroup(window);
                    Manager<UIManager>.Instance.AddLabel(toleranceModifierGroup, modifier.name).SetWidth(100);
                    Manager<UIManager>.Instance.AddLabel(toleranceModifierGroup, Mathf.RoundToInt(modifier.modifier).ToString()).SizeWidthToContent();
                }
            }
        }
    }
    #endregion 

    #region Status Effects
    /// <summary>
    /// Status effects are shown as three rows of two icons, which is six icon slots in total.
    /// </summary>
    const int DisplayedStatusEffectsPerRow = 2;
    const int DisplayedStatusEffectsRows = 3;
    UIElementBehavior[] statusEffectRows = new UIElementBehavior[DisplayedStatusEffectsRows];
    /// <summary>
    /// Flat array with one entry per icon. Awake fills it at row times two plus column, so row 1,
    /// column 1 is index 3.
    /// </summary>
    UIImageBehavior[] statusEffectIcons = new UIImageBehavior[DisplayedStatusEffectsRows * DisplayedStatusEffectsPerRow];
    UIVerticalScrollList statusEffectsScroll = null;
    /// <summary>
    /// The scroll list is created with two items per row, and it passes a slot index into this flat
    /// icon array. The icon takes the effect's texture and color, and keeps the effect as its
    /// tooltip object.
    /// </summary>
    private void DisplayStatusEffects(int disp, int entry)
    {
        statusEffectIcons[disp].SetTexture(character.statusEffects.effects[entry].type.icon).SetColor(character.statusEffects.effects[entry].type.GetIconColor()).SetObject(character.statusEffects.effects[entry]).SetWantsTooltips(true);
    }
    private void DisplayStatusEffectsBlank(int disp)
    {
        statusEffectIcons[disp].SetTexture(ManagerBehavior.Instance.BlankTexture).SetObject(null).SetWantsTooltips(false);
    }
    /// <summary>
    /// Reads the hovered element's object. Blank icons carry null, fail the type check and show
    /// nothing.
    /// </summary>
    private void DisplayStatusEffectTooltip(UIWindowBehavior popup)
    {
        if(UIElementBehavior.current.obj is StatusEffect status)
        {
            // A zero expiry time is treated as no expiry, so only the effect name is shown.
            if(!status.expireAt.IsZero())
            {
                TextTooltipWindowContents.InstanceTooltip(popup, status.type.name + "<br>Expires in " + Manager<TimeManager>.Instance.TimeUntil(status.expireAt));
            }
            else
            {
                TextTooltipWindowContents.InstanceTooltip(popup, status.type.name);
            }
        }
    }
    #endregion

    /// <summary>
    /// Esteem tab: the player kingdom ruler's standing with this character, with one label for each
    /// opinion modifier.
    /// </summary>
    const int DisplayedEsteemCount = 10;
    UIElementBehavior esteemPanel = null;
    UIVerticalScrollList esteemScroll = null;
    UILabelBehavior[] esteemLabels = new UILabelBehavior[DisplayedEsteemCount];
    UILabelBehavior esteemLabel = null;
    /// <summary>
    /// Script context shared by the esteem and obedience texts and the need tooltips. Awake creates
    /// it with "information.skipreason" set to true.
    /// </summary>
    OctScriptContext esteemObedienceContext = null;
    /// <summary>
    /// Tooltip provider for the esteem labels. If the hovered element carries an Information, that
    /// Information builds the tooltip, tinted with the element's font color when it is a text
    /// element. Otherwise the label's full text is shown.
    /// </summary>
    private void InformationOrFullTextTooltip(UIWindowBehavior popup)
    {
        if(Manager<UIManager>.Instance.tooltipElement.obj is Information info)
        {
            Color? color = null;
            if(Manager<UIManager>.Instance.tooltipElement is UITextBehavior textBehavior)
            {
                color = textBehavior.fontColor;
            }
            TextTooltipWindowContents.InstanceTooltip(popup, info.GetTooltip(character.pawn, esteemObedienceContext, color));
        }
        else
        {
            FullTextTooltip(popup);
	    }
    }
    /// <summary>
    /// Shows the hovered label's whole text in the label's own color. Non-label elements get
    /// nothing.
    /// </summary>
    private void FullTextTooltip(UIWindowBehavior popup)
    {
        if(Manager<UIManager>.Instance.tooltipElement is UILabelBehavior label)
        {
            TextTooltipWindowContents.InstanceTooltip(popup, UIManager.ColorText(label.GetText(), label.fontColor));
        }
    }
    /// <summary>
    /// Looks up this character's opinion of the player kingdom's ruler for each row. It relies on
    /// Refresh having already sorted that opinion's modifiers, so that the entry index matches the
    /// order shown.
    /// </summary>
    private void DisplayEsteem(int disp, int entry)
    {
        FeelingModifier modifier = null;
        // This path dereferences the player faction. Refresh passes a count of zero when there is
        // no player faction, so in that case no entries reach this method.
        Opinion opinion = character.pawn.GetOpinion(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler);
        if(opinion != null)
        {
            modifier = opinion.GetModifier(entry);
        }
        if(modifier != null)
        {
            Color color = FeelingModifier.DeltaToColor(modifier.delta);
            object obj = esteemLabels[disp];
            string text = null;
            // Information reasons produce their details text through the shared context. Any other
            // reason uses its plain text.
            if (modifier.reason.info is Information info)
            {
                text = info.GetDetails(character.pawn, null, esteemObedienceContext);
                // Only Information that asks for a custom tooltip is stored as the label's object.
                // Otherwise the label itself is stored, so InformationOrFullTextTooltip falls back
                // to showing the full text.
                if(info.UseCustomTooltip())
                {
                    obj = modifier.reason.info;
                }
            }
            else
            {
                text = modifier.reason.text;
            }
            // A modifier with a non-zero expiry gets the time remaining appended after its text.
            if(!modifier.expires.IsZero())
            {
                esteemLabels[disp].SetText(text + " " + Manager<TimeManager>.Instance.TimeUntil(modifier.expires)).SetFontColor(color);
            }
            else
            {
                esteemLabels[disp].SetText(text).SetFontColor(color);
            }
            esteemLabels[disp].SetObject(obj);
        }
        else
        {
            esteemLabels[disp].SetText("").SetObject(null);
        }
    }
    private void DisplayBlankEsteem(int disp)
    {
        esteemLabels[disp].SetText("").SetObject(null);
    }

    /// <summary>
    /// Obedience tab: one label for each modifier of the pawn's obedience, colored by how strong
    /// the modifier is.
    /// </summary>
    const int DisplayedObedienceEffectCount = 10;
    UIElementBehavior obediencePanel = null;
    UIVerticalScrollList obedienceScroll = null;
    UILabelBehavior[] obedienceLabels = new UILabelBehavior[DisplayedObedienceEffectCount];
    UILabelBehavior obedienceLabel = null;
    private void DisplayObedienceEffect(int disp, int entry)
    {
        FeelingModifier modifier = null;
        if(character.pawn.obedience != null)
        {
            modifier = character.pawn.obedience.GetModifier(entry);
        }
        if(modifier != null)
        {
            // Delta bands: 0.25 or more is Loves, above 0 is Likes, -0.25 or less is Hates, below
            // 0 is Dislikes, and exactly 0 is NoOpinion. For example, 0.1 gives Likes and -0.3
            // gives Hates.
            Opinion.Strength strength = Opinion.Strength.NoOpinion;
            if (modifier.delta >= 0.25f)
            {
                strength = Opinion.Strength.Loves;
            }
            else if (modifier.delta > 0)
            {
                strength = Opinion.Strength.Likes;
            }
            else if (modifier.delta <= -0.25f)
            {
                strength = Opinion.Strength.Hates;
            }
            else if (modifier.delta < 0)
            {
                strength = Opinion.Strength.Dislikes;
            }
            else
            {
                strength = Opinion.Strength.NoOpinion;
            }

            // Unlike DisplayEsteem, any non-null info is used for the details text, not only
            // Information.
            string text = null;
            if(modifier.reason.info != null)
            {
                text = modifier.reason.info.GetDetails(character.pawn, null, esteemObedienceContext);
            }
            else
            {
                text = modifier.reason.text;
            }
            // Memories carry an expiry, so their remaining time is appended. Plain modifiers show
            // only their text.
            if(modifier is FeelingMemory memory)
            {
                // The color is set with a rich-text tag made from the preference color for this
                // strength. ToHtmlStringRGB leaves out alpha, so the tag is always opaque.
                obedienceLabels[disp].SetText("<color=#" + ColorUtility.ToHtmlStringRGB(ManagerBehavior.Instance.preferenceColors[(int)strength]) + ">" + text + " " + Manager<TimeManager>.Instance.TimeUntil(memory.expires) + "</color>");
            }
            else
            {
                obedienceLabels[disp].SetText("<color=#" + ColorUtility.ToHtmlStringRGB(ManagerBehavior.Instance.preferenceColors[(int)strength]) + ">" + text + "</color>");
            }
        }
        else
        {
            obedienceLabels[disp].SetText("");
        }
    }
    private void DisplayBlankObedienceEffect(int disp)
    {
        obedienceLabels[disp].SetText("");
    }
    #region Information

    /// <summary>
    /// The history, opinions and relationships lists each use DisplayedInformationCount label
    /// slots. DisplayedOpinionCount and DisplayedRelationshipsCount are not referred to anywhere in
    /// this class.
    /// </summary>
    const int DisplayedInformationCount = 10;
    const int DisplayedOpinionCount = 10;
    UIElementBehavior infoPanel = null;
    UIVerticalScrollList infoScroll = null;
    UILabelBehavior[] infoLabels = new UILabelBehavior[DisplayedInformationCount];
    /// <summary>
    /// Written by GetKnown in Refresh. It stays null when there is no player kingdom, and in that
    /// case the history list is given a count of zero.
    /// </summary>
    List<Information> information;

    private void FollowCharacter()
    {
        Manager<CameraManager>.Instance.SetThirdPersonTarget(character);
    }

    /// <summary>
    /// Writes the known information's string form into the slot. Both branches produce the same
    /// text.
    /// </summary>
    private void DisplayInformation(int disp, int entry)
    {
        if(Manager<KingdomManager>.Instance.IsPlayerRuler(character.pawn))
        {
            Information information = this.information[entry];
            infoLabels[disp].SetText(information.ToString());
        }
        else
        {
            Information information = this.information[entry];
            infoLabels[disp].SetText(information.ToString());
        }
    }
    private void DisplayBlankInformation(int disp)
    {
        infoLabels[disp].SetText("");
    }
    /// <summary>
    /// History leaves out opinion entries, since those appear under Opinions and Relationships.
    /// </summary>
    private bool FilterInformation(int entry)
    {
        return information[entry] is OpinionInformation;
    }

    /// <summary>
    /// The opinions and relationships panels read the same opinionsList and get the same count.
    /// Their filters decide which entries each one shows.
    /// </summary>
    UIElementBehavior opinionsPanel = null;
    UIVerticalScrollList opinionsScroll = null;
    UILabelBehavior[] opinionsLabels = new UILabelBehavior[DisplayedInformationCount];
    /// <summary>
    /// Text comes from AsOpinion, and the color is the preference color for the opinion's strength.
    /// </summary>
    private void DisplayOpinion(int disp, int entry)
    {
        OpinionInformation opinionInformation = opinionsList[entry];
        opinionsLabels[disp].SetText(opinionInformation.AsOpinion()).SetFontColor(ManagerBehavior.Instance.preferenceColors[(int)opinionInformation.strength]);
    }
    private void DisplayBlankOpinion(int disp)
    {
        opinionsLabels[disp].SetText("");
    }
    /// <summary>
    /// The Opinions tab keeps opinions about things other than pawns and jobs, and also drops
    /// neutral ones. Opinions about pawns go to the Relationships tab.
    /// </summary>
    private bool FilterOpinion(int entry)
    {
        OpinionInformation info = opinionsList[entry];
        if(info.of is Pawn)
        {
            return true;
        }
        else if(info.of is Job)
        {
            return true;
        }
        else if(info.strength == Opinion.Strength.NoOpinion)
        {
            return true;
        }
        return false;
    }

    UIElementBehavior relationshipsPanel = null;
    UIVerticalScrollList relationshipsScroll = null;
    UILabelBehavior[] relationshipsLabels = new UILabelBehavior[DisplayedInformationCount];
    private void DisplayRelationship(int disp, int entry)
    {
        OpinionInformation opinionInformation = opinionsList[entry];
        relationshipsLabels[disp].SetText(opinionInformation.AsOpinion()).SetFontColor(ManagerBehavior.Instance.preferenceColors[(int)opinionInformation.strength]);
    }
    private void DisplayBlankRelationship(int disp)
    {
        relationshipsLabels[disp].SetText("");
    }
    /// <summary>
    /// Relationships keep only opinions that are about a pawn, are current, and are not neutral.
    /// </summary>
    private bool FilterRelationship(int entry)
    {
        OpinionInformation info = opinionsList[entry];
        if(! (info.of is Pawn))
        {
            return true;
        }
        else if(info.current == false)
        {
            return true;
        }
        else if(info.strength == Opinion.Strength.NoOpinion)
        {
            return true;
        }
        return false;
    }
    #endregion Information
    const int DisplayedRelationshipsCount = 10;

    /// <summary>
    /// Tooltip providers that show the attribute tooltip for the named attribute of this character.
    /// </summary>
    private void MeleeTooltip(UIWindowBehavior popup)
    {
        AttributeTooltipWindowContents.InstanceTooltip(popup, character, "Melee");
    }
    private void RangedTooltip(UIWindowBehavior popup)
    {
        AttributeTooltipWindowContents.InstanceTooltip(popup, character, "Ranged");
    }
    UILayoutBehavior debugTab = null;
    UILabelBehavior instinctLabel = null;
    UILabelBehavior commandLabel = null;
    UILabelBehavior verbLabel = null;
    UILabelBehavior roomLabel = null;
    UILabelBehavior indoorsLabel = null;

    UIElementBehavior tabPanel = null;
    UIElementBehavior debugPanel = null;
    UIElementBehavior needsPanel = null;
    UIElementBehavior statusEffectsPanel = null;
    UILayoutBehavior propertiesPanel = null;
    UILabelBehavior nameLabel = null;
    UIIconButtonBehavior levelUpButton = null;
    UILabelBehavior titleLabel = null;
    UILabelBehavior actionLabel = null;

    /// <summary>
    /// Pushes the level-up scene and gives it this character.
    /// </summary>
    private void LevelUp()
    {
        Manager<UIManager>.Instance.PushScene<UICharacterLevelUpScene>().SetCharacter(character);
    }
    /// <summary>
    /// Builds the whole window once: the tab column on the left and the character column on the
    /// right, which holds a header and all the tab panels stacked in one group. SetTab then shows
    /// only the selected panel.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        // The context is allocated here and used by every esteem, obedience and need tooltip text.
        // The flag is set before any row is displayed.
        esteemObedienceContext = OctScriptContext.AllocateContext();
        esteemObedienceContext.SetValue("information.skipreason", true);

        UILayoutBehavior layout = Manager<UIManager>.Instance.AddHorizontalGroup(window).SetSpacing(6);

        tabPanel = Manager<UIManager>.Instance.AddVerticalGroup(layout);

        // Ten visible tab slots. FilterTab decides which of the twelve tabs take up those slots.
        tabList = Manager<UIManager>.Instance.AddVerticalScrollList(tabPanel, DisplayedTabsCount, DisplayTab, DisplayBlankTab, FilterTab);

        for (int disp = 0; disp < DisplayedTabsCount; disp++)
        {
            tabButton[disp] = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(tabList, "", TabClicked).SetWidth(100);
        }

        UILayoutBehavior characterGroup = Manager<UIManager>.Instance.AddVerticalGroup(layout);
        {
            UILayoutBehavior characterHeader = Manager<UIManager>.Instance.AddHorizontalGroup(characterGroup);
            {
                // The name label shrinks its font between 16 and 48 to fit its 231 by 48 box.
                nameLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(characterHeader).SetFontStyle(FontStyles.Bold | FontStyles.UpperCase).SetAutoSize(true, 16, 48).SetFont(ManagerBehavior.Instance.texturina).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetAlignment(TextAlignmentOptions.TopLeft).SetWidth(231).SetHeight(48);
                PortraitUIAssets portraitAssets = Manager<UIManager>.Instance.GetAssets("Oct.UI.Portraits") as PortraitUIAssets;

                // If the portrait asset set is missing, the as cast yields null and the button is
                // built with no icon.
                levelUpButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(characterHeader, LevelUp).SetIcon(portraitAssets != null ? portraitAssets.levelUp.texture : null).SetIconWidth(38).SetIconHeight(28).SetText("Level Up").SetWidth(64).SetHeight(47);
            }
            titleLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(characterGroup).SetFontStyle(FontStyles.Bold).SetAutoSize(true, 8, 16).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetWidth(300).SetHeight(20);
            actionLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(characterGroup).SetFontStyle(FontStyles.Bold).SetAutoSize(true, 8, 16).SetFontColor(Color.white).SetWidth(300).SetHeight(20);

            // Overview, jobs and prestige each sit in a nested window with a clear color and no
            // padding, sized 300 by 204 so they line up with the other panels.
            UIWindowBehavior overviewTabWindow = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(characterGroup).SetColor(Color.clear).SetPadding(new RectOffset());
            overviewTab = overviewTabWindow.InstanceContents<UICharacterOverviewTabWindowContents>();
            overviewTab.SetTargetHeight(204);
            overviewTab.SetTargetWidth(300);
            // Covers a character that was set before Awake ran, when SetCharacter skipped the
            // still-null sub-tabs.
            if(character != null)
            {
                overviewTab.SetCharacter(character);
            }
            needsTab = Manager<UIManager>.Instance.AddHorizontalGroup(characterGroup);
            {
                needsPanel = Manager<UIManager>.Instance.AddVerticalGroup(needsTab);
                Manager<UIManager>.Instance.AddLabel(needsPanel, "Needs").SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(125).SetHeight(24);
                // FilterNeed is passed so that inactive needs never take up a row.
                needsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(needsPanel, DisplayedNeedCount, DisplayNeed, DisplayNeedBlank, FilterNeed);
                for (int disp = 0; disp < DisplayedNeedCount; disp++)
                {
                    needRowDisplays[disp] = Manager<UIManager>.Instance.AddHorizontalGroup(needsScroll);
                    needRowDisplays[disp].SetChildAlignment(TextAnchor.MiddleLeft);
                    needRows[disp] = new NeedRow();
                    needRows[disp].need = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(needRowDisplays[disp]).SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(100).SetHeight(18);
                    UINeedBar bar = Manager<UIManager>.Instance.AddNeedBar(needRowDisplays[disp]);
                    // The lambda captures this row's bar, so each tooltip reads the need that is
                    // currently bound to its own bar.
                    bar.SetTooltipProvider((UIWindowBehavior popup) =>
                    {
                        NeedTooltip(bar, popup);
                    });
                    needRows[disp].bar = bar;
                }
            }
            vitalsTab = Manager<UIManager>.Instance.AddVerticalGroup(characterGroup);
            {
                UILayoutBehavior healthPane = Manager<UIManager>.Instance.AddHorizontalGroup(vitalsTab).SetChildAlignment(TextAnchor.MiddleLeft);
                Manager<UIManager>.Instance.AddLabel(healthPane, "Health:").SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(100).SizeHeightToContent();
                // The background is 100 wide, which is the scale Refresh uses for the health fill.
                // The background also carries the health tooltip.
                vitalsHealthBackgroundSprite = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(healthPane, PortraitUIAssets.Instance.statBarBackground).SetWidth(100).SetHeight(12).SetTooltipProvider(DisplayHealthTooltip).SetWantsTooltips(true);
                vitalsHealthSprite = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(vitalsHealthBackgroundSprite, PortraitUIAssets.Instance.statBar).SetColor(Color.white).SetAnchoredPositionWithAnchors(new Vector3(0, 0, 0), new Vector2(0, 0.5f), new Vector2(0, 0.5f)).SetPivot(new Vector2(0, 0.5f)).SetWidth(25).SetHeight(12);
                Manager<UIManager>.Instance.AddPadding(healthPane).SetHeight(1).SetWidth(8);
                vitalsHealthDeathLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(healthPane, "").SetFontColor(ManagerBehavior.Instance.badUIColor).SetWidth(92);

                UILayoutBehavior painPane = Manager<UIManager>.Instance.AddHorizontalGroup(vitalsTab).SetChildAlignment(TextAnchor.MiddleLeft);
                Manager<UIManager>.Instance.AddLabel(painPane, "Pain:").SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(100).SizeHeightToContent();
                // The pain bar has three children drawn in order. The dark fill shows total pain,
                // the threshold sprite covers it up to Tolerance, and the bright fill shows pain
                // up to Tolerance. Pain beyond tolerance therefore stays dark.
                vitalsPainBackgroundSprite = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(painPane, PortraitUIAssets.Instance.statBarBackground).SetColor(Color.white.WithAlpha(0.625f)).SetWidth(100).SetHeight(12).SetTooltipProvider(DisplayPainTooltip).SetWantsTooltips(true);
                vitalsPainSprite = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(vitalsPainBackgroundSprite, PortraitUIAssets.Instance.statBar).SetColor(Color.Lerp(Color.yellow, Color.black, 0.5f)).SetAnchoredPositionWithAnchors(new Vector3(0, 0, 0), new Vector2(0, 0.5f), new Vector2(0, 0.5f)).SetPivot(new Vector2(0, 0.5f)).SetWidth(25).SetHeight(12);
                vitalsPainThresholdSprite = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(vitalsPainBackgroundSprite, PortraitUIAssets.Instance.statBarBackground).SetAnchoredPositionWithAnchors(new Vector3(0, 0, 0), new Vector2(0, 0.5f), new Vector2(0, 0.5f)).SetPivot(new Vector2(0, 0.5f)).SetWidth(25).SetHeight(12);
                vitalsPainBelowThresholdSprite = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(vitalsPainBackgroundSprite, PortraitUIAssets.Instance.statBar).SetColor(Color.yellow).SetAnchoredPositionWithAnchors(new Vector3(0, 0, 0), new Vector2(0, 0.5f), new Vector2(0, 0.5f)).SetPivot(new Vector2(0, 0.5f)).SetWidth(25).SetHeight(12);
                UILayoutBehavior conditionsPane = Manager<UIManager>.Instance.AddHorizontalGroup(vitalsTab);
                statusEffectsPanel = Manager<UIManager>.Instance.AddVerticalGroup(conditionsPane);
                {
                    Manager<UIManager>.Instance.AddLabel(statusEffectsPanel, "Status Effects").SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(125).SetHeight(24);
                    // No filter is given. The extra arguments set top-to-bottom order and two
                    // items per row.
                    statusEffectsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(statusEffectsPanel, DisplayedStatusEffectsRows, DisplayStatusEffects, DisplayStatusEffectsBlank, null, true, UIVerticalScrollList.Direction.TopToBottom, DisplayedStatusEffectsPerRow);
                    for(int disp = 0; disp < DisplayedStatusEffectsRows; disp++)
                    {
                        statusEffectRows[disp] = Manager<UIManager>.Instance.AddHorizontalGroup(statusEffectsScroll);
                        for (int i = 0; i < DisplayedStatusEffectsPerRow; i++)
                        {
                            // The row-major index matches the slot numbering DisplayStatusEffects
                            // receives.
                            statusEffectIcons[disp * DisplayedStatusEffectsPerRow + i] = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(statusEffectRows[disp], ManagerBehavior.Instance.BlankTexture).SetHeight(32).SetWidth(32);
                            statusEffectIcons[disp * DisplayedStatusEffectsPerRow + i].SetTooltipProvider(DisplayStatusEffectTooltip);
	                    }
                    }
                }
                injuriesPanel = Manager<UIManager>.Instance.AddVerticalGroup(conditionsPane);
                {
                    Manager<UIManager>.Instance.AddLabel(injuriesPanel, "Injuries").SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(125).SetHeight(24);
                    // Injury slots are plain labels. Their text comes from GetInjuryName and their
                    // count from GetInjuryCount.
                    injuriesScroll = Manager<UIManager>.Instance.AddVerticalScrollList(injuriesPanel, DisplayedInjuryCount, DisplayInjury, DisplayBlankInjury, null);
                    for (int disp = 0; disp < DisplayedInjuryCount; disp++)
                    {
                        injuryLabels[disp] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(injuriesScroll, "").SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(125).SetHeight(18);
                    }
                }
            }
            UIWindowBehavior jobsTabWindow = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(characterGroup).SetColor(Color.clear).SetPadding(new RectOffset());
            jobsTab = jobsTabWindow.InstanceContents<UICharacterJobsTabWindowContents>();
            jobsTab.SetTargetHeight(204);
            jobsTab.SetTargetWidth(300);
            if(character != null)
            {
                jobsTab.SetCharacter(character);
            }

            UIWindowBehavior prestigeTabWindow = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(characterGroup).SetColor(Color.clear).SetPadding(new RectOffset());
            prestigeTab = prestigeTabWindow.InstanceContents<UICharacterPrestigeTabWindowContents>();
            prestigeTab.SetTargetHeight(204);
            prestigeTab.SetTargetWidth(300);
            if(character != null)
            {
                prestigeTab.SetCharacter(character);
            }
            esteemTab = Manager<UIManager>.Instance.AddHorizontalGroup(characterGroup);
            {
                esteemPanel = Manager<UIManager>.Instance.AddVerticalGroup(esteemTab);
                // The header starts as "Opinion: 0" and Refresh replaces it with the opinion's
                // text or a fallback.
                esteemLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(esteemPanel, "Opinion: 0").SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(250).SetHeight(24);
                // No filter: every modifier index up to the count set in Refresh is displayed.
                esteemScroll = Manager<UIManager>.Instance.AddVerticalScrollList(esteemPanel, DisplayedEsteemCount, DisplayEsteem, DisplayBlankEsteem);
                for (int disp = 0; disp < DisplayedEsteemCount; disp++)
                {
                    // Each label uses InformationOrFullTextTooltip, which depends on the object
                    // set by DisplayEsteem.
                    esteemLabels[disp] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(esteemScroll, "", true).SetFontColor(ManagerBehavior.Instance.textColor).SetTooltipProvider(InformationOrFullTextTooltip).SetWidth(284).SetHeight(18);
                }
            }
            obedienceTab = Manager<UIManager>.Instance.AddHorizontalGroup(characterGroup);
            {
                obediencePanel = Manager<UIManager>.Instance.AddVerticalGroup(obedienceTab);
                obedienceLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(obediencePanel, "Obedience: 0").SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(250).SetHeight(24);
                obedienceScroll = Manager<UIManager>.Instance.AddVerticalScrollList(obediencePanel, DisplayedObedienceEffectCount, DisplayObedienceEffect, DisplayBlankObedienceEffect);
                for (int disp = 0; disp < DisplayedObedienceEffectCount; disp++)
                {
                    // Obedience rows only get the full-text tooltip, because
                    // DisplayObedienceEffect sets no object.
                    obedienceLabels[disp] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(obedienceScroll, "", true).SetFontColor(ManagerBehavior.Instance.textColor).SetTooltipProvider(FullTextTooltip).SetWidth(284).SetHeight(18);
                }
            }
            informationTab = Manager<UIManager>.Instance.AddHorizontalGroup(characterGroup);
            {
                infoPanel = Manager<UIManager>.Instance.AddVerticalGroup(informationTab);
                Manager<UIManager>.Instance.AddLabel(infoPanel, "History").SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(150).SetHeight(24);
                // FilterInformation keeps opinion entries out of History.
                infoScroll = Manager<UIManager>.Instance.AddVerticalScrollList(infoPanel, DisplayedInformationCount, DisplayInformation, DisplayBlankInformation, FilterInformation);

                for (int disp = 0; disp < DisplayedInformationCount; disp++)
                {
                    infoLabels[disp] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(infoScroll, "", true).SetFontColor(ManagerBehavior.Instance.textColor).SetTooltipProvider(FullTextTooltip).SetWidth(284).SetHeight(18);
                }
            }
            opinionsTab = Manager<UIManager>.Instance.AddHorizontalGroup(characterGroup);
            {
                opinionsPanel = Manager<UIManager>.Instance.AddVerticalGroup(opinionsTab);
                Manager<UIManager>.Instance.AddLabel(opinionsPanel, "Opinions").SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(150).SetHeight(24);
                opinionsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(opinionsPanel, DisplayedInformationCount, DisplayOpinion, DisplayBlankOpinion, FilterOpinion);

                for (int disp = 0; disp < DisplayedInformationCount; disp++)
                {
                    opinionsLabels[disp] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(opinionsScroll, "").SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(284).SetHeight(18);
                }
            }
            
            relationshipsTab = Manager<UIManager>.Instance.AddHorizontalGroup(characterGroup);
            {
                relationshipsPanel = Manager<UIManager>.Instance.AddVerticalGroup(relationshipsTab);
                Manager<UIManager>.Instance.AddLabel(relationshipsPanel, "Relationships").SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(150).SetHeight(24);
                relationshipsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(relationshipsPanel, DisplayedInformationCount, DisplayRelationship, DisplayBlankRelationship, FilterRelationship);
                for (int disp = 0; disp < DisplayedInformationCount; disp++)
                {
                    relationshipsLabels[disp] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(relationshipsScroll, "").SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(284).SetHeight(18);
                }
            }
            // Left empty here. SetCharacter and the end of Awake fill it with the selection
            // manager's property UI.
            propertiesTab = Manager<UIManager>.Instance.AddHorizontalGroup(characterGroup);
            {
                propertiesPanel = Manager<UIManager>.Instance.AddVerticalGroup(propertiesTab);
            }
            // The debug panel lists stats, then instinct, command, verb, room and indoors labels,
            // which Refresh rewrites.
            debugTab = Manager<UIManager>.Instance.AddHorizontalGroup(characterGroup);
            {
                debugPanel = Manager<UIManager>.Instance.AddVerticalGroup(debugTab);
                Manager<UIManager>.Instance.AddLabel(debugPanel, "Debug").SetFontStyle(FontStyles.Bold).SetFontSize(16).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(100).SetHeight(24);
                statsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(debugPanel, DisplayedStatsCount, DisplayStat, DisplayBlankStat);
                for (int disp = 0; disp < DisplayedStatsCount; disp++)
                {
                    statLabels[disp] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(statsScroll).SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(100);
                }
                instinctLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(debugPanel, "Instinct: ").SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(300).SetHeight(18);
                commandLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(debugPanel, "Command: ").SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(300).SetHeight(18);
                verbLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(debugPanel, "Action: ").SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(300).SetHeight(18);
                roomLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(debugPanel, "Room: ").SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(300).SetHeight(18);
                indoorsLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(debugPanel, "Indoors: ").SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(300).SetHeight(18);
            }

            // Must come after every panel exists, because SetTab activates or hides all of them.
            SetTab(tab);

            // Repeats SetCharacter's tab choice, properties rebuild and Refresh for a character
            // that was assigned before Awake.
            if (character != null)
            {
                overviewTab.SetCharacter(character);
                jobsTab.SetCharacter(character);
                prestigeTab.SetCharacter(character);
                if(character.dead)
                {
                    SetTab(Tab.Properties);
                }
                else if(tab == Tab.Properties)
                {
                    SetTab(Tab.Overview);
                }
                // Same deferred-Destroy handling as in SetCharacter: clearing the parent is what
                // lets childCount drop so the loop ends.
                while (propertiesPanel.transform.childCount > 0)
                {
                    Transform child = propertiesPanel.transform.GetChild(0);
                    Destroy(child.gameObject);
                    child.parent = null;
                }

                Manager<SelectionManager>.Instance.AddGenericPropertyUI(propertiesPanel);

                Refresh();
            }
        }
    }

    /// <summary>
    /// Recomputes everything the window shows from the current character. It is called by
    /// SetCharacter and at the end of Awake.
    /// </summary>
    public override void Refresh()
    {
        base.Refresh();

        // Runs before the character check, and always lists all twelve tab values for FilterTab to
        // trim.
        tabList.Refresh(Enum.GetValues(typeof(Tab)).Length);

        // With no character, or a character off the map, the rest of the window is left as it was.
        bool active = true;

        if(character == null)
        {
            active = false;
        }
        else if(character.offMap)
        {
            active = false;
        }

        if(active)
        {
            nameLabel.SetText(character.GetShortName()).SetFontColor(CharacterBehavior.GetCharacterColor(character, true));
            
            levelUpButton.SetActive(character.canLevel);

            titleLabel.SetText(character.pawn.GetTitle());

            // A current command wins over the state labels. For example, a dead character that
            // still has a command shows the command, not "Dead".
            if(character.commands.command != null)
            {
                actionLabel.SetText(character.commands.command.ToString());
            }
            else if(character.downed)
            {
                actionLabel.SetText("Downed");
            }
            else if(character.dead)
            {
                actionLabel.SetText("Dead");
            }
            else
            {
                actionLabel.SetText("Idling");
            }

            // Stays null without a player faction, or when the pawn has no opinion of the ruler.
            // Later code turns null into zero esteem rows.
            Opinion opinion = null;
            if(Manager<FactionManager>.Instance.playerFaction != null)
            {
                opinion = character.pawn.GetOpinion(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler);
                if (opinion != null)
                {
                    opinion.SortModifiers();
                }
            }
            

            // The pending health accumulator is added before scaling. For example, health 30,
            // accumulator 0 and max 60 give a fill width of 50 out of 100.
            float health = character.stats.GetStatValue("Health") + character.deltaHealthAccum;
            float maxHealth = character.stats.GetStatValue("MaxHealth");
            vitalsHealthSprite.SetColor(UIHealthBarBehavior.GetColor(character)).SetWidth(100 * (health / maxHealth));

            // Dead characters show no pain fill and a "Dead" note in place of a healing estimate.
            if(character.dead)
            {
                vitalsPainSprite.SetWidth(0);
                vitalsPainThresholdSprite.SetWidth(0);
                vitalsPainBelowThresholdSprite.SetWidth(0);
                vitalsHealthDeathLabel.SetText("Dead").SetFontColor(ManagerBehavior.Instance.badUIColor);
            }
            else
            {
                // Pain and tolerance stat values are used directly as pixel widths on the 100-wide
                // bar. For example, pain 40 and tolerance 30 give widths of 40, 30 and 30.
                vitalsPainSprite.SetWidth(character.stats.GetStatValue("Pain"));
                vitalsPainThresholdSprite.SetWidth(character.stats.GetStatValue("Tolerance"));
                vitalsPainBelowThresholdSprite.SetWidth(Mathf.Min(character.stats.GetStatValue("Pain"), character.stats.GetStatValue("Tolerance")));
                if (health < maxHealth)
                {
                    // The sign of the regeneration rate picks the message: positive shows a heal
                    // time, negative shows a death time, and zero shows nothing.
                    float healthPerMinute = character.stats.GetStatValue("HealthPerMinute");
                    if (healthPerMinute > 0)
                    {
                        // The heal time is the time now plus the missing health divided by the
                        // rate. For example, max 100, health 70 and rate 2 add 15 to the current
                        // time.
                        vitalsHealthDeathLabel.SetText("Heals in " + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (maxHealth - health) / healthPerMinute)).SetFontColor(ManagerBehavior.Instance.goodUIColor);
                    }
                    else if (healthPerMinute < 0)
                    {
                        // The death time is the current health divided by the drain. For example,
                        // health 20 and rate -4 add 5 to the current time.
                        vitalsHealthDeathLabel.SetText("Dies in " + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + health / -healthPerMinute)).SetFontColor(ManagerBehavior.Instance.badUIColor);
                    }
                    else
                    {
                        vitalsHealthDeathLabel.SetText("");
                    }
                }
                else
                {
                    vitalsHealthDeathLabel.SetText("");
                }
            }
            // Sub-tabs refresh themselves, while each local list is given its entry count and then
            // calls its display callbacks.
            overviewTab.Refresh();
            jobsTab.Refresh();
            injuriesScroll.Refresh(character.GetInjuryCount());
            needsScroll.Refresh(character.needs.needs.Count);
            statusEffectsScroll.Refresh(character.statusEffects.effects.Count);
            prestigeTab.Refresh();
            // The header names this character's opinion of the player ruler. The ruler's own
            // window reads "Doesn't mind themself" when there is no opinion, and others read
            // "Doesn't know" followed by the ruler's name.
            if(Manager<FactionManager>.Instance.playerFaction != null)
            {
                if (character.pawn == Manager<FactionManager>.Instance.playerFaction.kingdom.ruler)
                {
                    esteemLabel.SetText(opinion != null ? opinion.ToString() : "Doesn't mind themself");
                }
                else
                {
                    esteemLabel.SetText(opinion != null ? opinion.ToString() : "Doesn't know " + Manager<FactionManager>.Instance.playerFaction.kingdom.ruler.GetName());
                }
            }
            else
            {
                esteemLabel.SetText("");
            }
            
            // Esteem rows use the opinion that was sorted above, so row indices follow the sorted
            // modifier order.
            esteemScroll.Refresh(opinion != null ? opinion.GetModifierCount() : 0);
            // Obedience modifiers are only sorted when an esteem opinion exists. A pawn without
            // obedience gets a null header and no rows.
            if(character.pawn.obedience != null)
            {
                if(opinion != null)
                {
                    character.pawn.obedience.SortModifiers();
                }
                obedienceLabel.SetText(character.pawn.obedience.ToString());
                obedienceScroll.Refresh(character.pawn.obedience.GetModifierCount());
            }
            else
            {
                obedienceLabel.SetText(null);
                obedienceScroll.Refresh(0);
            }
            
            // Rebuilt from scratch, because both the opinions and relationships panels read it by
            // index.
            opinionsList.Clear();
            // For the player's ruler, history comes from the player kingdom's known information,
            // and opinions come from the pawn's own subject opinions.
            if(Manager<KingdomManager>.Instance.IsPlayerRuler(character.pawn))
            {
                Manager<KingdomManager>.Instance.playerKingdom.GetKnown(character.pawn, out information);
                if(information != null)
                {
                    // Known information is sorted by id, so history entries appear in id order.
                    information.Sort(delegate (Information item1, Information item2) {
                        return item1.id.CompareTo(item2.id);
                    });
                }
                infoScroll.Refresh(information != null ? information.Count : 0);
                // The as cast puts a null into the list for any opinion whose information is not
                // OpinionInformation.
                foreach(KeyValuePair<ISubject, Opinion> kv in character.pawn.subjectOpinions)
                {
                    opinionsList.Add(kv.Value.information as OpinionInformation);
                }
            }
            else
            {
                // For other characters, only known OpinionInformation held by this character is
                // shown. With no player kingdom, history is cleared.
                if(Manager<KingdomManager>.Instance.playerKingdom != null)
                {
                    Manager<KingdomManager>.Instance.playerKingdom.GetKnown(character.pawn, out information);
                    if (information != null)
                    {
                        information.Sort(delegate (Information item1, Information item2) {
                            return item1.id.CompareTo(item2.id);
                        });
                        foreach (Information info in information)
                        {
                            if(info is OpinionInformation opinionInformation && opinionInformation.pawn == character.pawn)
                            {
                                opinionsList.Add(opinionInformation);
                            }
                        }
                    }
                }
                else
                {
                    information = null;
                }
                infoScroll.Refresh(information != null ? information.Count : 0);
            }
            // Sorts by strength in descending order, with id as the tiebreak. Provided each
            // CompareTo returns -1, 0 or 1, the doubled strength term always outweighs the id
            // term. For example, -2 + 1 = -1 still orders by strength.
            opinionsList.Sort(delegate (OpinionInformation item1, OpinionInformation item2) {
                return item2.strength.CompareTo(item1.strength) * 2 + item1.id.CompareTo(item2.id);
            });
            // Both panels receive the full count, and FilterOpinion and FilterRelationship split
            // the entries between them.
            opinionsScroll.Refresh(opinionsList.Count);

            relationshipsScroll.Refresh(opinionsList.Count);


            // The debug stat list covers every stat the character has.
            statsScroll.Refresh(character.stats.GetStatCount());

            instinctLabel.SetText("Instinct: " + (character.instincts.instinct != null ? character.instincts.instinct.ToString() : ""));
            commandLabel.SetText("Command: " + (character.commands.command != null ? character.commands.command.ToString() : ""));
            verbLabel.SetText("Verb: " + (character.bodyVerbs.verb != null ? character.bodyVerbs.verb.ToString() : ""));
            // The room is looked up at the character's tile position. Indoors shows false when no
            // room is found there.
            RoomActor room = Manager<RoomManager>.Instance.GetRoomAt(character.tilePos);
            roomLabel.SetText("Room: " + (room != null ? room.ToString() : ""));
            indoorsLabel.SetText("Indoors: " + (room != null && room.indoors ? "true" : "false"));
        }
    }
}
