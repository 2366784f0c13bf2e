/*
 * Keeps ownable things in a tree. Each belonging may have a parent (the room or area belonging
 * found from its tile) and children, and an owner that is a character's or a faction's belongings.
 * An owner change cascades to children that shared the old owner and notifies the parent, while
 * moving into a new parent makes a node adopt that parent's owner. Values are computed lazily:
 * UpdateValue marks a node and its ancestors dirty, and GetValue recomputes, adds same-owner
 * children and resizes the owner's prestige modifier. A manager registers every belonging and
 * queues those whose parent must be recomputed, draining the queue each tick.
 */
using System.Collections.Generic;
using UnityEngine;

public class BelongingFacet : Facet, IOctSavePostLoad, IDealOn
{
    /// <summary>
    /// One line of a value breakdown: every contribution from the same source object is merged into
    /// a single entry with a running count and summed value.
    /// </summary>
    public struct BelongingValueSource
    {
        public object source;
        public int count;
        public float value;
    }

    public List<BelongingValueSource> valueSources { get; private set; }

    /// <summary>
    /// Matches sources by reference; two calls with the same source and values 3 then 4 leave one
    /// entry with count 2 and value 7. The list is created on the first call.
    /// </summary>
    public void AddValueSource(object source, float value)
    {
        BelongingValueSource icon = new BelongingValueSource();
        if (valueSources != null)
        {
            for (int v = 0; v < valueSources.Count; v++)
            {
                icon = valueSources[v];
                if (icon.source == source)
                {
                    icon.count++;
                    icon.value += value;
                    // The element is a struct copy, so the change only takes effect once it is
                    // written back into the list.
                    valueSources[v] = icon;
                    return;
                }
            }
        }
        else
        {
            valueSources = new List<BelongingValueSource>();
        }
        // When no match was found, icon may still hold the last entry inspected, but all three
        // fields are overwritten here before it is added.
        icon.source = source;
        icon.count = 1;
        icon.value = value;
        valueSources.Add(icon);
    }

    public void ClearValueSources()
    {
        if (valueSources != null)
        {
            valueSources.Clear();
        }
    }

    public BelongingFacet parent { get; private set; }

    public System.Action onParentChanged;

