/*
 * Lists which high-ranking members of the player kingdom like or dislike a given valuable, grouped
 * into five strength levels. BucketValuations must be called before this window is created, since
 * Awake reads the static lists it fills. It sorts pawns into a shared array of five lists and
 * reports whether any pawn was added. Awake then turns each non-empty list into a row holding
 * colored hate or love icons, or a "None" label, next to a comma-separated list of names.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Ara;

public class ValuationsWindowContents : UIWindowContents
{
    /// <summary>
    /// Shared by every call and every window; index 0 is the strongest dislike, 2 is neutral and 4
    /// is the strongest like.
    /// </summary>
    private static List<Pawn>[] valuationBuckets;

    // Utils ---------------------------------------------------------------------------

    public static bool BucketValuations(IPawnValuable valuable, bool includeNone = false)
    {
        // The lists are created on the first call and cleared on later ones, so each call replaces
        // the previous results.
        if (ValuationsWindowContents.valuationBuckets == null)
        {
            ValuationsWindowContents.valuationBuckets = new List<Pawn>[5];
            ValuationsWindowContents.valuationBuckets[0] = new List<Pawn>();
            ValuationsWindowContents.valuationBuckets[1] = new List<Pawn>();
            ValuationsWindowContents.valuationBuckets[2] = new List<Pawn>();
            ValuationsWindowContents.valuationBuckets[3] = new List<Pawn>();
            ValuationsWindowContents.valuationBuckets[4] = new List<Pawn>();
        }
        else
        {
            for (int index = 0; index < 5; index++)
            {
                ValuationsWindowContents.valuationBuckets[index].Clear();
            }
        }

        bool any = false;

        if (Manager<KingdomManager>.Instance.playerKingdom != null)
        {
            // bucket sort all pawn preferences except for knights and below
            foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.members)
            {
                // Only pawns titled Noble or higher are sorted into buckets.
                if (pawn.title.type >= PawnTitleType.Noble)
                {
                    float preference = pawn.GetValuation(valuable);
                    // Thresholds: above 1.5 goes to 4, 1.01 to 1.5 goes to 3, up to 0.5 goes to 0,
                    // above 0.5 up to 0.99 goes to 1, and anything in between stays 2. For
                    // example, 1.2 lands in 3, 0.7 in 1 and 1.0 in 2.
                    int bucket = 2;
                    if (preference > 1.5f)
                    {
                        bucket = 4;
                    }
                    else if (preference >= 1.01f)
                    {
                        bucket = 3;
                    }
                    else if (preference <= 0.5f)
                    {
                        bucket = 0;
                    }
                    else if (preference <= 0.99f)
                    {
                        bucket = 1;
                    }
                    // Neutral pawns are kept only with includeNone. Because any is set only when a
                    // pawn is added, by default it tells whether anyone holds a non-neutral view.
                    if (bucket != 2 || includeNone)
                    {
                        any = true;
                        ValuationsWindowContents.valuationBuckets[bucket].Add(pawn);
                    }
                }
            }
        }

        return any;
    }

    // UIWindowContents ----------------------------------------------------------------
    protected override void Awake()
    {
        // Rows run from strongest like down to strongest dislike. The layout groups are created on
        // the first non-empty bucket, so empty buckets add nothing.
        base.Awake();

        UILayoutBehavior bucketLayout = null;
        UILayoutBehavior symbolLayout = null;
        UILayoutBehavior nameLayout = null;

        for (int bucket = 4; bucket >= 0; bucket--)
        {
            if (ValuationsWindowContents.valuationBuckets[bucket].Count > 0)
            {
                if (bucketLayout == null)
                {
                    bucketLayout = Manager<UIManager>.Instance.AddHorizontalGroup(this.window)
                        .SetSpacing(8f)
                    ;
                    symbolLayout = Manager<UIManager>.Instance.AddVerticalGroup(bucketLayout)
                        .SetChildAlignment(TextAnchor.MiddleRight)
                    ;
                    nameLayout = Manager<UIManager>.Instance.AddVerticalGroup(bucketLayout);
                }

                // add symbol
                Color color = ManagerBehavior.Instance.preferenceColors[bucket];
                Texture texture = null;
                // Buckets 0 and 1 use the hate icon and 3 and 4 the love icon; bucket 2 has no
                // texture and gets a "None" label instead.
                switch (bucket)
                {
                    case 0: case 1:
                        texture = ChooseRulerUIAssets.Instance.hateIcon;
                        break;

                    case 2:
                        break;

                    case 3: case 4:
                        texture = ChooseRulerUIAssets.Instance.loveIcon;
                        break;
                }
                if (texture != null)
                {
                    // The strongest buckets get wider padding to fit two extra copies of the icon,
                    // offset 8 and 4 to the left of the main one, giving three icons in all.
                    UIPaddingBehavior symbols = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(symbolLayout)
                        .SetWidth((bucket == 4 || bucket == 0) ? 18f : 12f)
                        .SetHeight(18f)
                    ;
                    
                    if (bucket == 4 || bucket == 0)
                    {
                        Manager<UIManager>.Instance.AddImage(symbols, texture)
                            .SetColor(color)
                            .SizeToImage()
                            .AddOutline()
                            .SetAnchoredPositionWithAnchors(new Vector3(-8f, 0, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f))
                        ;
                        Manager<UIManager>.Instance.AddImage(symbols, texture)
                            .SetColor(color)
                            .SizeToImage()
                            .AddOutline()
                            .SetAnchoredPositionWithAnchors(new Vector3(-4f, 0, 0), new Vector2(1, 0.5f), new Vector2(1, 0.5f))
                        ;
                    }

                    Manager<UIManager>.Instance.AddImage(symbols, texture)
                        .SetColor(color)
                        .SizeToImage()
                        .AddOutline()
                        .SetAnchoredPositionWithAnchors(Vector3.zero, new Vector2(1, 0.5f), new Vector2(1, 0.5f))
                    ;
                }
                else
                {
                    Manager<UIManager>.Instance.AddLabel(symbolLayout, "None")
                        .SetFontColor(color)
                        .SetAlignment(TextAlignmentOptions.Right)
                        .SizeWidthToContent()
                    ;
                }

                // add names
                ValuationsWindowContents.valuationBuckets[bucket].Sort(delegate (Pawn a, Pawn b)
                {
                    // Orders by title from highest to lowest, then by name; doubling the title
                    // result lets it outweigh a name result of magnitude one.
                    return b.title.type.CompareTo(a.title.type) * 2 + a.GetName().CompareTo(b.GetName());
                });
                // Names are joined with ", " and shown as one label per bucket.
                string names = "";
                foreach (Pawn name in ValuationsWindowContents.valuationBuckets[bucket])
                {
                    if (names.Length > 0)
                    {
                        names += ", ";
                    }
                    names += name.GetName();
                }
                Manager<UIManager>.Instance.AddLabel(nameLayout, names)
                    .SizeWidthToContent()
                ;
            }
        }
    }
}
