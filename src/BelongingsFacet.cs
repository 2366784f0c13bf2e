/*
 * Tracks what one actor owns and rents, and decides whether a noble character refuses to give
 * something up. Owned facets enter and leave the belongings list through AddBelonging and
 * RemoveBelonging. The query helpers walk that list in its current order, which SortBelongings
 * arranges by prestige. Rentals are kept apart: RentBelonging records a facet that has no renter,
 * and FinishRental charges the character, records and closes a deal with the kingdom's ruler, then
 * drops the entry. Destroyed sets its belongings' owner to null before the base teardown.
 */
using System.Collections.Generic;
using UnityEngine;

public class BelongingsFacet : Facet
{
    /// <summary>
    /// Owned facets in the order that sorting or insertion left them; FirstBelongingByPred and
    /// VisitBelongings follow this order.
    /// </summary>
    public List<BelongingFacet> belongings { get; private set; } = new List<BelongingFacet>();
    /// <summary>
    /// Facets this actor is renting; only RentBelonging adds to it and only FinishRental removes
    /// from it.
    /// </summary>
    public List<BelongingFacet> rentals { get; private set; } = new List<BelongingFacet>();

    public bool suppressBelongingMoraleRewards { get; private set; }

    public BelongingsFacet(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public BelongingsFacet(Actor actor) : base(actor, null)
    {
    }

    /// <summary>
    /// Resolves the owning faction: the actor itself when it is a Faction, a character's faction
    /// when it is a Character, and null for any other actor.
    /// </summary>
    public Faction Faction()
    {
        if (actor as Faction is Faction faction)
        {
            return faction;
        }
        if (actor as Character is Character character)
        {
            return character.faction;
        }
        return null;
    }

    public virtual void AddBelonging(BelongingFacet belonging, BelongingsFacet prevOwner)
    {
        this.belongings.Add(belonging);
    }

    /// <summary>
    /// List.Remove drops only the first matching entry and returns without error if the facet is
    /// not listed.
    /// </summary>
    public virtual void RemoveBelonging(BelongingFacet belonging, BelongingsFacet newOwner)
    {
        this.belongings.Remove(belonging);
    }

    public int BelongingCount() => belongings.Count;

    public BelongingFacet GetBelonging(int index) => belongings[index];

    public void SortBelongings()
    {
        // Sorts by prestige modifier descending, with ties broken by id descending. When the
        // comparisons give -1, 0 or 1, doubling the modifier result lets it outweigh the id
        // result. Example: modifiers 5 and 3 give -1 * 2 = -2, and adding at most 1 from the ids
        // keeps it negative, so the 5 stays first.
        belongings.Sort((BelongingFacet bel1, BelongingFacet bel2) => bel2.prestigeModifier.modifier.CompareTo(bel1.prestigeModifier.modifier) * 2 + bel2.id.CompareTo(bel1.id));
    }

    public void SupressBelongingMoraleRewards(bool suppress)
    {
        suppressBelongingMoraleRewards = suppress;
    }

    public void VisitBelongings(BelongingVisitor visitor)
    {
        foreach (var belonging in belongings)
        {
            visitor(belonging);
        }
    }

    /// <summary>
    /// Returns the first match in list order, or null when the list is empty or nothing matches.
    /// </summary>
    public BelongingFacet FirstBelongingByPred(BelongingPred pred)
    {
        foreach (var belonging in belongings)
        {
            if (pred(belonging))
            {
                return belonging;
            }
        }
        return null;
    }

    public int CountOfBelongingsByPred(BelongingPred pred)
    {
        int count = 0;
        foreach (var belonging in belongings)
        {
            if (pred(belonging))
            {
                count++;
            }
        }
        return count;
    }

    public override void Destroyed()
    {
        // The step clamps the index to the current count. If releasing one entry shrinks the list
        // by more than one, the loop continues from the new last entry instead of reading past the
        // end. Example: with five entries, i starts at 4; if the count then drops to 3, the next
        // index is min(4, 3) - 1 = 2.
        for (int i = belongings.Count - 1; i >= 0; i = Mathf.Min(i, belongings.Count) - 1)
        {
            belongings[i].SetOwner(null, BelongingFacet.OwnerChangeReason.General);
            if (i > belongings.Count)
            {
                i = belongings.Count;
            }
        }
        base.Destroyed();
    }

    /// <summary>
    /// Returns true when a living character of Noble rank or higher refuses to hand over the
    /// belonging, and shows a popup, raises an alert and plays a sound when it does. Every other
    /// actor gets false.
    /// </summary>
    public bool RefuseTransfer(BelongingFacet belonging)
    {
        if (actor as Character is Character character)
        {
            if (character.dead)
            {
                return false;
            }
            // Characters whose title ranks below Noble never refuse a transfer.
            if (character.pawn.title.type < PawnTitleType.Noble)
            {
                return false;
            }
            var prestige = belonging.GetPrestige(character.pawn);
            var attitudeValue = character.pawn.GetOpinionValue(character.pawn.title.kingdom.ruler);
            // The penalty is the belonging's prestige relative to the character's own prestige,
            // scaled by 0.6; Max(..., 1) keeps the divisor at least 1. Example: prestige 50
            // against own prestige 100 gives -0.3.
            float val = -(prestige / (float)Mathf.Max(character.pawn.GetPrestige(), 1)) * 0.6f;
            // Refusal needs a penalty below -0.1 and an opinion of the ruler that maps to a
            // strength below 1 after the penalty is added; the -0.3 from the example passes the
            // first test.
            if (val < -0.1f && (int)Opinion.ToStrength(attitudeValue + val) < 1)
            {
                var popup = Manager<UIManager>.Instance.AddModalPopupWindow()
                    .InstanceContents<UIDismissPopupWindowContents>();
                popup.SetTitle("Refused");
                popup.SetText(character.GetName() + " refuses to give " + belonging.GetName() + " back!");
                popup.SetDismissButton("Ok");

                //UIAlert
                new BelongingTakingRefusedInformation(character.pawn, belonging);

                Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.@global.GetHandle("TransferRejected"));

                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Silent variant for stacked items: it shows no popup, has no minimum penalty, and refuses at
    /// any strength below 2 rather than 1. It also requires the character to have a pawn.
    /// </summary>
    public bool RefuseTransfer(StackedItemType stackType, int count = 1)
    {
        if (actor as Character is Character character && character.pawn != null)
        {
            if (character.dead)
            {
                return false;
            }
            if (character.pawn.title.type < PawnTitleType.Noble)
            {
                return false;
            }
            // Worth of the stack to this character: the fraction of a full stack times the type
            // value times the pawn's valuation. The leading 1f makes the division floating point.
            // Example: 10 of a 20 limit, value 8, valuation 1 gives 4.
            var val = 1f * count / stackType.stackLimit * stackType.value * character.pawn.GetValuation(stackType);
            var attitudeValue = character.pawn.GetOpinionValue(character.pawn.title.kingdom.ruler);
            // Same penalty shape as the belonging variant; a worth of 4 against prestige 40 gives
            // -0.06.
            float val2 = -(val / (float)Mathf.Max(character.pawn.GetPrestige(), 1)) * 0.6f;
            if ((int)Opinion.ToStrength(attitudeValue + val2) < 2)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A facet that already reports a renter is ignored, so only facets with no renter enter the
    /// list.
    /// </summary>
    public void RentBelonging(BelongingFacet belonging)
    {
        if (belonging.renter == null)
        {
            rentals.Add(belonging);
            belonging.Rented(this);
        }
    }

    /// <summary>
    /// Walks backwards because FinishRental removes the entry at the current index.
    /// </summary>
    public void FinishRentals(bool settleUp = true)
    {
        for (int i = rentals.Count - 1; i >= 0; i--)
        {
            FinishRental(rentals[i], settleUp);
        }
    }

    public void FinishRental(BelongingFacet rental, bool settleUp = true)
    {
        // A rental whose renter is another facet is left untouched and stays in this list.
        if (rental.renter == this)
        {
            // During a game reset no payment or deal is processed, but the rental still ends and
            // leaves the list below.
            if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting)
            {
                if (actor as Character is Character character && rental.OwningFaction() is Faction faction && faction.kingdom is Kingdom kingdom)
                {
                    if (settleUp)
                    {
                        float minutesRented = rental.RentedFor();


                        //What the character actually will pay
                        int actRent = Mathf.RoundToInt(minutesRented * rental.ActualRentPerDay());
                        // actRent is RentedFor times the actual daily rate, rounded to an int. For
                        // example, 0.5 times 10 gives 5, and anything that rounds to 0 charges
                        // nothing.
                        if (actRent > 0)
                        {
                            character.PayPlayer(actRent, "rent");
                        }

                        //The Agreement between the lord and the character
                        int rent = rental.BaseRentPerDay();
                        // The deal with the ruler is recorded only when the base rate is positive,
                        // and it carries both rates plus the time rented.
                        if (rent > 0)
                        {
                            character.pawn.AddDeal(kingdom.ruler, rental, rent, rental.ActualRentPerDay(), false, minutesRented);
                        }
                    }
                    // The deal is closed whenever the character, owning faction and kingdom all
                    // resolve, even when settleUp is false.
                    character.pawn.CloseDeal(kingdom.ruler, rental);
                }
            }
            rental.RentalFinished();
            rentals.Remove(rental);
        }

    }
}
