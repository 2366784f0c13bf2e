/*
 * Builds and shows a zoomable research tree covering every research entry, with one cell per
 * entry, lines that connect cells, and progress badges for each pawn. Awake first makes a cell for
 * each entry. It then hangs each cell under its prerequisite's cell, or under an entry-less root,
 * grouped into tiers by tierOffset. CalculateWidth then measures every subtree from the bottom up.
 * PlaceControls walks the tree from the top down: it centers each cell over its measured width,
 * draws the line to its parent, and calls UpdateCell to color the cell and lay out researcher
 * badges. The toolbar and list pushed to the front at the end of Awake are popped again in
 * OnDisable.
 */
using System;
using System.Collections.Generic;
using Shapes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIResearchTreeWindowContents : UIWindowContents
{
    /// <summary>
    /// Groups those children of one parent that share a tierOffset; tier holds that offset.
    /// </summary>
    protected class ResearchTreeTier
    {
        public int tier;
        public List<ResearchTreeCell> cells = new();
    }
    /// <summary>
    /// One node of the layout tree. The root has a null entry, and every other node has one
    /// research entry.
    /// </summary>
    protected class ResearchTreeCell
    {
        public UIElementBehavior anchor;
        public UIResearchProgressBehavior researcher;
        public UISpriteBehavior sprite;
        public UILabelBehavior label;
        public ResearchEntry entry;
        /// <summary>
        /// The prerequisite's cell, or the root for entries without a prerequisite; Tree climbs
        /// these links.
        /// </summary>
        public ResearchTreeCell parent;
        public ResearchTreeTier tier;
        /// <summary>
        /// World position of the cell's sprite, recorded during placement so that child lines can
        /// start from it; this requires parents to be placed before their children.
        /// </summary>
        public Vector3 pos = Vector3.zero;
        /// <summary>
        /// Children grouped by tierOffset, in the order each offset was first met while linking.
        /// </summary>
        public List<ResearchTreeTier> tiers = new();
        /// <summary>
        /// Pool of badge displays reused across UpdateCell calls; spare badges are hidden rather
        /// than removed.
        /// </summary>
        public List<UIResearchProgressBehavior> progresses = new();
        /// <summary>
        /// Measured width of this subtree, set by CalculateWidth; it is never less than
        /// BetweenTrees.
        /// </summary>
        public float width;
    }
    protected UIButtonBehavior pawnButton;
    protected UIScrollView scrollView;
    /// <summary>
    /// Entry-less top node; every entry without a prerequisite hangs under it.
    /// </summary>
    protected ResearchTreeCell root;
    /// <summary>
    /// Maps each entry to its cell. It is filled completely before linking, so any prerequisite can
    /// be found whatever the entry order.
    /// </summary>
    protected Dictionary<ResearchEntry, ResearchTreeCell> cells = new();
    private const float BetweenTiers = 330.0f;
    /// <summary>
    /// Gap between sibling cells. It also sets the largest label font size and the 20-unit gap
    /// where lines meet cells.
    /// </summary>
    private const float BetweenCells = 40.0f;
    /// <summary>
    /// Extra gap between children from different trees. It is also the base sprite width and the
    /// smallest subtree width.
    /// </summary>
    private const float BetweenTrees = 320.0f;
    private UIToggleBehavior autonomous;
    private UIButtonBehavior autoChoose;
    /// <summary>
    /// Copy of the player kingdom's members taken in Awake; UpdateCell sorts this list in place for
    /// each cell.
    /// </summary>
    private List<Pawn> researchers = new();

    ///	Traverses a progress tree to the first node.
    ///	@param	cell	A cell in the tree.
    ///	@return	The first node.
    private ResearchTreeCell Tree
    (
        ResearchTreeCell cell
    )
    {
        // Climbs parents until it reaches a cell whose entry has Tier() of 1 or less, or the
        // entry-less root; a cell with no parent is its own tree. For example, a tier-3 cell under
        // a tier-2 cell under a tier-1 cell returns the tier-1 cell.
        ResearchTreeCell tree = cell;

        if (cell.parent != null
        )
        {
            while
            (
                tree.entry != null
                &&
                tree.entry.Tier(
                ) > 1
            )
            {
                tree = tree.parent;
            }
        }

        return tree;
    }

    /// <summary>
    /// Updates the indicators of a cell.
    /// </summary>
    /// <param name="cell">The cell for which to update.</param>
    private void UpdateCell
    (
        ResearchTreeCell cell
    )
    {
        // Counts the badges filled so far; it indexes the pool and marks where hiding begins.
        int usedResearchers = 0;

        // With no player kingdom, the sprite color is left unchanged and every badge in the pool
        // is hidden by the loop at the end.
        if (Manager<KingdomManager>.Instance.playerKingdom != null)
        {   
            // Color priority: category cells are white, then researched, then available (with or
            // without progress), and otherwise locked.
            if
            (
                cell.entry.category
            )
            {
                cell.sprite.SetColor
                (
                    UnityEngine.Color.white
                );
            }
            else if
            (
                Manager<KingdomManager>.Instance.playerKingdom.ResearchUnlocked
                (
                    cell.entry
                )
            )
            {
                cell.sprite.SetColor
                (
                    ManagerBehavior.Instance.researchedColor
                );
            }
            else if
            (
                cell.entry.AvailableFor
                (
                    Manager<KingdomManager>.Instance.playerKingdom
                )
            )
            {
                if
                (
                    Manager<KingdomManager>.Instance.playerKingdom.ResearchProgress
                    (
                        cell.entry
                    ) > 0
                )
                {
                    cell.sprite.SetColor
                    (
                        ManagerBehavior.Instance.learningResearchColor
                    );
                }
                else
                {
                    cell.sprite.SetColor
                    (
                        ManagerBehavior.Instance.availableResearchColor
                    );
                }
            }
            else
            {
                cell.sprite.SetColor
                (
                    ManagerBehavior.Instance.lockedResearchColor
                );
            }

            // Sorts by descending potential in the entry's skill, so the strongest pawns take the
            // first badge slots.
            researchers.Sort
            (
                (
                    Pawn a,
                    Pawn b
                ) => b.character.GetMaxModifiedAttributeLevel
                (
                    cell.entry.skill
                ).CompareTo
                (
                    a.character.GetMaxModifiedAttributeLevel
                    (
                        cell.entry.skill
                    )
                )
            );

            foreach
            (
                Pawn pawn
                in
                researchers
            )
            {
                // Dead pawns and prisoners are skipped. For free entries, only pawns assigned to
                // the entry's skill count. Only pawns with some progress get a badge.
                if
                (
                    !pawn.character.dead
                    &&
                    pawn.title.type != PawnTitleType.Prisoner
                    &&
                    (
                        !cell.entry.free
                        ||
                        pawn.character.IsAssignedTo
                        (
                            cell.entry.skill
                        )
                    )
                )
                {
                    if
                    (
                        pawn.ResearchProgress
                        (
                            cell.entry
                        ) > 0
                    )
                    {
                        // A new badge is created only when the pool has no spare one. Its position
                        // is fixed at creation, which still fits on reuse because the slot index
                        // always equals the pool index.
                        if
                        (
                            cell.progresses.Count <= usedResearchers
                        )
                        {
                            UIResearchProgressBehavior display = Manager<UIManager>.Instance.AddResearchProgress
                            (
                                cell.anchor,
                                pawn.GetPortrait
                                (
                                ),
                                pawn.GetName
                                (
                                ),
                                pawn.ResearchProgress
                                (
                                    cell.entry
                                )
                            );

                            // Four badges per row, centered under the cell, 75 apart, with rows 90
                            // apart; slot 0 sits at (-112.5, -90) and slot 5 at (-37.5, -180).
                            display.SetAnchoredPosition
                            (
                                Vector3.right * ((usedResearchers % 4) - 1.5f) * 75.0f - Vector3.up * (float)((usedResearchers / 4) * 90 + 90)
                            );
                            // The tooltip finds its pawn through the object set by SetObject
                            // below, so a reused badge always describes its current pawn.
                            display.SetTooltipProvider
                            (
                                new UIElementBehaviorTooltipProvider
                                (
                                    (
                                        UIWindowBehavior popup
                                    ) => PopulateResearcherTooltip
                                    (
                                        popup,
                                        cell.entry
                                    )
                                )
                            );
                            cell.progresses.Add
                            (
                                display
                            );
                        }

                        UIResearchProgressBehavior display2 = cell.progresses[usedResearchers++];

                        // A pawn who has finished the entry gets a clear progress color and a
                        // disabled bar, leaving only the portrait and name.
                        display2.SetProgressColor
                        (
                            (
                                pawn.ResearchUnlocked(
                                    cell.entry
                                )
                            ) ? UnityEngine.Color.clear : ManagerBehavior.Instance.learningResearchColor
                        );
                        display2.SetTexture
                        (
                            pawn.GetPortrait
                            (
                            )
                        );
                        display2.SetCaption
                        (
                            pawn.GetName
                            (
                            )
                        );
                        display2.SetCaptionColor
                        (
                            CharacterBehavior.GetCharacterColor
                            (
                                pawn.character
                            )
                        );
                        display2.SetProgress
                        (
                            pawn.ResearchProgress
                            (
                                cell.entry
                            )
                        );
                        display2.SetProgressEnabled
                        (
                            !pawn.ResearchUnlocked(
                                cell.entry
                            )
                        );
                        display2.SetObject
                        (
                            pawn
                        );
                        display2.SetActive
                        (
                            true
                        );
                    }
                }
            }
        }

        // Hide other researcher progress
        while
        (
            usedResearchers < cell.progresses.Count
        )
        {
            cell.progresses[usedResearchers].SetActive
            (
                false
            );

            ++usedResearchers;
        }
    }

    /// <summary>
    /// Entries with their own tooltip provider use it with no pawn; all others fall back to the
    /// generic research tooltip.
    /// </summary>
    public void PopulateTooltip
    (
        UIWindowBehavior popup,
        ResearchEntry entry
    )
    {        
        if
        (
            entry.tooltipProvider != null
        )
        {
            entry.tooltipProvider.PopulateResearchTooltip
            (
                popup,
                null
            );
        }
        else
        {
            ResearchEntryTooltipWindowContents.InstanceTooltip
            (
                popup,
                entry,
                null
            );
        }
    }
    public void PopulateResearcherTooltip
    (
        UIWindowBehavior popup,
        ResearchEntry entry
    )
    {
        // The pawn comes from the hovered element's object, which UpdateCell sets on each badge;
        // for any other object the popup is left unfilled.
        if
        (
            Manager<UIManager>.Instance.tooltipElement.obj is not Pawn pawn
        )
        {
            return;
        }

        if
        (
            entry.tooltipProvider != null
        )
        {
            entry.tooltipProvider.PopulateResearchTooltip
            (
                popup,
                pawn
            );
        }
        else
        {
            ResearchEntryTooltipWindowContents.InstanceTooltip
            (
                popup,
                entry,
                pawn.character
            );
        }
    }

    protected override void Awake
    (
    )
    {
        // Recursively sums the widths of the child subtrees. It adds BetweenCells between adjacent
        // children. When the parent is the root or has Tier() of 0 or less, it also adds
        // BetweenTrees before a child whose Tree differs from the previous child's. The result is
        // at least BetweenTrees. For example, two leaves in the same tree give 320 + 40 + 320 =
        // 680; two leaves in different trees under the root give 320 + 40 + 320 + 320 = 1000.
        float CalculateWidth
        (
            ResearchTreeCell cell
        )
        {
            float myWidth = 0.0f;

            if (cell.tiers.Count > 0
            )
            {
                ResearchTreeCell previousTree = null;
                foreach
                (
                    ResearchTreeTier tier
                    in
                    cell.tiers
                )
                {
                    foreach
                    (
                        ResearchTreeCell child
                        in
                        tier.cells
                    )
                    {
                        if
                        (
                            myWidth > 0.0f
                        )
                        {
                            myWidth += BetweenCells;
                        }

                        if
                        (
                            cell.entry == null
                            ||
                            cell.entry.Tier(
                            ) <= 0
                        )
                        {
                            ResearchTreeCell tree = Tree
                            (
                                child
                            );

                            if
                            (
                                myWidth > 0.0f
                                &&
                                tree != previousTree
                            )
                            {
                                myWidth += BetweenTrees;
                            }

                            previousTree = tree;
                        }

                        myWidth += CalculateWidth
                        (
                            child
                        );
                    }
                }
            }

            cell.width = Mathf.Max
            (
                myWidth,
                BetweenTrees
            );

            return cell.width;
        }

        /// <summary>
        /// Gets the Y position of a tier level.
        /// </summary>
        /// <param name="forTier">The tier level.</param>
        /// <returns>The position.</returns>
        float TierY
        (
            int forTier
        )
        {
            // Tiers -1, 0 and 1 get fixed heights 570 apart. From tier 2 on, each tier sits 370
            // lower: tier 2 at 1110, tier 5 at 0 and tier 16 at -4070. Higher tiers therefore
            // appear lower in the content.
            if
            (
                forTier == -1
            )
            {
                return 2700.0f;
            }

            if
            (
                forTier == 0
            )
            {
                return 2130.0f;
            }

            if
            (
                forTier == 1
            )
            {
                return 1560.0f;
            }

            return (5 - forTier) * 370.0f;
        }

        // Draws a faint band (alpha 1/128, height 352, width equal to the tree width plus 768) on
        // the row of tier level + 2, matching the tier numbers drawn in Awake.
        void PlaceLegend
        (
            int level
        )
        {
            Manager<UIManager>.Instance.AddImage
            (
                scrollView.content,
                ManagerBehavior.Instance.WhiteTexture
            ).SetColor
            (
                UnityEngine.Color.white.WithAlpha(
                    1.0f / 128.0f
                )
            ).SetAnchoredPosition
            (
                new Vector3(
                    0.0f,
                    TierY(level + 2)
                )
            ).SetWidth
            (
                root.width + 768.0f
            ).SetHeight
            (
                352.0f
            );
        }

        // Places a cell and then, recursively, its children from left to right starting at offset.
        // The root has no entry, so only its descendants are drawn. Parents must be placed first
        // because child lines read the parent's pos.
        void PlaceControls
        (
            ResearchTreeCell cell,
            float offset
        )
        {
            if (cell.entry != null
            )
            {
                float
                    spriteScaleFactor = 1.0f;
                // Category cells are enlarged: three times when directly under the root, twice at
                // Tier() 1 or less, and normal size otherwise. The factor scales both the sprite
                // size and the label font range.
                if
                (
                    cell.entry.category
                )
                {
                    if
                    (
                        cell.parent == root
                    )
                    {
                        spriteScaleFactor = 3.0f;
                    }
                    else if
                    (
                        cell.entry.Tier(
                        ) <= 1
                    )
                    {
                        spriteScaleFactor = 2.0f;
                    }
                }

                // Each cell is centered over its own subtree span; for example, offset -500 and
                // width 680 give x = -160.
                float
                    treeMidpoint = offset + cell.width / 2;

                float nodeY = TierY(
                    cell.entry.Tier(
                    )
                );

                cell.anchor = Manager<UIManager>.Instance.AddBlank(
                    scrollView.content
                ).SetAnchoredPosition(
                    new Vector3(
                        treeMidpoint,
                        nodeY
                    )
                );
                cell.sprite = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(
                    cell.anchor,
                    Manager<UIManager>.Instance.sharedAssets.solidButton
                ).SetAnchoredPosition(
                    Vector3.zero
                ).SetWidth(
                    BetweenTrees * spriteScaleFactor
                ).SetHeight(
                    90.0f * spriteScaleFactor
                );
                // The label font sizes itself between 12 and 40 points, times the scale factor,
                // with an inset of 16 on the left and right and 8 on the top and bottom.
                cell.label = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(
                    cell.sprite,
                    cell.entry.name
                ).SetAlignment(
                    TextAlignmentOptions.Center
                ).SetAutoSize(
                    true,
                    (int)(12.0f * spriteScaleFactor),
                    (int)(BetweenCells * spriteScaleFactor)
                ).Stretch(
                    new RectOffset(
                        16,
                        16,
                        8,
                        8
                    )
                );
                cell.sprite.SetTooltipProvider(
                    new UIElementBehaviorTooltipProvider(
                        (
                            UIWindowBehavior popup
                        ) => PopulateTooltip(
                            popup,
                            cell.entry
                        )
                    )
                );

                // Top-level category cells get the same small-caps title font as the window
                // heading.
                if
                (
                    cell.entry.category
                    &&
                    cell.entry.prerequisite == null
                )
                {
                    cell.label.SetFontStyle(
                        FontStyles.SmallCaps | FontStyles.Bold
                    ).SetFont(
                        ManagerBehavior.Instance.texturina
                    ).SetMaterial(
                        ManagerBehavior.Instance.texturinaSemiBold
                    );
                }

                // Stored in world space, since the line endpoints drawn below are world points
                // too.
                cell.pos = cell.sprite.transform.position;

                // Colors the cell and builds its badges now that its anchor exists.
                UpdateCell(
                    cell
                );

                if
                (
                    cell.parent != null
                    &&
                    cell.parent.entry != null
                )
                {
                    // A child with a positive tierOffset gets a two-segment line that bends at the
                    // child's x on the row for the parent's tier plus one. Otherwise one straight
                    // segment joins the two cells. In both cases each end stops 20 units from the
                    // cell center.
                    if
                    (
                        cell.entry.tierOffset > 0
                    )
                    {
                        int parentLevel = cell.parent.entry.Tier(
                        );

                        Vector3 midPoint = scrollView.content.transform.position + new Vector3(
                            treeMidpoint,
                            TierY(
                                parentLevel + 1
                            )
                        );

                        Manager<UIManager>.Instance.AddLine(
                            scrollView.content,
                            cell.parent.pos - Vector3.up * (BetweenCells * 0.5f),
                            midPoint
                        ).SetColor(
                            Manager<UIManager>.Instance.sharedAssets.defaultColor.WithAlpha(0.5f)
                        );
                        Manager<UIManager>.Instance.AddLine(
                            scrollView.content,
                            midPoint,
                            cell.pos + Vector3.up * (BetweenCells * 0.5f)
                        ).SetColor(
                            Manager<UIManager>.Instance.sharedAssets.defaultColor.WithAlpha(0.5f)
                        );
                    }
                    else
                    {
                        Manager<UIManager>.Instance.AddLine(
                            scrollView.content,
                            cell.parent.pos - Vector3.up * (BetweenCells * 0.5f),
                            cell.pos + Vector3.up * (BetweenCells * 0.5f)
                        ).SetColor(
                            Manager<UIManager>.Instance.sharedAssets.defaultColor.WithAlpha(0.5f)
                        );
                    }
                }
            }

            // This advance must match CalculateWidth exactly, or subtrees overlap. As in the width
            // pass, the tree gap is added only between children whose trees differ.
            float next = offset;

            ResearchTreeCell previousTree = null;
            foreach
            (
                ResearchTreeTier tier
                in
                cell.tiers
            )
            {
                foreach
                (
                    ResearchTreeCell child
                    in
                    tier.cells
                )
                {
                    if
                    (
                        cell.entry == null
                        ||
                        cell.entry.Tier(
                        ) <= 0
                    )
                    {
                        ResearchTreeCell tree = Tree(
                            child
                        );

                        if
                        (
                            next > offset
                            &&
                            tree != previousTree
                        )
                        {
                            next += BetweenTrees;
                        }

                        previousTree = tree;
                    }

                    PlaceControls(
                        child,
                        next
                    );

                    next += child.width + BetweenCells;
                }
            }
        }


        base.Awake(
        );

        // Place our title label.
        window.SetChildAlignment(
            TextAnchor.MiddleCenter
        );
        // Puts 6 units of spacing between the title, scroll view, padding and close button.
        window.SetSpacing(
            BetweenCells * 0.15f
        );
        window.SetColor(
            UnityEngine.Color.clear
        );

        Manager<UIManager>.Instance.AddLabel(
            window,
            "Learning"
        ).SetFontStyle(
            FontStyles.SmallCaps | FontStyles.Bold
        ).SetFont(
            ManagerBehavior.Instance.texturina
        ).SetMaterial(
            ManagerBehavior.Instance.texturinaSemiBold
        ).SetFontSize(
            30.0f
        ).SetAlignment(
            TextAlignmentOptions.Center
        ).SizeWidthToContent(

        ).SizeHeightToContent(

        );

        // Place our research tree scroll view.
        scrollView = (UIScrollView)Manager<UIManager>.Instance.AddScrollView(
            window
        ).SetWidth(
            Mathf.FloorToInt(Screen.width * 0.66f / Manager<SettingsManager>.Instance.GetGlobalFloatValue(
                "Oct.Settings.Global.Graphics.UIScale"
            )
        )).SetHeight(
            Mathf.FloorToInt(Screen.height * 0.75f / Manager<SettingsManager>.Instance.GetGlobalFloatValue(
                "Oct.Settings.Global.Graphics.UIScale"
            )
        ));

        // The scroll view above takes 66% of the screen width and 75% of its height, divided by
        // the UI scale setting; for example, 1920 wide at scale 1.5 gives floor(844.8) = 844.
        scrollView.SetColor(
            UnityEngine.Color.white
        );
        scrollView.SetSprite(
            ToolsUIAssets.Instance.window
        );
        scrollView.SetPadding(
            new RectOffset(
                36,
                36,
                36,
                36
            )
        );
        // Cancels the world scale the content has built up, so that offsets added to its world
        // position in PlaceControls match anchored coordinates.
        scrollView.content.transform.localScale = new Vector3(
            1.0f / scrollView.content.transform.lossyScale.x,
            1.0f / scrollView.content.transform.lossyScale.y,
            1.0f / scrollView.content.transform.lossyScale.z
        );

        // Researchers are gathered before placement, because PlaceControls calls UpdateCell, which
        // reads this list; without a kingdom the list stays empty.
        if
        (
            Manager<KingdomManager>.Instance.playerKingdom != null
        )
        {
            researchers.AddRange(
                Manager<KingdomManager>.Instance.playerKingdom.members
            );
        }

        root = new()
        {
            entry = null,
            width = 0.0f
        };

        // First pass: one cell per entry, so the second pass can look up any prerequisite whatever
        // the order. The starting width of 320 is later replaced by CalculateWidth.
        foreach
        (
            ResearchEntry entry
            in
            Manager<ResearchManager>.Instance.entries
        )
        {
            ResearchTreeCell aCell = new()
            {
                entry = entry,
                width = 320.0f
            };

            cells[
                entry
            ] = aCell;
        }

        // Second pass: hangs each cell under its prerequisite's cell, or under the root, in the
        // tier matching its tierOffset, creating that tier on first use.
        foreach
        (
            ResearchEntry entry
            in
            Manager<ResearchManager>.Instance.entries
        )
        {
            if
            (
                entry.prerequisite != null
            )
            {
                ResearchTreeCell node = cells[
                    entry
                ];

                ResearchTreeCell parent = cells[
                    entry.prerequisite
                ];

                ResearchTreeTier tier = null;
                foreach
                (
                    ResearchTreeTier aTier
                    in
                    parent.tiers
                )
                {
                    // At most one tier per offset exists, because a new tier is added only when
                    // none matches.
                    if
                    (
                        aTier.tier == entry.tierOffset
                    )
                    {
                        tier = aTier;
                    }
                }

                if
                (
                    tier == null
                )
                {
                    tier = new()
                    {
                        tier = entry.tierOffset
                    };
                    parent.tiers.Add(
                        tier
                    );
                }

                node.parent = parent;
                node.tier = tier;
                tier.cells.Add(
                    node
                );
            }
            else
            {
                ResearchTreeCell node = cells[
                    entry
                ];

                ResearchTreeTier tier = null;
                foreach
                (
                    ResearchTreeTier aTier
                    in
                    root.tiers
                )
                {
                    if
                    (
                        aTier.tier == entry.tierOffset
                    )
                    {
                        tier = aTier;
                    }
                }

                if
                (
                    tier == null
                )
                {
                    tier = new()
                    {
                        tier = entry.tierOffset
                    };
                    root.tiers.Add(
                        tier
                    );
                }

                node.parent = root;
                node.tier = tier;
                tier.cells.Add(
                    node
                );
            }
        }

        // Widths must be known before the tier numbers, legend bands and placement below, all of
        // which use root.width.
        CalculateWidth(
            root
        );

        // Draws the tier numbers 0 to 14 in faint 256-point text to the left of the tree, each on
        // the row of tier c + 2 (number 0 sits at TierY(2) = 1110), and puts a legend band behind
        // every even number.
        for
        (
            int c = 0;
            c <= 14;
            c += 1
        )
        {
            Manager<UIManager>.Instance.AddLabel(
                scrollView.content,
                c.ToString(
                )
            ).SetFontColor(
                UnityEngine.Color.white.WithAlpha(
                    1.0f / 16.0f
                )
            ).SetFontSize(
                256.0f
            ).SetAnchoredPosition(
                new Vector3(
                    -root.width / 2 - 192.0f,
                    TierY(
                        c + 2
                    )
                )
            ).SizeWidthToContent(

            ).SizeHeightToContent(

            );

            if
            (
                c % 2 == 0
            )
            {
                PlaceLegend(
                    c
                );
            }
        }

        // Starting at minus half the total width centers the whole forest on x = 0.
        PlaceControls(
            root,
            -root.width / 2
        );

        // The view opens at zoom 0.1, after every cell and line has been placed.
        scrollView.SetZoom(
            0.1f
        );

        // Place our bottom padding.
        Manager<UIManager>.Instance.AddPadding(
            window
        ).SetHeight(
            BetweenCells * 0.3f
        );

        // Place our close button.
        Manager<UIManager>.Instance.AddButton(
            window,
            "Close",
            Manager<ToolsManager>.Instance.DeactivateAll
        ).SetWidth(
            250.0f
        );

        // Configure our layouts
        Manager<ToolsManager>.Instance.PushToolbarInFront(
        );

        // Shows the Learning list. This push and the toolbar push above are undone in OnDisable.
        Manager<ListsManager>.Instance.SetList(
            Manager<ListsManager>.Instance.GetListType(
                "Oct.Lists.Learning"
            )
        );
        Manager<ListsManager>.Instance.PushListInFront(
        );
    }

    /// <summary>
    /// Pops the list and toolbar pushed in Awake, list first.
    /// </summary>
    protected override void OnDisable
    (
    )
    {
        base.OnDisable(
        );

        Manager<ListsManager>.Instance.PopListInFront(
        );
        Manager<ToolsManager>.Instance.PopToolbarInFront(
        );
    }
}