    /// <summary>
    /// Moves this node in the tree, adjusts its owner to match the new position, and then fires
    /// onParentChanged; a call with the current parent does nothing.
    /// </summary>
    public void SetParent(BelongingFacet parent)
    {
        if (parent == this.parent)
        {
            return;
        }
        if (this.parent != null)
        {
            // A node that shared the old parent's owner goes back to the player faction's
            // belongings as an Inherited change, so it does not keep the owner of a room or area
            // it has left.
            if (owner == this.parent.owner && Manager<FactionManager>.Instance.playerFaction != null)
            {
                SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.Inherited);
            }
            this.parent.RemoveChild(this);
        }
        this.parent = parent;
        if (this.parent != null)
        {
            // The new parent's children list is created here, on first use, so AddChild can append
            // to it.
            if (parent.children == null)
            {
                parent.children = new List<BelongingFacet>();
            }
            parent.AddChild(this);
            // The parent's owner is adopted only when that owner is not the player faction; under
            // a player-faction parent the node keeps whatever owner it already has.
            if (parent.owner != Manager<FactionManager>.Instance.playerFaction.belongings)
            {
                SetOwner(parent.owner, BelongingFacet.OwnerChangeReason.Inherited);
            }
        }
        if (onParentChanged != null)
        {
            onParentChanged();
        }
    }

    public List<BelongingFacet> children { get; private set; }

    /// <summary>
    /// The parent's total value includes same-owner children, so adding or removing one marks this
    /// node and its ancestors dirty.
    /// </summary>
    protected virtual void AddChild(BelongingFacet child)
    {
        children.Add(child);
        UpdateValue();
    }

    protected virtual void RemoveChild(BelongingFacet child)
    {
        children.Remove(child);
        UpdateValue();
    }

    /// <summary>
    /// value is this node's own computed value, and totalValue adds the totals of same-owner
    /// children. hadValue stays false until the first computation, so the first result is never
    /// reported as a change.
    /// </summary>
    private int value = 0, totalValue = 0;
    private bool hadValue = false;
    public StatModifier prestigeModifier { get; private set; }
    public bool valueDirty { get; private set; } = false;
    /// <summary>
    /// Each constructor takes the next number from this shared counter. The id is excluded from
    /// saves, so loaded belongings get fresh ids.
    /// </summary>
    private static int nextId = 0;
    [field: OctSaveIgnoreField]
    public int id { get; private set; }
    public bool onlyInheritOwnership { get; private set; } = false;

    /// <summary>
    /// Enabling this forces the owner into line at once: a parent's owner when there is a parent,
    /// otherwise the player faction's belongings.
    /// </summary>
    public void SetOnlyInheritOwnership(bool onlyInherit)
    {
        onlyInheritOwnership = onlyInherit;
        if (onlyInherit)
        {
            if (parent != null)
            {
                if (owner != parent.owner)
                {
                    SetOwner(parent.owner, BelongingFacet.OwnerChangeReason.General);
                }
            }
            else if (owner != Manager<FactionManager>.Instance.playerFaction.belongings)
            {
                SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General);
            }
        }
    }

    public bool canInheritOwnership { get; private set; } = true;

    public void SetCanInheritOwnership(bool canInherit)
    {
        canInheritOwnership = canInherit;
    }

    public bool factionOwnership { get; private set; } = false;

    /// <summary>
    /// When turned on for a belonging owned by anyone other than the player faction, ownership
    /// moves to the player faction; that SetOwner call already notifies the parent, so the
    /// setParent flag stops a second notification.
    /// </summary>
    public void SetFactionOwnership(bool factionOwnership)
    {
        if (factionOwnership != this.factionOwnership)
        {
            this.factionOwnership = factionOwnership;
            bool setParent = false;
            if (factionOwnership && owner != null && Manager<FactionManager>.Instance.playerFaction != null && owner != Manager<FactionManager>.Instance.playerFaction.belongings)
            {
                setParent = true;
                SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings);
            }
            if (!setParent && parent != null)
            {
                parent.ChildOwnershipChanged();
            }
        }
    }

    public bool rentable { get; private set; } = false;

    /// <summary>
    /// Marking a belonging as not rentable also takes it off the rental market, which ends any
    /// current rental.
    /// </summary>
    public void SetRentable(bool rentable)
    {
        this.rentable = rentable;
        if (!rentable && forRent)
        {
            SetForRent(false);
        }
    }

    public BelongingsFacet renter { get; private set; }
    public TimeStamp rentedAt { get; private set; }

    public bool forRent { get; private set; }

    /// <summary>
    /// Withdrawing from rent while someone is renting finishes that rental first; Assigned then
    /// lets children, parent and listeners react.
    /// </summary>
    public void SetForRent(bool forRent)
    {
        this.forRent = forRent;
        if (!forRent && renter != null)
        {
            renter.FinishRental(this, true);
        }
        Assigned();
    }

    public float rentMarkup { get; private set; } = 1.0f;

    /// <summary>
    /// The requested markup is first stored, then replaced by the ratio of the rounded daily rent
    /// to the base rent, so the markup matches a whole-coin price. With a base rent of 5 and a
    /// request of 1.25, rent rounds 6.25 to 6 and the stored markup becomes 1.2.
    /// </summary>
    public void SetRentMarkup(float rentMarkup)
    {
        this.rentMarkup = rentMarkup;
        this.rentMarkup = ActualRentPerDay() / (float)BaseRentPerDay();
    }

    /// <summary>
    /// Every child re-checks ownability, which climbs to the root through OwnabilityChanged. The
    /// parent is then told of the change, and listeners are fired unless the game is resetting.
    /// </summary>
    public void Assigned()
    {
        if (children != null)
        {
            foreach (BelongingFacet child in children)
            {
                child.OwnabilityChanged();
            }
        }
        if (parent != null)
        {
            parent.ChildOwnershipChanged();
        }
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting && onOwnerChanged != null)
        {
            onOwnerChanged();
        }
    }

    /// <summary>
    /// Queues this belonging; its parent is recomputed on the manager's next tick rather than
    /// straight away.
    /// </summary>
    public void ParentDirty()
    {
        Manager<BelongingsManager>.Instance.DirtyParent(this);
    }

    /// <summary>
    /// A belonging is ownable only when it is not flagged for faction ownership and every
    /// descendant, checked recursively, has the same owner and is itself ownable. With no children
    /// it is ownable unless that flag is set.
    /// </summary>
    public virtual bool IsOwnable()
    {
        if (factionOwnership)
        {
            return false;
        }
        if (children != null)
        {
            foreach (BelongingFacet child in children)
            {
                if (child.owner != owner)
                {
                    return false;
                }
                if (!child.IsOwnable())
                {
                    return false;
                }
            }
        }
        return true;
    }

    public BelongingsFacet owner { get; private set; }

    public System.Action onOwnerChanged;

    /// <summary>
    /// The popup offers this belonging together with the belonging facet of every other selected
    /// actor, so one choice can assign several at once.
    /// </summary>
    public void ChooseOwner()
    {
        var window = (Manager<UIManager>.Instance.AddPopupWindow(true, false, false).InstanceContents<UIBelongingOwnerSelectionWindowContents>());
        window.faction = Manager<FactionManager>.Instance.playerFaction;
        window.belongings.Add(this);
        foreach (var actor in Manager<SelectionManager>.Instance.selected)
        {
            BelongingFacet belongings = actor.actor.GetFacet<BelongingFacet>();
            if (belongings != null && belongings != this)
            {
                window.belongings.Add(belongings);
            }
        }
    }

    /// <summary>
    /// Moves this belonging from the old owner to the new one. Short-term memories about it are
    /// cleared on both sides, given/taken records are created where allowed, the prestige modifier
    /// moves to the new owner, children that shared the old owner follow, and the parent is told.
    /// Setting the current owner again does nothing.
    /// </summary>
    public virtual void SetOwner(BelongingsFacet owner, OwnerChangeReason reason = OwnerChangeReason.General, bool suppressMoraleRewards = false)
    {
        if (owner == this.owner)
        {
            return;
        }
        // While the game is quitting, owner changes never create given or taken records.
        if (ManagerBehavior.Instance.quitting)
        {
            suppressMoraleRewards = true;
        }
        BelongingsFacet oldOwner = this.owner;
        if (this.owner != null)
        {
            if (this.owner.actor is Character)
            {
                Character ownerChar = (Character)this.owner.actor;
                // Any earlier given or taken memory about this belonging for the old owner is
                // destroyed, so only the record made below remains.
                ownerChar.pawn.VisitShortTermMemories(delegate (FeelingMemory memory)
                {
                    if (memory != null)
                    {
                        BelongingTakenInformation belongingTakenInformation = memory.reason.info as BelongingTakenInformation;
                        if (belongingTakenInformation != null)
                        {
                            if (belongingTakenInformation.owner.pawn == ownerChar.pawn && belongingTakenInformation.belonging == this)
                            {
                                memory.Destroy();
                            }
                        }
                        else
                        {
                            BelongingGivenInformation belongingGivenInformation = memory.reason.info as BelongingGivenInformation;
                            if (belongingGivenInformation != null)
                            {
                                if (belongingGivenInformation.owner.pawn == ownerChar.pawn && belongingGivenInformation.belonging == this)
                                {
                                    memory.Destroy();
                                }
                            }
                        }
                    }
                });
                // A taken record needs a direct change (not Inherited), no suppression on the call
                // or on the owner, a living character in the player faction and a positive value.
                if (reason != OwnerChangeReason.Inherited && !suppressMoraleRewards && !this.owner.suppressBelongingMoraleRewards && Manager<FactionManager>.Instance.IsPlayerFaction(ownerChar.faction) && !ownerChar.dead && GetValue() > 0)
                {
                    new BelongingTakenInformation(ownerChar.pawn, this);
                }
                if (prestigeModifier != null)
                {
                    ownerChar.stats.RemoveStatModifier(prestigeModifier);
                    prestigeModifier = null;
                }
            }
            // RemoveBelonging is passed the new owner and AddBelonging the old one, so each side
            // knows where the belonging went or came from.
            this.owner.RemoveBelonging(this, owner);
        }
        this.owner = owner;
        if (this.owner != null)
        {
            this.owner.AddBelonging(this, oldOwner);
            if (this.owner.actor is Character)
            {
                Character ownerChar = (Character)this.owner.actor;
                // The prestige bonus is the value scaled by how much this owner values the item: a
                // value of 40 with a valuation of 1.25 gives a modifier of 50.
                float num = GetValue();
                if (ownerChar.pawn != null && GetValuable() != null)
                {
                    num *= ownerChar.pawn.GetValuation(GetValuable(), false);
                }
                prestigeModifier = ownerChar.stats.AddStatModifier("Prestige", GetType().ToString(), Mathf.RoundToInt(num));
                ownerChar.pawn.VisitShortTermMemories(delegate (FeelingMemory memory)
                {
                    if (memory != null)
                    {
                        BelongingGivenInformation belongingGivenInformation = memory.reason.info as BelongingGivenInformation;
                        if (belongingGivenInformation != null)
                        {
                            if (belongingGivenInformation.owner.pawn == ownerChar.pawn && belongingGivenInformation.belonging == this)
                            {
                                memory.Destroy();
                            }
                        }
                        else
                        {
                            BelongingTakenInformation belongingTakenInformation = memory.reason.info as BelongingTakenInformation;
                            if (belongingTakenInformation != null)
                            {
                                if (belongingTakenInformation.owner.pawn == ownerChar.pawn && belongingTakenInformation.belonging == this)
                                {
                                    memory.Destroy();
                                }
                            }
                        }
                    }
                });
                if (reason != OwnerChangeReason.Inherited && !suppressMoraleRewards && !this.owner.suppressBelongingMoraleRewards && Manager<FactionManager>.Instance.IsPlayerFaction(ownerChar.faction) && !ownerChar.dead)
                {
                    new BelongingGivenInformation(ownerChar.pawn, this);
                }
            }
        }
        // Only children still holding the old owner follow; a child with its own owner keeps it.
        // Using Inherited means those children create no morale records and do not notify this
        // node back.
        if (children != null)
        {
            for (int i = 0; i < children.Count; i++)
            {
                BelongingFacet child = children[i];
                if (child.owner == oldOwner)
                {
                    child.SetOwner(owner, OwnerChangeReason.Inherited);
                }
            }
        }
        // Only the node that started the change tells its parent, so a cascade sends one
        // notification up rather than one per descendant.
        if (reason != OwnerChangeReason.Inherited)
        {
            if (parent != null)
            {
                parent.ChildOwnershipChanged();
            }
        }
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting && onOwnerChanged != null)
        {
            onOwnerChanged();
        }
    }

    public enum OwnerChangeReason
    {
        General,
        Inherited
    }

    public CharacterWant want { get; private set; }

    public void SetWant(CharacterWant want)
    {
        this.want = want;
    }

    /// <summary>
    /// Used when loading: ownership and tree links come from the save rather than from SetOwner,
    /// and only a fresh id is assigned.
    /// </summary>
    public BelongingFacet(OctSaveInitializer initializer) : base(initializer)
    {
        id = nextId++;
    }

    /// <summary>
    /// The value starts dirty so the first GetValue computes it. The belonging is registered with
    /// the manager and queued so its parent is found on the next tick.
    /// </summary>
    public BelongingFacet(Actor actor, BelongingsFacet owner) : base(actor, null)
    {
        this.id = nextId++;
        valueDirty = true;
        SetOwner(owner);
        Manager<BelongingsManager>.Instance.AddBelonging(this);
        ParentDirty();
    }

    /// <summary>
    /// A belonging saved in a destroyed state but still owned is released, with morale records
    /// suppressed; the want is always cleared on load.
    /// </summary>
    public virtual void PostLoad()
    {
        want = null;
        if (destroyed && owner != null)
        {
            SetOwner(null, OwnerChangeReason.General, true);
        }
    }

    /// <summary>
    /// Children are walked from the end because SetParent(null) removes each one from this list.
    /// Each child is queued first so it finds a new parent on the next tick.
    /// </summary>
    public override void Destroyed()
    {
        if (children != null)
        {
            for (int i = children.Count - 1; i >= 0; i--)
            {
                children[i].ParentDirty();
                children[i].SetParent(null);
            }
        }
        if (renter != null)
        {
            renter.FinishRental(this, true);
        }
        // IsInherited depends on the parent, so it is read before detaching; the owner is then
        // dropped with the same reason the ownership had.
        var wasInherited = IsInherited();
        SetParent(null);
        SetOwner(null, wasInherited ? OwnerChangeReason.Inherited : OwnerChangeReason.General);
        Manager<BelongingsManager>.Instance.RemoveBelonging(this);
        base.Destroyed();
    }

    public virtual int GetBaseValue()
    {
        return 0;
    }

    /// <summary>
    /// Default reaction when a child's ownership changes: fire this node's listeners unless the
    /// game is resetting.
    /// </summary>
    protected virtual void ChildOwnershipChanged()
    {
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting && onOwnerChanged != null)
        {
            onOwnerChanged();
        }
    }

    /// <summary>
    /// Passes the notice up until it reaches the root.
    /// </summary>
    protected virtual void OwnabilityChanged()
    {
        if (parent != null)
        {
            parent.OwnabilityChanged();
        }
    }

    /// <summary>
    /// Scales prestige against what the character already has, capped at 1.5 on the upside. With
    /// prestige 10 and 40 already held, the ratio 0.25 becomes 0.25^0.75 ≈ 0.35. For the current
    /// owner, the item's own prestige is first taken off the amount held.
    /// </summary>
    public float GetPrestigeValue(Character to, float prestige)
    {
        float prestigeHave = to.pawn.GetPrestige();
        if (owner == to.belongings)
        {
            prestigeHave -= prestige;
        }
        // The divisor is at least 1, so holding zero or negative prestige does not divide by zero.
        var value = Mathf.Min(prestige / Mathf.Max(prestigeHave, 1), 1.5f);
        // Fractions below 1 are raised to 0.75 on their magnitude and the sign is put back
        // afterwards, so a negative ratio is softened the same way as a positive one.
        var sign = Mathf.Sign(value);
        value *= sign;
        if (value < 1.0f)
        {
            value = Mathf.Pow(value, 0.75f);
        }
        value *= sign;
        return value;
    }

    /// <summary>
    /// A room at the actor's tile takes precedence over an area; with neither, the belonging
    /// becomes a root. Belongings that cannot inherit ownership keep their current parent.
    /// </summary>
    public virtual void CalculateParent()
    {
        if (!canInheritOwnership)
        {
            return;
        }
        var room = Manager<RoomManager>.Instance.GetRoomAt(actor.tilePos);
        if (room != null)
        {
            SetParent(room.belonging);
        }
        else
        {
            var area = Manager<AreaManager>.Instance.GetAreaAt(actor.tilePos);
            if (area != null)
            {
                SetParent(area.belonging);
            }
            else
            {
                SetParent(null);
            }
        }
    }

    public string GetOwnerName()
    {
        // Inherited ownership is shown by wrapping the name in asterisks, and an unowned belonging
        // shows "None".
        string ownerName = owner != null ? owner.actor.GetName() : "None";
        if (IsInherited())
        {
            ownerName = "*" + ownerName + "*";
        }
        return ownerName;
    }

    /// <summary>
    /// Each blocking condition is checked in turn. For a character-owned belonging only owner
    /// assignment is allowed ("owner" or null type); for a faction-owned one that is for rent, only
    /// "forRent" or null; for any other faction-owned one, every type.
    /// </summary>
    public virtual bool IsAssignable(string type = null)
    {
        if (!IsOwnable())
        {
            return false;
        }
        if (onlyInheritOwnership)
        {
            return false;
        }
        if (factionOwnership)
        {
            return false;
        }
        if (IsInherited())
        {
            return false;
        }
        if (ChildForRent())
        {
            return false;
        }
        if (!IsFactionOwned())
        {
            return type == "owner" || type == null;
        }
        if (forRent)
        {
            return type == "forRent" || type == null;
        }
        return true;
    }

    /// <summary>
    /// Counts as assigned when held by anyone other than a faction, or when a faction has put it up
    /// for rent.
    /// </summary>
    public virtual bool IsAssigned()
    {
        if (!IsFactionOwned())
        {
            return true;
        }
        if (forRent)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Inherited when a character owns it through a parent with the same owner, or when any
    /// ancestor at any depth is assigned.
    /// </summary>
    public bool IsInherited()
    {
        if (owner != null && owner.actor is Character && parent != null && owner == parent.owner)
        {
            return true;
        }
        var par = parent;
        while (par != null)
        {
            if (par.IsAssigned())
            {
                return true;
            }
            par = par.parent;
        }
        return false;
    }

    /// <summary>
    /// Searches all descendants, not only direct children.
    /// </summary>
    public bool ChildForRent()
    {
        if (children != null)
        {
            foreach (BelongingFacet child in children)
            {
                if (child.forRent)
                {
                    return true;
                }
                if (child.ChildForRent())
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Shows a markup as a signed percentage coloured by size: 1.3 becomes +30% in the second
    /// colour, and 0.6 becomes -40% in the fourth. Values from -25% up to +25% share the middle
    /// colour.
    /// </summary>
    private string FormatMarkup(float value, bool approximate)
    {
        value -= 1;
        string appString = approximate ? "~" : "";
        if (value > 0.5f)
        {
            return UIManager.ColorText(appString + "+" + Mathf.RoundToInt(value * 100) + "%", ManagerBehavior.Instance.preferenceColors[0]);
        }
        else if (value >= 0.25f)
        {
            return UIManager.ColorText(appString + "+" + Mathf.RoundToInt(value * 100) + "%", ManagerBehavior.Instance.preferenceColors[1]);
        }
        else if (value >= 0.0f)
        {
            return UIManager.ColorText(appString + "+" + Mathf.RoundToInt(value * 100) + "%", ManagerBehavior.Instance.preferenceColors[2]);
        }
        else if (value < -0.5f)
        {
            return UIManager.ColorText(appString + Mathf.RoundToInt(value * 100) + "%", ManagerBehavior.Instance.preferenceColors[4]);
        }
        else if (value <= -0.25f)
        {
            return UIManager.ColorText(appString + Mathf.RoundToInt(value * 100) + "%", ManagerBehavior.Instance.preferenceColors[3]);
        }
        else
        {
            return UIManager.ColorText(appString + Mathf.RoundToInt(value * 100) + "%", ManagerBehavior.Instance.preferenceColors[2]);
        }
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);
        if (IsOwnable())
        {
            // The owner choice can be edited only when assignment is allowed and the owning
            // faction is the player's. It is hidden for belongings that only inherit ownership or
            // are owned by the faction.
            visitor.VisitSharedChoiceProperty("Owner", GetOwnerName(), ChooseOwner, IsAssignable("owner") && Manager<FactionManager>.Instance.IsPlayerFaction(OwningFaction()), !onlyInheritOwnership && !factionOwnership);
            if (IsFactionOwned() && rentable && !IsInherited())
            {
                // The rent toggle stays editable while the belonging is for rent, so it can always
                // be withdrawn.
                visitor.VisitSharedToggleProperty("For Rent", forRent, SetForRent, IsAssignable("rent") || forRent);
                if (forRent)
                {
                    if (renter != null)
                    {
                        if (renter.actor is Character)
                        {
                            visitor.VisitSingleSubjectProperty("Rented By", ((Character)renter.actor).pawn);
                            visitor.VisitSingleTextProperty("Rented For", Manager<TimeManager>.Instance.TimeBetween(rentedAt, Manager<TimeManager>.Instance.seconds));
                            visitor.VisitSingleTextProperty("Rent Due", UIManager.ColorText(RentDue() + "c", ManagerBehavior.Instance.valueColor));
                        }
                    }
                    visitor.VisitSingleTextProperty("Rent", UIManager.ColorText((ActualRentPerDay()).ToString("0.##") + "c", ManagerBehavior.Instance.valueColor) + " / day");
                    // Markup slider runs from 0 to 2, and SetRentMarkup snaps each chosen value to
                    // a whole-coin rent.
                    visitor.VisitSharedSliderProperty("Markup", rentMarkup, SetRentMarkup, 0, 2, FormatMarkup, true);
                }
            }
        }
        else
        {
            // Belongings that are not ownable still show a read-only owner line when another
            // faction holds them.
            var faction = OwningFaction();
            if (faction != null && !Manager<FactionManager>.Instance.IsPlayerFaction(faction))
            {
                visitor.VisitSharedChoiceProperty("Owner", GetOwnerName(), ChooseOwner, false, true);
            }
        }
    }

    /// <summary>
    /// True when this belonging or any ancestor is for rent.
    /// </summary>
    public bool ForRentOrParentForRent()
    {
        if (forRent)
        {
            return true;
        }
        return parent != null && parent.ForRentOrParentForRent();
    }

    /// <summary>
    /// Returns the nearest renter found walking up from this node, or null when no ancestor is
    /// rented.
    /// </summary>
    public BelongingsFacet RenterOrParentRenter()
    {
        if (renter != null)
        {
            return renter;
        }
        if (parent != null)
        {
            return parent.RenterOrParentRenter();
        }
        return null;
    }

    /// <summary>
    /// A character owner yields the character's faction, and a faction owner yields itself.
    /// </summary>
    public Faction OwningFaction()
    {
        if (owner == null)
        {
            return null;
        }
        if (owner.actor is Faction)
        {
            return (Faction)owner.actor;
        }
        if (owner.actor is Character)
        {
            return ((Character)owner.actor).faction;
        }
        return null;
    }

    public void Rented(BelongingsFacet renter)
    {
        this.renter = renter;
        this.rentedAt = Manager<TimeManager>.Instance.seconds;
    }

    public void RentalFinished()
    {
        this.renter = null;
        this.rentedAt = TimeStamp.Zero;
    }

    /// <summary>
    /// Elapsed rental time expressed in days, as a fraction.
    /// </summary>
    public float RentedFor()
    {
        return ((float)(Manager<TimeManager>.Instance.seconds - rentedAt)) / TimeManager.SecondsPerDay;
    }

    /// <summary>
    /// Rent grows with total value on an exponent that rises from 0.5 toward 0.7 as the value nears
    /// 1024. A value of 1024 gives 1024^0.7 = 128; a value of 16 uses an exponent of about 0.57 and
    /// gives 5; a value of 0 gives the minimum of 1.
    /// </summary>
    public int BaseRentPerDay()
    {
        var value = GetTotalValue();
        var fraction = Mathf.Pow(Mathf.Min(((float)value) / 1024.0f, 1.0f), 1.0f / 4.0f);
        return Mathf.Max(Mathf.RoundToInt(Mathf.Pow(value, Mathf.Lerp(0.5f, 0.7f, fraction))), 1);
    }

    public int ActualRentPerDay()
    {
        return Mathf.RoundToInt(BaseRentPerDay() * rentMarkup);
    }

    /// <summary>
    /// Rent for the rental so far: 6 per day over 2.5 days comes to 15.
    /// </summary>
    public int RentDue()
    {
        return Mathf.RoundToInt(ActualRentPerDay() * RentedFor());
    }

    public bool IsFactionOwned()
    {
        return owner != null && owner.actor is Faction;
    }

    /// <summary>
    /// Marks this node and every ancestor dirty, because each ancestor's total may include this
    /// value; nothing is recomputed until GetValue is called.
    /// </summary>
    public void UpdateValue()
    {
        valueDirty = true;
        if (parent != null)
        {
            parent.UpdateValue();
        }
    }

    public virtual IPawnValuable GetValuable()
    {
        return null;
    }

    protected virtual int ComputeValue()
    {
        return 0;
    }

    public virtual string GetName()
    {
        return null;
    }

    public virtual string GetSlotText()
    {
        return null;
    }

    public virtual string GetSizeText()
    {
        return null;
    }

    public virtual Color GetIconColor()
    {
        return Color.white;
    }

    public virtual Color GetIconShadowColor()
    {
        return Color.clear;
    }

    public virtual Color GetDurabilityColor(Color defaultColor)
    {
        return defaultColor;
    }

    public virtual void ValueUpdated()
    {

    }

    /// <summary>
    /// Recomputes only when dirty, then returns the own value or, with includeChildren, the total
    /// including same-owner children.
    /// </summary>
    public int GetValue(bool includeChildren = false)
    {
        if (valueDirty)
        {
            float valuableMul = 1;
            Pawn pawn = null;
            if (owner != null)
            {
                // The owner's valuation scales the prestige modifier and the size of the change
                // that gets reported; it stays 1 for faction owners or when nothing is valuable.
                var c = (owner.actor as Character);
                if (c != null && c.pawn != null)
                {
                    pawn = c.pawn;
                    if (GetValuable() != null)
                    {
                        valuableMul = pawn.GetValuation(GetValuable(), false);
                    }
                }
            }
            int lastValue = value;
            value = ComputeValue();
            totalValue = value;
            if (children != null)
            {
                foreach (BelongingFacet child in children)
                {
                    if (child.owner == owner)
                    {
                        // Child totals are pulled recursively, which recomputes any child that is
                        // dirty.
                        totalValue += child.GetTotalValue();
                    }
                }
            }
            if (prestigeModifier != null)
            {
                prestigeModifier.SetModifier(Mathf.RoundToInt(value * valuableMul));
            }
            if (hadValue)
            {
                // After the first computation, a change for a non-inherited belonging with a
                // character owner is recorded only when its valuation-scaled size is at least 5. A
                // rise from 20 to 30 at a valuation of 1.2 gives 12 and is recorded.
                if (!IsInherited() && pawn != null)
                {
                    float valueChange = (value - lastValue) * valuableMul;
                    if (Mathf.Abs(valueChange) >= 5)
                    {
                        new BelongingChangedValueInformation(pawn, this, valueChange);
                    }
                }
            }
            else
            {
                // On the first computation the old value is treated as equal, so no change record
                // is made and ValueUpdated is not called.
                lastValue = value;
            }
            hadValue = true;
            valueDirty = false;
            if (value != lastValue)
            {
                ValueUpdated();
            }
        }
        if (includeChildren)
        {
            return totalValue;
        }
        return value;
    }

    public int GetTotalValue()
    {
        return GetValue(true);
    }

    /// <summary>
    /// With no viewer, returns the owner's prestige modifier, or 0 when there is none. For the
    /// modifier's own character the modifier is used; for others the value is scaled by their
    /// valuation, or the raw value is used when nothing is valuable.
    /// </summary>
    public int GetPrestige(Pawn to = null, bool includeChildren = false)
    {
        if (valueDirty)
        {
            GetValue();
        }
        int prestige = value;
        if (to == null)
        {
            if (prestigeModifier != null)
            {
                prestige = Mathf.RoundToInt(prestigeModifier.modifier);
            }
            else
            {
                return 0;
            }
        }
        else if (prestigeModifier != null)
        {
            if (to.character.stats == prestigeModifier.stat.facet)
            {
                prestige = Mathf.RoundToInt(prestigeModifier.modifier);
            }
            else if (GetValuable() != null)
            {
                prestige = Mathf.RoundToInt(GetValue() * to.GetValuation(GetValuable(), false));
            }
        }
        else if (GetValuable() != null)
        {
            prestige = Mathf.RoundToInt(GetValue() * to.GetValuation(GetValuable(), false));
        }
        // Totals add children that share this owner, each scored recursively for the same viewer.
        if (includeChildren && children != null)
        {
            foreach (BelongingFacet child in children)
            {
                if (child.owner == owner)
                {
                    prestige += child.GetTotalPrestige(to);
                }
            }
        }
        return prestige;
    }

    public virtual bool IsLodging()
    {
        return false;
    }

    public int GetTotalPrestige(Pawn to = null)
    {
        return GetPrestige(to, true);
    }

    public virtual Texture GetIconTexture()
    {
        return null;
    }

    public virtual string GetIconText()
    {
        return null;
    }

    /// <summary>
    /// The first call may recompute; the second reads the cached result.
    /// </summary>
    public virtual string GetIconValueText(bool includeChildren = true)
    {
        if (GetValue(includeChildren) > 0)
        {
            return GetValue(includeChildren).ToString();
        }
        return null;
    }

    public virtual string GetIconPrestigeText()
    {
        if (prestigeModifier != null)
        {
            return GetTotalPrestige().ToString();
        }
        return "";
    }

    /// <summary>
    /// Without a viewer, the owner's pawn is used. The colour reflects that pawn's valuation, with
    /// thresholds at 1.5, 1.01, 0.5 and 0.99; valuations between 0.99 and 1.01, or no valuation at
    /// all, give yellow.
    /// </summary>
    public Color GetIconPrestigeColor(Pawn to = null)
    {
        if (to == null && owner != null)
        {
            Character character = owner.actor as Character;
            if (character != null)
            {
                to = character.pawn;
            }
        }
        if (to != null)
        {
            if (GetValuable() != null)
            {
                float val = to.GetValuation(GetValuable(), false);
                if (val >= 1.5f)
                {
                    return ManagerBehavior.Instance.preferenceColors[4];
                }
                else if (val >= 1.01f)
                {
                    return ManagerBehavior.Instance.preferenceColors[3];
                }
                else if (val <= 0.5f)
                {
                    return ManagerBehavior.Instance.preferenceColors[0];
                }
                else if (val <= 0.99f)
                {
                    return ManagerBehavior.Instance.preferenceColors[1];
                }
            }
        }
        return Color.yellow;
    }

    public virtual string GetIconSlotText()
    {
        return null;
    }
}

/// <summary>
/// Holds every live belonging and a queue of belongings whose parent must be recomputed, and runs
/// the belongings list and specifications windows.
/// </summary>
public class BelongingsManager : Manager<BelongingsManager>
{
    [OctSaveIgnoreField]
    public Texture belongingsIcon;

    public TabTool belongingsTool;

    public List<BelongingFacet> belongings { get; private set; } = new List<BelongingFacet>();

    public void AddBelonging(BelongingFacet belonging)
    {
        this.belongings.Add(belonging);
    }

    public void RemoveBelonging(BelongingFacet belonging)
    {
        this.belongings.Remove(belonging);
        dirtyParents.Remove(belonging);
    }

    /// <summary>
    /// A queue without duplicates; DirtyParent skips entries already present.
    /// </summary>
    public List<BelongingFacet> dirtyParents { get; private set; } = new List<BelongingFacet>();

    public void DirtyParent(BelongingFacet belonging)
    {
        if (!dirtyParents.Contains(belonging))
        {
            dirtyParents.Add(belonging);
        }
    }

    [field: OctSaveIgnoreField]
    public UIWindowScene belongingsScene { get; private set; }
    [field: OctSaveIgnoreField]
    public UIBelongingsListWindowContents belongingsList { get; private set; }

    void ClearBelongingsList()
    {
        belongingsList = null;
    }

    [field: OctSaveIgnoreField]
    public UISpecificationsWindowContents specificationsBrowser { get; private set; }

    void ClearSpecificationBrowser()
    {
        specificationsBrowser = null;
    }

    public void SetBelongingSort(string belongingsSort)
    {
        this.belongingsSort = belongingsSort;
    }

    public bool autoJunk { get; private set; } = false;

    public int autoJunkUnder { get; private set; } = 1;

    /// <summary>
    /// Switching auto-junk on applies it straight away to the player faction's current items.
    /// </summary>
    public void SetAutoJunk(bool autoJunk)
    {
        this.autoJunk = autoJunk;
        if (autoJunk)
        {
            AutoJunk();
        }
    }

    /// <summary>
    /// AutoJunk returns without acting when auto-junk is off, so changing the threshold then only
    /// refreshes the list.
    /// </summary>
    public void SetAutoJunkUnder(int under)
    {
        this.autoJunkUnder = under;
        AutoJunk();
        if (belongingsList != null)
        {
            belongingsList.Refresh();
        }
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();
        this.belongingsTool = new TabTool(belongingsIcon, "Belongings", "Oct.Flow.Belongings", false, -700).AddActivatedCallback(ShowBelongingsList).AddDeactivatedCallback(HideBelongingsList);
    }

    /// <summary>
    /// Destroys from the end, which keeps indices valid when a destroyed belonging removes itself
    /// from this list, as BelongingFacet.Destroyed does.
    /// </summary>
    public override void ResetGame()
    {
        base.ResetGame();
        for (int i = belongings.Count - 1; i >= 0; i--)
        {
            belongings[i].Destroy();
        }
        autoJunk = false;
        autoJunkUnder = 1;
    }

    /// <summary>
    /// Opens the list only once. It shows a single selected humanoid from the player faction, or
    /// otherwise the player kingdom's ruler; the field is cleared when the window closes so it can
    /// open again.
    /// </summary>
    public void ShowBelongingsList()
    {
        if (belongingsList == null)
        {
            var window = Manager<UIManager>.Instance.PushScene<UIWindowScene>().window;
            belongingsList = window.InstanceContents<UIBelongingsListWindowContents>();
            window.onClose += ClearBelongingsList;
            bool foundCharacter = false;
            if (Manager<SelectionManager>.Instance.selected.Count == 1)
            {
                CharacterBehavior character = Manager<SelectionManager>.Instance.selected[0] as CharacterBehavior;
                if (character != null && character.character.type.genus == CharacterType.Genus.Humanoid && Manager<FactionManager>.Instance.IsPlayerFaction(character.character.faction))
                {
                    belongingsList.SetCharacter(character.character);
                    foundCharacter = true;
                }
            }
            if (!foundCharacter)
            {
                belongingsList.SetCharacter(Manager<KingdomManager>.Instance.playerKingdom.ruler.character);
            }
        }
    }

    public void HideBelongingsList()
    {
        if (belongingsList != null)
        {
            belongingsList.window.Close();
        }
    }

    /// <summary>
    /// Only one browser is open at a time; its window's close callback clears the field so another
    /// can open.
    /// </summary>
    public void ShowSpecificationsBrowser(string title, Actor actor, List<Specifications> specifications)
    {
        if (specificationsBrowser == null)
        {
            var window = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.center);
            window.onClose += ClearSpecificationBrowser;
            this.specificationsBrowser = window.InstanceContents<UISpecificationsWindowContents>();
            this.specificationsBrowser.SetTitle(title);
            this.specificationsBrowser.SetActor(actor);
            this.specificationsBrowser.SetSpecifications(specifications);
        }
    }

    public void HideSpecificationsBrowser()
    {
        if (specificationsBrowser != null)
        {
           GameObject.Destroy(specificationsBrowser.window.gameObject);
        }
    }

    /// <summary>
    /// Queues parent recalculation for every belonging that can inherit ownership and occupies the
    /// tile: outline actors by their tile set, others by their single position.
    /// </summary>
    public void DirtyParents(TilePos tile)
    {
        foreach (BelongingFacet belonging in belongings)
        {
            if (!belonging.canInheritOwnership)
            {
                continue;
            }
            OutlineActor outlineActor = belonging.actor as OutlineActor;
            if (outlineActor != null)
            {
                if (outlineActor.tileIndex.Contains(tile))
                {
                    belonging.ParentDirty();
                }
            }
            else if (belonging.actor != null && tile == belonging.actor.tilePos)
            {
                belonging.ParentDirty();
            }
        }
    }

    public void CleanBelongingParents()
    {
        // Entries are removed before CalculateParent runs. The final Clear also drops any entries
        // appended while the loop ran, since they sit above the current index.
        for (int i = dirtyParents.Count - 1; i >= 0; i--)
        {
            BelongingFacet belonging = dirtyParents[i];
            dirtyParents.RemoveAt(i);
            if (!belonging.destroyed && belonging.canInheritOwnership)
            {
                belonging.CalculateParent();
            }
        }
        dirtyParents.Clear();
    }

    /// <summary>
    /// Uses the same room-before-area rule as CalculateParent.
    /// </summary>
    public BelongingFacet GetParentAt(TilePos tilePos)
    {
        RoomActor roomActor = Manager<RoomManager>.Instance.GetRoomAt(tilePos);
        if (roomActor != null)
        {
            return roomActor.belonging;
        }
        AreaActor area = Manager<AreaManager>.Instance.GetAreaAt(tilePos);
        if (area != null)
        {
            return area.belonging;
        }
        return null;
    }

    public string belongingsSort { get; private set; } = "Slots";

    /// <summary>
    /// Each of the player faction's item belongings decides on its own whether to be junked.
    /// </summary>
    public void AutoJunk()
    {
        if (autoJunk)
        {
            var playerFaction = Manager<FactionManager>.Instance.playerFaction;
            if (playerFaction != null)
            {
                foreach (var belonging in playerFaction.belongings.belongings)
                {
                    var item = belonging as ItemBelongingFacet;
                    if (item != null)
                    {
                        item.MaybeAutoJunk();
                    }
                }
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // Pending parent changes are resolved once per tick, so many tile edits in one frame cost
        // one recalculation per belonging.
        CleanBelongingParents();
    }
}
