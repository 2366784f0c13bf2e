/*
 * Shows a zoomable overworld map inside a window. Each kingdom the player knows gets a marker with
 * its emblem, ruler portrait and names. When zoomed in close, the kingdom nearest the view centre
 * also shows a ring of member portraits. Start draws the player kingdom's known diplomacy info at
 * once. Update then plays each queued item in turn: it shows the item's text, pans to and removes
 * any info the item retires, pans to the item, draws it and moves it to the known list. Every
 * fade, move and removal is scheduled on the window's animation timeline, and map drag and zoom
 * stay off until the queue is drained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIKingdomsWindowContents : UIWindowContents
{
    /// <summary>
    /// Marker for one non-ruler member of a kingdom, parented under that kingdom's anchor. Its ow
    /// field is an offset from the kingdom centre in overworld units, not an absolute map position.
    /// The marker is drawn only while its kingdom is the detailed one.
    /// </summary>
    class KingdomsKingdomMember
    {
        public UIKingdomsWindowContents contents;
        public KingdomsKingdom kingsKingdom;

        public Pawn member;
        /// <summary>
        /// Offset on a circle of radius 0.5 around the kingdom centre, set by PositionMembers. It
        /// is kept while the member is hidden so Refresh can place the member once it becomes
        /// visible.
        /// </summary>
        public Vector2 ow;

        public UIElementBehavior anchor;
        public UIImageBehavior image;
        public UIImageBehavior emblem;
        public UILabelBehavior name;

        /// <summary>
        /// Mirrors membership in contents.visibleMembers and is set only through SetVisible.
        /// </summary>
        public bool visible;

        /// <summary>
        /// Adds the member to, or removes it from, the owner's visibleMembers list, which Refresh
        /// walks to place member anchors. Becoming visible also sets viewDirty, so the next Update
        /// runs a Refresh and the member is placed at once. visibleMembers is a List, so each true
        /// call adds an entry and each false call removes one.
        /// </summary>
        public UIElementBehavior SetVisible(bool visible)
        {
            this.visible = visible;
            if (visible)
            {
                contents.viewDirty = true;
                contents.visibleMembers.Add(this);
            }
            else
            {
                contents.visibleMembers.Remove(this);
            }
            return anchor;
        }

        /// <summary>
        /// Stores the new offset. Only when this member's kingdom is detailed does it also convert
        /// the offset to local UI coordinates and re-sort siblings so draw order follows height. It
        /// serves as the per-step setter of the vector animation started in QueueOverworldPosition,
        /// and PositionMembers also calls it directly.
        /// </summary>
        public UIElementBehavior SetOverworldPosition(Vector2 ow)
        {
            this.ow = ow;
            if (contents.detailed == kingsKingdom)
            {
                anchor.SetAnchoredPosition(Manager<OverworldManager>.Instance.OverworldToLocal(ow, contents.overworld.GetWidth(), contents.overworld.GetHeight(), true));
                kingsKingdom.SortMembers();
            }
            return anchor;
        }

        /// <summary>
        /// Schedules a 0.5 s ease-out move from the current offset to the target at the end of the
        /// window's timeline. No animation is added when the offset already equals the target.
        /// Example: a new member starts at offset (0, 0), so a move to (0.5, 0) always animates out
        /// from the kingdom centre.
        /// </summary>
        public void QueueOverworldPosition(Vector2 to)
        {
            if ((to - ow).magnitude > 0f)
            {
                contents.window.anims.AnimateVector(contents.window.anims.End(), contents.window.anims.End() + 0.5f,
                    (UIVector2AnimationDelegate) SetOverworldPosition,
                    ow,
                    to,
                    EasingFunction.Ease.EaseOutExpo
                );
            }
        }

        /// <summary>
        /// Makes the member visible, then fades portrait, emblem and name from alpha 0 to 1 over
        /// 0.25 s, each starting at the timeline's End() inside one batch. The emblem and name keep
        /// their own RGB and only change alpha. With animated false the final state is set at once.
        /// </summary>
        public void Show(bool animated = true)
        {
            if (animated)
            {
                using (contents.window.anims.Batch())
                {
                    contents.window.anims.AnimateBool(contents.window.anims.End(),
                        (UIBoolAnimationDelegate) SetVisible, true);
                    contents.window.anims.AnimateColor(contents.window.anims.End(), contents.window.anims.End() + 0.25f,
                        (UIColorAnimationDelegate) image.SetColor,
                        Color.white.WithAlpha(0),
                        Color.white.WithAlpha(1),
                        EasingFunction.Ease.EaseInOutQuad
                    );
                    contents.window.anims.AnimateColor(contents.window.anims.End(), contents.window.anims.End() + 0.25f,
                        (UIColorAnimationDelegate) emblem.SetColor,
                        emblem.image.color.WithAlpha(0),
                        emblem.image.color.WithAlpha(1),
                        EasingFunction.Ease.EaseInOutQuad
                    );
                    contents.window.anims.AnimateColor(contents.window.anims.End(), contents.window.anims.End() + 0.25f,
                        (UIColorAnimationDelegate) name.SetFontColor,
                        name.textMesh.color.WithAlpha(0),
                        name.textMesh.color.WithAlpha(1),
                        EasingFunction.Ease.EaseInOutQuad
                    );
                }
            }
            else
            {
                SetVisible(true);
                // The portrait is tinted plain white at full alpha, while the emblem and name keep
                // their colours and only regain alpha.
                image.SetColor(Color.white);
                emblem.SetColor(emblem.image.color.WithAlpha(1));
                name.SetFontColor(name.textMesh.color.WithAlpha(1));
            }
        }

        /// <summary>
        /// Mirror of Show: fades the three parts to alpha 0 over 0.25 s, then turns visibility off
        /// 0.25 s after the start time. The member therefore leaves visibleMembers only once the
        /// fade has run, and Refresh keeps placing it during the fade.
        /// </summary>
        public void Hide(bool animated = true)
        {
            if (animated)
            {
                using (contents.window.anims.Batch())
                {
                    contents.window.anims.AnimateColor(contents.window.anims.End(), contents.window.anims.End() + 0.25f,
                        (UIColorAnimationDelegate) image.SetColor,
                        Color.white.WithAlpha(1),
                        Color.white.WithAlpha(0),
                        EasingFunction.Ease.EaseInOutQuad
                    );
                    contents.window.anims.AnimateColor(contents.window.anims.End(), contents.window.anims.End() + 0.25f,
                        (UIColorAnimationDelegate) emblem.SetColor,
                        emblem.image.color.WithAlpha(1),
                        emblem.image.color.WithAlpha(0),
                        EasingFunction.Ease.EaseInOutQuad
                    );
                    contents.window.anims.AnimateColor(contents.window.anims.End(), contents.window.anims.End() + 0.25f,
                        (UIColorAnimationDelegate) name.SetFontColor,
                        name.textMesh.color.WithAlpha(1),
                        name.textMesh.color.WithAlpha(0),
                        EasingFunction.Ease.EaseInOutQuad
                    );
                    contents.window.anims.AnimateBool(contents.window.anims.End() + 0.25f,
                        (UIBoolAnimationDelegate) SetVisible, false);
                }
            }
            else
            {
                // Without animation, alpha is zeroed before the member leaves the visible list,
                // giving the same end state as the animated path.
                image.SetColor(Color.white.WithAlpha(0));
                emblem.SetColor(emblem.image.color.WithAlpha(0));
                name.SetFontColor(name.textMesh.color.WithAlpha(0));
                SetVisible(false);
            }
        }

        /// <summary>
        /// Destroys the marker's GameObject and removes the member from both the visible list and
        /// its kingdom's member list. When RemovePawn animates, it schedules this after Hide, so
        /// the kingdom's member count drops only when this action runs.
        /// </summary>
        public void Destroy()
        {
            UnityEngine.Object.Destroy(anchor.gameObject);
            contents.visibleMembers.Remove(this);
            kingsKingdom.members.Remove(this);
        }
    }
    
    /// <summary>
    /// Marker for one kingdom at its home position: emblem, ruler portrait, title, ruler name,
    /// kingdom name and place name, plus its member markers. ruler stays null until an info about
    /// the ruler pawn arrives, and the ruler slot shows placeholders while it is null.
    /// </summary>
    class KingdomsKingdom
    {
        public UIKingdomsWindowContents contents;
        
        public Kingdom kingdom;
        public Pawn ruler;
        /// <summary>
        /// Home position on the map, built from the x and z of the kingdom home's position.
        /// </summary>
        public Vector2 ow;

        public UIElementBehavior anchor;
        public UIImageBehavior rulerImage;
        public UIImageBehavior emblem;
        public UILabelBehavior rulerName;
        public UILabelBehavior rulerTitle;
        public UILabelBehavior kingdomName;
        public UILabelBehavior placeName;
        
        /// <summary>
        /// Non-ruler members in ring order. Index i sets a member's angle in PositionMembers, so
        /// removing one shifts the angles of those after it.
        /// </summary>
        public List<KingdomsKingdomMember> members = new List<KingdomsKingdomMember>();

        /// <summary>
        /// Spaces members evenly on a circle of radius 0.5 around the kingdom centre, with member i
        /// at i × 360 / n degrees from the right. Example: with 3 members the offsets are (0.5, 0),
        /// (-0.25, 0.433) and (-0.25, -0.433). When this kingdom is detailed the moves are animated
        /// in one batch. Otherwise the offsets are set directly, so they are right when the details
        /// fade in later. With no members both loops do nothing.
        /// </summary>
        public void PositionMembers()
        {
            if (contents.detailed == this)
            {
                using (contents.window.anims.Batch())
                {
                    for (int i = 0; i < members.Count; i++)
                    {
                        // The rotated Vector3 converts implicitly to Vector2, dropping its zero z.
                        members[i].QueueOverworldPosition(Quaternion.Euler(0f, 0f, (float) i * 360f / members.Count) * Vector3.right * 0.5f);
                    }
                }
            }
            else
            {
                for (int i = 0; i < members.Count; i++)
                {
                    members[i].SetOverworldPosition(Quaternion.Euler(0f, 0f, (float) i * 360f / members.Count) * Vector3.right * 0.5f);
                }
                // Sorted here because SetOverworldPosition sorts only for the detailed kingdom.
                SortMembers();
            }
        }

        /// <summary>
        /// Orders member anchors by descending world y, so the highest member gets sibling index 0.
        /// Unity UI draws later siblings on top, so members lower on screen overlap those above
        /// them. A copy is sorted so the members list, whose order sets ring angles, is left as it
        /// is.
        /// </summary>
        public void SortMembers()
        {
            List<KingdomsKingdomMember> sortable = new List<KingdomsKingdomMember>();
            sortable.AddRange(members);
            sortable.Sort((KingdomsKingdomMember child1, KingdomsKingdomMember child2) => child2.anchor.transform.position.y.CompareTo(child1.anchor.transform.position.y));
            for (int i = 0; i < sortable.Count; i++)
            {
                sortable[i].anchor.SetSiblingIndex(i);
            }
        }

        /// <summary>
        /// Destroys the kingdom's GameObject, which in Unity also destroys the member anchors
        /// parented under it, and drops the kingdom's entry from the owner's dictionary.
        /// </summary>
        public void Destroy()
        {
            UnityEngine.Object.Destroy(anchor.gameObject);
            contents.kingdoms.Remove(kingdom);
        }
    }
    
    const int QueueSize = 8;

    #region Dynamic content

    /// <summary>
    /// Kingdom markers keyed by game kingdom. AddKingdom uses Dictionary.Add, so callers check
    /// TryGetValue first to avoid a duplicate-key exception.
    /// </summary>
    Dictionary<Kingdom, KingdomsKingdom> kingdoms = new Dictionary<Kingdom, KingdomsKingdom>();
    /// <summary>
    /// Image showing the overworld render texture. Its width and height are the reference size for
    /// every overworld-to-local conversion in this class.
    /// </summary>
    UIImageBehavior overworld;
    /// <summary>
    /// Diplomacy info still to be played, sorted by id in Start. queue[0] becomes adding, and
    /// AddInfo removes an item once it has been played.
    /// </summary>
    List<Information> queue = new List<Information>();
    
    /// <summary>
    /// Kingdom whose members are shown, chosen in Refresh. It is null when the view size is above
    /// 2.5 or when there are no kingdoms.
    /// </summary>
    KingdomsKingdom detailed;
    /// <summary>
    /// Members currently shown; Refresh re-places each of them after the view changes.
    /// </summary>
    List<KingdomsKingdomMember> visibleMembers = new List<KingdomsKingdomMember>();

    /// <summary>
    /// Parent of all kingdom markers, created over the overworld image.
    /// </summary>
    UIElementBaseBehavior overworldMask;
    
    /// <summary>
    /// Text over the map naming the update being played; it stays at alpha 0 between updates.
    /// </summary>
    UILabelBehavior notification;

    /// <summary>
    /// Set when a member becomes visible. Update runs Refresh on the next frame, and Refresh clears
    /// the flag.
    /// </summary>
    bool viewDirty;
    /// <summary>
    /// Queued info currently being played; AddInfo clears it once the info is drawn.
    /// </summary>
    Information adding;
    /// <summary>
    /// Info that adding retires; it is removed from the map before adding is drawn.
    /// </summary>
    Information retiring;
    /// <summary>
    /// Whether a pan was started for the current adding item. When false, the item gets an extra
    /// 0.25 s pause before it is applied.
    /// </summary>
    bool panned;

    /// <summary>
    /// While true, Update moves the camera toward targetFocus and targetSize.
    /// </summary>
    bool panning;
    Vector2 targetFocus;
    float targetSize;
    #endregion

    /// <summary>
    /// Script context used to render the notification text, with noTimes set in Start; it is freed
    /// in OnDisable.
    /// </summary>
    OctScriptContext context;
    /// <summary>
    /// False while queued updates play. During that time drag and scroll are ignored, and left
    /// clicks speed the timeline up instead.
    /// </summary>
    private bool controlEnabled = true;

    /// <summary>
    /// Tooltip provider shared by portraits and names. It shows a pawn tooltip only when
    /// UIElementBehavior.current carries a Pawn set through SetObject. Clearing the object with
    /// SetObject(null), as RemovePawn does for the ruler, turns the tooltip off.
    /// </summary>
    void InstanceMemberTooltip(UIWindowBehavior window)
    {
        Pawn pawn;
        
        if ((pawn = UIElementBehavior.current.obj as Pawn) != null)
        {
            PawnTooltipWindowContents.InstanceTooltip(window, pawn, false, true);
        }
    }

    /// <summary>
    /// Builds a kingdom marker at the kingdom's home, parented to the mask and registered in
    /// kingdoms. When animated, the parts start at alpha 0 and fade in over 0.25 s; otherwise they
    /// start opaque. The ruler slot shows placeholders unless inKingdom is about the ruler. Needs
    /// overworld and overworldMask from Start, and a kingdom not yet in the dictionary.
    /// </summary>
    KingdomsKingdom AddKingdom(Kingdom kingdom, InKingdomInformation inKingdom, bool animated)
    {
        KingdomsKingdom kingsKingdom = new KingdomsKingdom();
        kingsKingdom.contents = this;
        kingsKingdom.kingdom = kingdom;
        kingsKingdom.ruler = null;
        kingsKingdom.ow = new Vector2(kingdom.home.pos.x, kingdom.home.pos.z);
        
        // The colours come from the kingdom's ruler character even while the marker shows the
        // unknown placeholder.
        Color rulerColor = CharacterBehavior.GetCharacterColor(kingdom.ruler.character, true);
        Color textColor = CharacterBehavior.GetCharacterColor(kingdom.ruler.character, false);
        
        kingsKingdom.anchor = Manager<UIManager>.Instance.AddBlank(overworldMask).SetAnchoredPosition(Manager<OverworldManager>.Instance.OverworldToLocal(kingsKingdom.ow, overworld.GetWidth(), overworld.GetHeight(), false, false));
        // Offsets are local to the anchor: the 40×40 emblem sits at (48, 36), up and right of the
        // 100×100 portrait centred at (0, 48). The title, ruler name, kingdom name and place name
        // are stacked downward at y 0, -20, -44 and -62.
        kingsKingdom.emblem = (UIImageBehavior) Manager<UIManager>.Instance.AddImage(kingsKingdom.anchor, kingdom.emblem.texture).SetColor(kingdom.emblemColor.WithAlpha(animated ? 0 : 1)).SetWidth(40).SetHeight(40).SetAnchoredPosition(new Vector3(48, 36));
        kingsKingdom.rulerImage = (UIImageBehavior) Manager<UIManager>.Instance.AddImage(kingsKingdom.anchor, Manager<KingdomManager>.Instance.unknownPawn).SetColor(Color.white.WithAlpha(animated ? 0 : 1)).SetMaterial(ManagerBehavior.Instance.PortraitMaterial).AddOutline().SetAnchoredPosition(new Vector3(0, 48)).SetWidth(100).SetHeight(100);
        kingsKingdom.rulerTitle = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(kingsKingdom.anchor, null).SetFontColor(textColor.WithAlpha(animated ? 0 : 1)).SetFontSize(14).SetAlignment(TMPro.TextAlignmentOptions.Center).SizeWidthToContent().SizeHeightToContent().SetAnchoredPosition(new Vector3(0, 0));
        kingsKingdom.rulerName = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(kingsKingdom.anchor, "???").SetFontColor(rulerColor.WithAlpha(animated ? 0 : 1)).SetFontSize(28).SetFontStyle(TMPro.FontStyles.Bold | TMPro.FontStyles.SmallCaps).SetAlignment(TMPro.TextAlignmentOptions.Center).SizeWidthToContent().SizeHeightToContent().SetAnchoredPosition(new Vector3(0, -20));
        kingsKingdom.kingdomName = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(kingsKingdom.anchor, kingdom.GetName()).SetFontColor(textColor.WithAlpha(animated ? 0 : 1)).SetFontSize(14).SetAlignment(TMPro.TextAlignmentOptions.Center).SizeWidthToContent().SizeHeightToContent().SetAnchoredPosition(new Vector3(0, -44));
        kingsKingdom.placeName = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(kingsKingdom.anchor, "At " + kingdom.home.GetName()).SetFontColor(Color.Lerp(ManagerBehavior.Instance.headerTextColor, Color.white, 0.5f).WithAlpha(animated ? 0 : 1)).SetFontSize(14).SetAlignment(TMPro.TextAlignmentOptions.Center).SizeWidthToContent().SizeHeightToContent().SetAnchoredPosition(new Vector3(0, -62));

        // Only the ruler's portrait, name and title get tooltips, and they do nothing until
        // SetObject gives them a Pawn.
        kingsKingdom.rulerImage.SetTooltipProvider(InstanceMemberTooltip);
        kingsKingdom.rulerName.SetTooltipProvider(InstanceMemberTooltip);
        kingsKingdom.rulerTitle.SetTooltipProvider(InstanceMemberTooltip);
        
        if (inKingdom != null)
        {
            // An info counts as the ruler's when the pawn it describes is its kingdom's ruler;
            // other pawns become members through AddPawn.
            if (inKingdom.pawn.ruler == inKingdom.pawn.pawn)
            {
                kingsKingdom.ruler = inKingdom.pawn.pawn;
                kingsKingdom.rulerImage.SetTexture(kingsKingdom.ruler.character.portrait.GetTexture());
                kingsKingdom.rulerName.SetText(kingsKingdom.ruler.GetShortName());
                kingsKingdom.rulerTitle.SetText(kingsKingdom.ruler.character.lexicon.Replacement("title"));
                kingsKingdom.rulerImage.SetObject(kingsKingdom.ruler);
                kingsKingdom.rulerName.SetObject(kingsKingdom.ruler);
                kingsKingdom.rulerTitle.SetObject(kingsKingdom.ruler);
            }
        }

        if (animated)
        {
            using (window.anims.Batch())
            {
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.emblem.SetColor,
                    kingsKingdom.emblem.image.color.WithAlpha(0),
                    kingsKingdom.emblem.image.color.WithAlpha(1),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.rulerImage.SetColor,
                    Color.white.WithAlpha(0),
                    Color.white.WithAlpha(1),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.rulerName.SetFontColor,
                    kingsKingdom.rulerName.textMesh.color.WithAlpha(0),
                    kingsKingdom.rulerName.textMesh.color.WithAlpha(1),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.rulerTitle.SetFontColor,
                    kingsKingdom.rulerTitle.textMesh.color.WithAlpha(0),
                    kingsKingdom.rulerTitle.textMesh.color.WithAlpha(1),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.kingdomName.SetFontColor,
                    kingsKingdom.kingdomName.textMesh.color.WithAlpha(0),
                    kingsKingdom.kingdomName.textMesh.color.WithAlpha(1),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.placeName.SetFontColor,
                    kingsKingdom.placeName.textMesh.color.WithAlpha(0),
                    kingsKingdom.placeName.textMesh.color.WithAlpha(1),
                    EasingFunction.Ease.EaseInOutQuad
                );
            }
        }

        // Add throws if the kingdom is already present; both callers check TryGetValue first.
        kingdoms.Add(kingdom, kingsKingdom);
        
        return kingsKingdom;
    }

    /// <summary>
    /// Fades every part of the marker out over 0.25 s, then schedules Destroy at the end of the
    /// timeline so the object lives until the fade has run. Without animation it is destroyed at
    /// once.
    /// </summary>
    void RemoveKingdom(KingdomsKingdom kingsKingdom, bool animated)
    {
        if (animated)
        {
            using (window.anims.Batch())
            {
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.emblem.SetColor,
                    kingsKingdom.emblem.image.color.WithAlpha(1),
                    kingsKingdom.emblem.image.color.WithAlpha(0),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.rulerImage.SetColor,
                    Color.white.WithAlpha(1),
                    Color.white.WithAlpha(0),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.rulerName.SetFontColor,
                    kingsKingdom.rulerName.textMesh.color.WithAlpha(1),
                    kingsKingdom.rulerName.textMesh.color.WithAlpha(0),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.rulerTitle.SetFontColor,
                    kingsKingdom.rulerTitle.textMesh.color.WithAlpha(1),
                    kingsKingdom.rulerTitle.textMesh.color.WithAlpha(0),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.kingdomName.SetFontColor,
                    kingsKingdom.kingdomName.textMesh.color.WithAlpha(1),
                    kingsKingdom.kingdomName.textMesh.color.WithAlpha(0),
                    EasingFunction.Ease.EaseInOutQuad
                );
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                    (UIColorAnimationDelegate) kingsKingdom.placeName.SetFontColor,
                    kingsKingdom.placeName.textMesh.color.WithAlpha(1),
                    kingsKingdom.placeName.textMesh.color.WithAlpha(0),
                    EasingFunction.Ease.EaseInOutQuad
                );
            }
            window.anims.AnimateAction(window.anims.End(), kingsKingdom.Destroy, true);
        }
        else
        {
            kingsKingdom.Destroy();
        }
    }

    /// <summary>
    /// Applies one in-kingdom info to a marker. A ruler info replaces the ruler slot in place: fade
    /// out, swap portrait, name and title, then fade back in. It does nothing when that pawn is
    /// already the shown ruler. Any other pawn gets a new member marker, and the ring is laid out
    /// again.
    /// </summary>
    void AddPawn(KingdomsKingdom kingsKingdom, InKingdomInformation inKingdom, bool animated)
    {
        if (inKingdom.pawn.ruler == inKingdom.pawn.pawn)
        {
            if (kingsKingdom.ruler != inKingdom.pawn.ruler)
            {
                kingsKingdom.ruler = inKingdom.pawn.ruler;
                // Set before the swap, so the tooltips point at the new ruler even while the old
                // portrait is still fading.
                kingsKingdom.rulerImage.SetObject(kingsKingdom.ruler);
                kingsKingdom.rulerName.SetObject(kingsKingdom.ruler);
                if (animated)
                {
                    using (window.anims.Batch())
                    {
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerImage.SetColor,
                            Color.white.WithAlpha(1),
                            Color.white.WithAlpha(0),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerName.SetFontColor,
                            kingsKingdom.rulerName.textMesh.color.WithAlpha(1),
                            kingsKingdom.rulerName.textMesh.color.WithAlpha(0),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerTitle.SetFontColor,
                            kingsKingdom.rulerTitle.textMesh.color.WithAlpha(1),
                            kingsKingdom.rulerTitle.textMesh.color.WithAlpha(0),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                    }
                    // These swaps are queued at the end of the fade-out batch, so they happen
                    // while the parts are invisible.
                    window.anims.AnimateTexture(window.anims.End(), (UITextureAnimationDelegate) kingsKingdom.rulerImage.SetTexture, kingsKingdom.ruler.character.portrait.GetTexture());
                    window.anims.AnimateString(window.anims.End(), (UIStringAnimationDelegate) kingsKingdom.rulerName.SetText, kingsKingdom.ruler.GetShortName());
                    window.anims.AnimateString(window.anims.End(), (UIStringAnimationDelegate) kingsKingdom.rulerTitle.SetText, kingsKingdom.ruler.character.lexicon.Replacement("title"));
                    using (window.anims.Batch())
                    {
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerImage.SetColor,
                            Color.white.WithAlpha(0),
                            Color.white.WithAlpha(1),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerName.SetFontColor,
                            kingsKingdom.rulerName.textMesh.color.WithAlpha(0),
                            kingsKingdom.rulerName.textMesh.color.WithAlpha(1),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerTitle.SetFontColor,
                            kingsKingdom.rulerTitle.textMesh.color.WithAlpha(0),
                            kingsKingdom.rulerTitle.textMesh.color.WithAlpha(1),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                    }
                }
                else
                {
                    kingsKingdom.rulerImage.SetTexture(kingsKingdom.ruler.character.portrait.GetTexture());
                    // Restores full portrait alpha, which RemovePawn's non-animated path sets to
                    // 0.
                    kingsKingdom.rulerImage.SetColor(Color.white);
                    kingsKingdom.rulerName.SetText(kingsKingdom.ruler.GetShortName());
                    kingsKingdom.rulerTitle.SetText(kingsKingdom.ruler.character.lexicon.Replacement("title"));
                }
            }
            
            // Rulers never enter members, so they take no place in the ring.
            return;
        }

        KingdomsKingdomMember member = new KingdomsKingdomMember();
        member.contents = this;
        member.kingsKingdom = kingsKingdom;
        member.member = inKingdom.pawn.pawn;
        
        Color color = CharacterBehavior.GetCharacterColor(inKingdom, false);
        
        member.anchor = Manager<UIManager>.Instance.AddBlank(kingsKingdom.anchor).SetAnchoredPosition(Vector3.zero);
        // Parts are opaque only when the kingdom is already detailed and no fade is wanted.
        // Otherwise they start at alpha 0, and Show or FadeDetailsIn brings them in.
        member.emblem = (UIImageBehavior) Manager<UIManager>.Instance.AddImage(member.anchor, kingsKingdom.kingdom.emblem.texture).SetColor(kingsKingdom.kingdom.emblemColor.WithAlpha(detailed != kingsKingdom || animated ? 0 : 1)).SetWidth(32).SetHeight(32).SetAnchoredPosition(new Vector3(24, 18));
        member.image = (UIImageBehavior) Manager<UIManager>.Instance.AddImage(member.anchor, member.member.character.portrait.GetTexture()).SetColor(Color.white.WithAlpha(detailed != kingsKingdom || animated ? 0 : 1)).SetMaterial(ManagerBehavior.Instance.PortraitMaterial).AddOutline().SetAnchoredPosition(new Vector3(0, 24)).SetWidth(50).SetHeight(50);
        member.name = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(member.anchor, member.member.GetName()).SetFontColor(color.WithAlpha(detailed != kingsKingdom || animated ? 0 : 1)).SetFontSize(14).SetFontStyle(TMPro.FontStyles.Bold).SetAlignment(TMPro.TextAlignmentOptions.Center).SizeWidthToContent().SizeHeightToContent().SetAnchoredPosition(new Vector3(0, 0));
        member.image.SetTooltipProvider(InstanceMemberTooltip);
        member.image.SetObject(member.member);
        member.name.SetTooltipProvider(InstanceMemberTooltip);
        member.name.SetObject(member.member);
        
        // Adding before PositionMembers makes the new member count toward n, so every member's
        // angle is recomputed. Example: two members at 0° and 180° move to 0°, 120° and 240°, with
        // the new one sliding out from the centre.
        kingsKingdom.members.Add(member);
        kingsKingdom.PositionMembers();

        // Members of other kingdoms stay hidden until Refresh makes their kingdom the detailed
        // one.
        if (detailed == kingsKingdom)
        {
            if (animated)
            {
                // A 0.25 s rest separates the ring moves queued by PositionMembers from the new
                // member's fade-in.
                window.anims.AddRest(window.anims.End() + 0.25f);
                member.Show();
            }
            else
            {
                // The parts are already opaque from creation, so only the visible flag is needed.
                member.SetVisible(true);
            }
        }
    }

    /// <summary>
    /// Reverses AddPawn. Removing the ruler keeps the kingdom as a placeholder while it still has
    /// members, and removes the whole marker when it has none. Removing a member hides and destroys
    /// its marker, removes the kingdom when that was its last member and there is no ruler, then
    /// lays out the ring again.
    /// </summary>
    void RemovePawn(KingdomsKingdom kingsKingdom, InKingdomInformation inKingdom, bool animated)
    {
        if (kingsKingdom.ruler == inKingdom.pawn.pawn)
        {
            // Clearing the objects first turns off the ruler tooltips.
            kingsKingdom.rulerImage.SetObject(null);
            kingsKingdom.rulerName.SetObject(null);
            kingsKingdom.ruler = null;

            if (kingsKingdom.members.Count > 0)
            {
                if (animated)
                {
                    using (window.anims.Batch())
                    {
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerImage.SetColor,
                            Color.white.WithAlpha(1),
                            Color.white.WithAlpha(0),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerName.SetFontColor,
                            kingsKingdom.rulerName.textMesh.color.WithAlpha(1),
                            kingsKingdom.rulerName.textMesh.color.WithAlpha(0),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerTitle.SetFontColor,
                            kingsKingdom.rulerTitle.textMesh.color.WithAlpha(1),
                            kingsKingdom.rulerTitle.textMesh.color.WithAlpha(0),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                    }
                    // Between the fades, the slot switches to the unknown-pawn texture, the "???"
                    // name and no title, the same placeholders AddKingdom starts with.
                    window.anims.AnimateTexture(window.anims.End(), (UITextureAnimationDelegate) kingsKingdom.rulerImage.SetTexture, Manager<KingdomManager>.Instance.unknownPawn);
                    window.anims.AnimateString(window.anims.End(), (UIStringAnimationDelegate) kingsKingdom.rulerName.SetText, "???");
                    window.anims.AnimateString(window.anims.End(), (UIStringAnimationDelegate) kingsKingdom.rulerTitle.SetText, null);
                    using (window.anims.Batch())
                    {
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerImage.SetColor,
                            Color.white.WithAlpha(0),
                            Color.white.WithAlpha(1),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerName.SetFontColor,
                            kingsKingdom.rulerName.textMesh.color.WithAlpha(0),
                            kingsKingdom.rulerName.textMesh.color.WithAlpha(1),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                        window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.25f,
                            (UIColorAnimationDelegate) kingsKingdom.rulerTitle.SetFontColor,
                            kingsKingdom.rulerTitle.textMesh.color.WithAlpha(0),
                            kingsKingdom.rulerTitle.textMesh.color.WithAlpha(1),
                            EasingFunction.Ease.EaseInOutQuad
                        );
                    }
                }
                else
                {
                    // Without animation, the portrait is hidden by zero alpha and a null texture
                    // rather than shown as the unknown placeholder.
                    kingsKingdom.rulerImage.SetColor(Color.white.WithAlpha(0));
                    kingsKingdom.rulerName.SetText("???");
                    kingsKingdom.rulerTitle.SetText(null);
                    kingsKingdom.rulerImage.SetTexture(null);
                }
            }
            else
            {
                // With no ruler and no members there is nothing left to show.
                RemoveKingdom(kingsKingdom, animated);
            }
            
            return;
        }
        
        // Matches by pawn; only the first match is handled.
        foreach (KingdomsKingdomMember member in kingsKingdom.members)
        {
            if (member.member == inKingdom.pawn.pawn)
            {
                if (animated)
                {
                    member.Hide();
                    window.anims.AnimateAction(window.anims.End(), member.Destroy, true);
                }
                else
                {
                    member.Destroy();
                }
                
                // A count of 0 means this was the last member, or 1 when animated, since it is still
                // listed until its destroy action runs. With no ruler, the kingdom goes too.
                if (kingsKingdom.members.Count == (animated ? 1 : 0) && kingsKingdom.ruler == null)
                {
                    RemoveKingdom(kingsKingdom, animated);
                }
                
                // The break is required: in the non-animated path Destroy has already removed the
                // member from the list being enumerated, and continuing the foreach would throw
                // InvalidOperationException.
                break;
            }
        }

        // The ring is laid out again after a 0.25 s rest as a timeline action. It therefore runs
        // after the scheduled Destroy, and n no longer counts the removed member.
        if (animated)
        {
            window.anims.AddRest(window.anims.End() + 0.25f);
            window.anims.AnimateAction(window.anims.End(), kingsKingdom.PositionMembers, true);
        }
        else
        {
            kingsKingdom.PositionMembers();
        }
    }

    /// <summary>
    /// Finds where the camera should go for an info: the home of the pawn's kingdom, with size 4
    /// for the ruler and 1 for a member. Refresh details a kingdom only below size 2.5, so size 1
    /// brings the member ring into view while size 4 shows only markers. Transfer infos use their
    /// new-kingdom info. Anything else, or a pawn without a kingdom, returns false with a zero
    /// focus and size 4.
    /// </summary>
    bool GetFocalPoint(Information information, out Vector2 focus, out float size)
    {
        InKingdomInformation inKingdom;
        if ((inKingdom = information as InKingdomInformation) != null)
        {
            if (inKingdom.pawn.kingdom != null)
            {
                focus = new Vector2(inKingdom.pawn.kingdom.home.pos.x, inKingdom.pawn.kingdom.home.pos.z);
                size = inKingdom.pawn.ruler == inKingdom.pawn.pawn ? 4f : 1f;
                return true;
            }
        }
        else
        {
            KingdomTransferInformation transferInfo = information as KingdomTransferInformation;
            if (transferInfo != null && transferInfo.newKingdomInfo != null)
            {
                if (transferInfo.newKingdomInfo.pawn.kingdom != null)
                {
                    focus = new Vector2(transferInfo.newKingdomInfo.pawn.kingdom.home.pos.x,
                        transferInfo.newKingdomInfo.pawn.kingdom.home.pos.z);
                    size = transferInfo.newKingdomInfo.pawn.ruler == transferInfo.newKingdomInfo.pawn.pawn ? 4f : 1f;
                    return true;
                }
            }
        }

        focus = Vector2.zero;
        size = 4f;
        return false;
    }

    /// <summary>
    /// Hides every member of the kingdom, grouped in one animation batch; with animated false each
    /// member is hidden at once.
    /// </summary>
    void FadeDetailsOut(KingdomsKingdom kingdom, bool animated)
    {
        using (window.anims.Batch()) {
            foreach (KingdomsKingdomMember member in kingdom.members)
            {
                member.Hide(animated);
            }
        }
    }
    
    /// <summary>
    /// Shows every member of the kingdom, grouped in one animation batch; with animated false each
    /// member is shown at once.
    /// </summary>
    void FadeDetailsIn(KingdomsKingdom kingdom, bool animated)
    {
        using (window.anims.Batch()) 
        {
            foreach (KingdomsKingdomMember member in kingdom.members)
            {
                member.Show(animated);
            }
        }
    }
    
    /// <summary>
    /// Entry point used as the view-change callback and by Update; detail changes made through it
    /// are always animated.
    /// </summary>
    public override void Refresh()
    {
        base.Refresh();
        Refresh(true);
    }

    /// <summary>
    /// Lays out the map again after the view moves or zooms. It places and scales every kingdom
    /// marker, picks the marker nearest the screen centre, decides which kingdom, if any, shows its
    /// members, and re-places the visible members. viewDirty is cleared first, so a member made
    /// visible during this call triggers one more Refresh next frame.
    /// </summary>
    public void Refresh(bool animated)
    {
        base.Refresh();
        viewDirty = false;
        
        KingdomsKingdom closest = null;
        float closestDist = float.MaxValue;
        
        foreach (KingdomsKingdom kingsKingdom in kingdoms.Values)
        {
            // Marker scale eases from 1 at size 2 or below to 0.5 at size 8 or above, because
            // Mathf.Lerp clamps its t. Example: size 5 gives t = 1 - 3/6 = 0.5, so the scale is
            // 0.75.
            float quadratic = Mathf.Lerp(0.5f, 1f,
                1f - (Manager<OverworldManager>.Instance.size - 2f) / 6f);
            
            kingsKingdom.anchor.SetAnchoredPosition(Manager<OverworldManager>.Instance.OverworldToLocal(kingsKingdom.ow, overworld.GetWidth(), overworld.GetHeight()));
            kingsKingdom.anchor.transform.localScale = Vector3.one * quadratic;

            // Distance from the anchor's world position to the screen centre. The nearest marker
            // wins, and with the strict comparison a tie keeps the one found first.
            float dist = (kingsKingdom.anchor.transform.position - new Vector3(Screen.width / 2, Screen.height / 2)).magnitude;
            if (dist < closestDist)
            {
                closestDist = dist;
                closest = kingsKingdom;
            }
        }

        if (closest != null)
        {
            // Size 2.5 is the detail threshold: above it the details drop, and below it the
            // nearest kingdom is detailed. At exactly 2.5 an existing detail is kept, or switched
            // to a nearer kingdom, but no new detail is started.
            if (detailed != null)
            {
                if (Manager<OverworldManager>.Instance.size > 2.5f)
                {
                    FadeDetailsOut(detailed, animated);
                    detailed = null;
                }
                else if (closest != detailed)
                {
                    if (detailed != null)
                    {
                        FadeDetailsOut(detailed, animated);
                    }
                    detailed = closest;
                    FadeDetailsIn(detailed, animated);
                }
            }
            else if (Manager<OverworldManager>.Instance.size < 2.5f)
            {
                detailed = closest;
                FadeDetailsIn(detailed, animated);
            }
        }
        else if (detailed != null)
        {
            // With no kingdoms left to pick from, the detail is dropped.
            FadeDetailsOut(detailed, animated);
            detailed = null;
        }

        // Members are re-placed from their stored offsets. Hidden members are skipped and get
        // placed when SetVisible marks the view dirty.
        foreach (KingdomsKingdomMember member in visibleMembers)
        {
            member.anchor.SetAnchoredPosition(Manager<OverworldManager>.Instance.OverworldToLocal(member.ow, overworld.GetWidth(), overworld.GetHeight(), true));
        }
    }

    /// <summary>
    /// Thin wrapper that removes an info, with animation on by default.
    /// </summary>
    void RetireInfo(Information info, bool animated = true)
    {
        RemoveInfo(info, animated);
    }

    /// <summary>
    /// Draws one info on the map. An info still in the queue first gets the bookkeeping of being
    /// played: it leaves the queue, adding and any pending retiring are cleared, every info it
    /// retires is removed, and it moves from the player kingdom's queue to its known list. Infos
    /// from Start's known list skip that part. Only an in-kingdom info whose pawn has a kingdom and
    /// is not destroyed adds anything.
    /// </summary>
    void AddInfo(Information info, bool animated = true)
    {
        if (queue.Contains(info))
        {
            queue.Remove(info);
            if (adding == info)
            {
                adding = null;
                if (retiring != null)
                {
                    // A pending retiring info is removed at once, because otherwise it would be
                    // processed under the next queued item.
                    RemoveInfo(retiring, false);
                }
            }
            
            Information retired;
            KingdomTransferInformation transferInfo;
            InKingdomInformation retirableInfo;
            
            // RetiresDiplomacyInfo is asked repeatedly, and each result is taken off the map and
            // out of the player kingdom's info by RemoveInfo. The loop ends when it returns null.
            while ((retired = Manager<KingdomManager>.Instance.playerKingdom.RetiresDiplomacyInfo(info, true, true)) != null)
            {
                RemoveInfo(retired, false);
            }
            
            Manager<KingdomManager>.Instance.playerKingdom.RemoveFromDiplomacyQueue(info);
            Manager<KingdomManager>.Instance.playerKingdom.AddDiplomacyInfo(info);

            // A transfer is drawn as the diplomacy info it carries.
            if ((transferInfo = info as KingdomTransferInformation) != null)
            {
                info = transferInfo.GetDiplomacyInformation();
            }
            
            if ((retirableInfo = info as InKingdomInformation) != null)
            {
                // An in-kingdom info that is no longer current is recorded but not drawn.
                if (!retirableInfo.current)
                {
                    info = null;
                }
            }
        }

        InKingdomInformation inKingdom;
        if ((inKingdom = info as InKingdomInformation) != null)
        {
            if (inKingdom.pawn.kingdom != null)
            {
                if (!inKingdom.pawn.pawn.destroyed)
                {
                    KingdomsKingdom kingsKingdom;
                    if (!kingdoms.TryGetValue(inKingdom.pawn.kingdom, out kingsKingdom))
                    {
                        // A kingdom seen for the first time gets its marker here; AddPawn then
                        // fills in the ruler or adds a member.
                        kingsKingdom = AddKingdom(inKingdom.pawn.kingdom, info as InKingdomInformation, animated);
                    }
                    AddPawn(kingsKingdom, inKingdom, animated);
                }
            }
        }

        // Animated adds refresh, so a new marker gets its scale and the detail choice is updated.
        if (animated)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Undraws one info and drops it from the player kingdom's diplomacy info; the drop happens
    /// even when nothing is drawn. Each Kingdom subject of the info is looked up, and a missing
    /// marker is created so RemovePawn has one to work on. kingsKingdom ends as the last Kingdom
    /// visited, and only in-kingdom infos then remove a pawn.
    /// </summary>
    void RemoveInfo(Information info, bool animated)
    {
        // Clearing retiring lets Update look for the next info to retire on the following frame.
        if (info == retiring)
        {
            retiring = null;
        }
        KingdomsKingdom kingsKingdom = null;
        
        info.VisitSubjects((ISubject subject) =>
        {
            Kingdom kingdom;
            if ((kingdom = subject as Kingdom) != null)
            {
                if (!kingdoms.TryGetValue(kingdom, out kingsKingdom))
                {
                    kingsKingdom = AddKingdom(kingdom, info as InKingdomInformation, animated);
                }
            }
        });

        if (kingsKingdom != null)
        {
            InKingdomInformation inKingdom;
            if ((inKingdom = info as InKingdomInformation) != null)
            {
                RemovePawn(kingsKingdom, inKingdom, animated);
                Refresh();
            }
        }

        Manager<KingdomManager>.Instance.playerKingdom.RemoveDiplomacyInfo(info);
    }

    /// <summary>
    /// Only records the target; Update moves the camera each frame. It also marks the current item
    /// as panned, so that item skips the extra 0.25 s pause.
    /// </summary>
    void PanTo(Vector3 focus, float size)
    {
        panning = true;
        panned = true;
        targetFocus = focus;
        targetSize = size;
    }

    /// <summary>
    /// Ends the pan and halts the overworld camera's own motion.
    /// </summary>
    void StopPanning()
    {
        panning = false;
        Manager<OverworldManager>.Instance.Stop();
    }

    /// <summary>
    /// Left-click handler on the map. While queued updates play, it runs the window's animations
    /// and the overworld camera at 10× speed until Checkpoint resets them after the current update.
    /// </summary>
    void Skip()
    {
        if (!controlEnabled)
        {
            window.anims.SetSpeed(10f);
            Manager<OverworldManager>.Instance.SetSpeed(10f);
        }
    }

    /// <summary>
    /// Returns both timelines to normal speed; FadeNotification schedules this at the end of each
    /// update.
    /// </summary>
    void Checkpoint()
    {
        window.anims.SetSpeed(1f);
        Manager<OverworldManager>.Instance.SetSpeed(1f);
    }

    /// <summary>
    /// Pans by the pointer's pixel delta converted to overworld units, negated so the map follows
    /// the pointer.
    /// </summary>
    void DragOverworld(PointerEventData data)
    {
        if (controlEnabled)
        {
            Manager<OverworldManager>.Instance.Pan(-Manager<OverworldManager>.Instance.LocalToOverworld(data.delta, overworld.GetWidth(), overworld.GetHeight(), true) );
        }
    }

    /// <summary>
    /// Changes size by the negative vertical scroll, so scrolling up lowers the size toward the 2.5
    /// detail threshold. The zoom centres on the overworld point under the mouse, measured from the
    /// map image's position.
    /// </summary>
    void ScrollOverworld(PointerEventData data)
    {
        if (controlEnabled)
        {
            Manager<OverworldManager>.Instance.DeltaSize(
                -data.scrollDelta.y,
                Manager<OverworldManager>.Instance.LocalToOverworld(Input.mousePosition - overworld.transform.position, overworld.GetWidth(), overworld.GetHeight(), true, true)
            );
        }
    }

    /// <summary>
    /// Builds the window and draws the saved state. Order matters: the overworld image and mask
    /// must exist before AddInfo builds markers, and the queue is copied before the known infos are
    /// drawn. Known infos are drawn without animation, and queued ones are left for Update.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        // Update needs this context to render each update's text; OnDisable frees it.
        context = OctScriptContext.AllocateContext();
        context.SetValue("noTimes", true);
        
        ((UIWindowBehavior)window.SetChildAlignment(TextAnchor.MiddleCenter).SetSpacing(6f)).SetSprite(null);

        Manager<UIManager>.Instance.AddLabel(window, "Kingdoms").SetFontStyle(TMPro.FontStyles.Bold | TMPro.FontStyles.SmallCaps).SetFont(ManagerBehavior.Instance.texturina).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold).SetFontSize(30).SetAlignment(TMPro.TextAlignmentOptions.Center).SizeWidthToContent().SizeHeightToContent();

        UIWindowBehavior wind = Manager<UIManager>.Instance.AddWindow(window);
        wind.SetSprite(ToolsUIAssets.Instance.window).SetPadding(new RectOffset(36, 36, 36, 36)).SetSpacing(6f);
        
        Manager<OverworldManager>.Instance.SetEnabled(true);

        // The map area is 66% of the screen divided by the UI scale, floored. Example: a 1920×1080
        // screen at UI scale 1 gives 1267×712.
        overworld = (UIImageBehavior) Manager<UIManager>.Instance.AddImage(wind, Manager<OverworldManager>.Instance.renderTexture).SetWidth(OctoberMath.FloorToInt(Screen.width * 0.66f / Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale"))).SetHeight(OctoberMath.FloorToInt(Screen.height * 0.66f / Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale"))).AddLeftClickHandler(Skip);
        overworld.AddOnScrollHandler(ScrollOverworld);
        overworld.AddOnDragHandler(DragOverworld);
        
        // Any camera move or zoom lays out the markers again; OnDisable removes this callback.
        Manager<OverworldManager>.Instance.AddOnViewChange(Refresh);

        // Kingdom markers are parented to this mask over the map image.
        overworldMask = Manager<UIManager>.Instance.AddMask(overworld);
        notification = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(overworld, "").SetFontColor(ManagerBehavior.Instance.titleTextColor.WithAlpha(0)).SetAutoSize(true, 16, 32).SetFontStyle(TMPro.FontStyles.Bold | TMPro.FontStyles.SmallCaps).SetAlignment(TMPro.TextAlignmentOptions.Top).SizeHeightToContent().SizeWidthToContent().SetAnchoredPositionWithAnchors(new Vector3(0, -30), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));

        // A sorted copy, so playback follows ascending id whatever the order of the player
        // kingdom's collection.
        queue = Manager<KingdomManager>.Instance.playerKingdom.queuedDiplomacyInfo.ToList();
        queue.Sort((Information a, Information b) => a.id.CompareTo(b.id));

        foreach (Information diplo in Manager<KingdomManager>.Instance.playerKingdom.knownDiplomacyInfo)
        {
            AddInfo(diplo, false);
        }

        // With updates pending, an "Updates..." banner shows at full alpha, holds for 0.5 s, then
        // fades over 0.5 s. Update waits for it, since it starts an item only when no animation is
        // running.
        if (queue.Count > 0)
        {
            notification.SetText("Updates...").SetFontColor(notification.textMesh.color.WithAlpha(1));
            Cooldown();
            window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.5f,
                (UIColorAnimationDelegate) notification.SetFontColor,
                notification.textMesh.color.WithAlpha(1),
                notification.textMesh.color.WithAlpha(0),
                EasingFunction.Ease.EaseInOutQuad
            );
        }
        // Controls stay off while anything is queued; Update turns them back on once the queue and
        // all animations are done.
        controlEnabled = queue.Count == 0;
        
        Manager<UIManager>.Instance.AddPadding(window).SetHeight(12f);
        Manager<UIManager>.Instance.AddButton(window, "Close", Manager<ToolsManager>.Instance.DeactivateAll).SetWidth(250f);
        
        // Lays out markers and picks the detail without fades, so the window opens in its final
        // state.
        Refresh(false);
        
        Manager<ToolsManager>.Instance.PushToolbarInFront();
    }

    /// <summary>
    /// Undoes Start: frees the script context, disables the overworld camera, drops the view-change
    /// callback and restores the toolbar order.
    /// </summary>
    protected override void OnDisable()
    {
        base.OnDisable();
        
        context.Free();
        context = null;
        
        Manager<OverworldManager>.Instance.SetEnabled(false);
        Manager<OverworldManager>.Instance.RemoveOnViewChange(Refresh);
        Manager<ToolsManager>.Instance.PopToolbarInFront();
    }

    /// <summary>
    /// Delays later timeline entries by adding a rest that ends length seconds after the current
    /// end.
    /// </summary>
    void Cooldown(float length = 0.5f)
    {
        window.anims.AddRest(window.anims.End() + length);
    }

    /// <summary>
    /// Fades the notification out over 0.5 s, starting 0.5 s after the timeline end. Once that fade
    /// has run, Checkpoint resets the speed.
    /// </summary>
    void FadeNotification()
    {
        window.anims.AnimateColor(window.anims.End() + 0.5f, window.anims.End() + 1, (UIColorAnimationDelegate) notification.SetFontColor, notification.textMesh.color.WithAlpha(1), notification.textMesh.color.WithAlpha(0), EasingFunction.Ease.EaseInOutQuad);
        window.anims.AnimateAction(window.anims.End(), Checkpoint, true);
    }
    
    /// <summary>
    /// Does the per-frame work: refreshes when dirty, steps the camera pan and plays the queue.
    /// Each queued item takes several frames. It is picked as adding and its text fades in; the
    /// infos it retires are found, panned to and removed; then the camera pans to the item, AddInfo
    /// draws it and the text fades out. A new item is picked only when the timeline has no
    /// animations.
    /// </summary>
    public void Update()
    {
        if (viewDirty)
        {
            Refresh();
        }
        
        if (panning)
        {
            // With the camera at the target focus, the pan finishes by zooming to the target size.
            // This happens only from above: if the size is already below the target, the pan stops
            // there. Example: target 4 with current size 1 stops at size 1.
            if ((Manager<OverworldManager>.Instance.focus - targetFocus).magnitude < 0.01f)
            {
                if (Mathf.Abs(Manager<OverworldManager>.Instance.size - targetSize) < 0.01f)
                {
                    StopPanning();
                }
                else
                {
                    if (Manager<OverworldManager>.Instance.size - targetSize > 0.01f)
                    {
                        Manager<OverworldManager>.Instance.SizeTo(targetSize);
                    }
                    else
                    {
                        StopPanning();
                    }
                }
            }
            else
            {
                // When the camera is not yet at the focus, it first changes size to 8 and then
                // pans. SizeTo is issued only when the size is more than 0.1 off. Between 0.01 and
                // 0.1 off it waits for that sizing to settle, and only within 0.01 of 8 does it
                // pan.
                if (Mathf.Abs(Manager<OverworldManager>.Instance.size - 8f) > 0.01f)
                {
                    if (Mathf.Abs(Manager<OverworldManager>.Instance.size - 8f) > 0.1f)
                    {
                        Manager<OverworldManager>.Instance.SizeTo(8f);
                    }
                }
                else if ((Manager<OverworldManager>.Instance.focus - targetFocus).magnitude > 0f)
                {
                    Manager<OverworldManager>.Instance.PanTo(targetFocus);
                }
            }
        }
        
        if (adding != null)
        {
            if (retiring != null)
            {
                // Any pan must finish before the camera is judged to be on target.
                if (!panning)
                {
                    if (GetFocalPoint(retiring, out Vector2 focus, out var size))
                    {
                        // When the pan target already matches the retired info's focal point, the
                        // removal plays now. Otherwise a pan starts, and this branch runs again
                        // after it ends.
                        if ((targetFocus - focus).magnitude < 0.01f && targetSize - size < 0.01f)
                        {
                            // When no pan happened for this item, a 0.25 s pause comes before the
                            // change.
                            if (!panned)
                            {
                                Cooldown(0.25f);
                            }

                            RemoveInfo(retiring, true);
                            Cooldown();
                        }
                        else
                        {
                            PanTo(focus, size);
                        }
                    }
                    else
                    {
                        // With no focal point, the info is removed without panning.
                        if (!panned)
                        {
                            Cooldown(0.25f);
                        }

                        RemoveInfo(retiring, true);
                        Cooldown();
                    }
                }
            }
            else
            {
                // Asked each frame while nothing is being retired. Once RemoveInfo clears
                // retiring, the next info that adding retires, if any, is found here.
                retiring = Manager<KingdomManager>.Instance.playerKingdom.RetiresDiplomacyInfo(adding, true, true);
                if (retiring == null && !panning)
                {
                    if (GetFocalPoint(adding, out Vector2 focus, out float size))
                    {
                        // The item is drawn now only when the pan target matches its focal point;
                        // otherwise the camera pans first.
                        if ((targetFocus - focus).magnitude < 0.01f && Mathf.Abs(targetSize - size) < 0.01f)
                        {
                            if (!panned)
                            {
                                Cooldown(0.25f);
                            }

                            // AddInfo takes the item off the queue and clears adding, so a later
                            // frame picks the next item once the animations end.
                            AddInfo(adding);
                            FadeNotification();
                        }
                        else
                        {
                            PanTo(focus, size);
                        }
                    }
                    else
                    {
                        if (!panned)
                        {
                            Cooldown(0.25f);
                        }
                        AddInfo(adding);
                        FadeNotification();
                    }
                }
            }
        }
        else if (!window.anims.hasAnimations)
        {
            if (queue.Count > 0)
            {
                // Read but not removed; AddInfo removes it after it is drawn.
                adding = queue[0];
                // Reset so this item gets the 0.25 s pause unless a pan starts for it.
                panned = false;
                // The text is rendered through the script context that has noTimes set.
                notification.SetText(adding.GetDetails(null, null, context));
                window.anims.AnimateColor(window.anims.End(), window.anims.End() + 0.5f, (UIColorAnimationDelegate) notification.SetFontColor, notification.textMesh.color.WithAlpha(0), notification.textMesh.color.WithAlpha(1), EasingFunction.Ease.EaseInOutQuad);
            }
            else if (!controlEnabled)
            {
                // With the queue drained and the animations done, control goes back to the player.
                controlEnabled = true;
            }
        }
    }
}
