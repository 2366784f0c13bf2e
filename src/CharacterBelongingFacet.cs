/*
 * Makes a character ownable; whenever it gains an owner whose faction differs, the character is
 * moved into that faction.
 */
using UnityEngine;

public class CharacterBelongingFacet : BelongingFacet
{
    public Character character { get; private set; }

    public CharacterBelongingFacet(Actor actor, BelongingsFacet owner) : base(actor, owner)
    {
        this.character = actor as Character;
        this.character.SetBelonging(this);
        // Registers the facet with the character and turns off ownership inheritance for
        // characters.
        SetCanInheritOwnership(false);
    }

	public CharacterBelongingFacet(OctSaveInitializer initializer) : base(initializer)
    {
	}

	public override void PostLoad()
	{
        //Fixes parent inheriting bug in older saves
		if (canInheritOwnership)
		{
            SetCanInheritOwnership(false);
            SetParent(null);
		}
    }

    public override void Destroyed()
    {
        SetOwner(null);
        this.character.SetBelonging(null);
        base.Destroyed();
    }

    public override void SetOwner(BelongingsFacet owner, OwnerChangeReason reason = OwnerChangeReason.General, bool suppressMoraleRewards = false)
    {
        base.SetOwner(owner, reason, suppressMoraleRewards);
        // Only a new owner changes the faction; releasing a character to no owner leaves its
        // faction as it is.
        if (character != null && owner != null)
        {
            var faction = OwningFaction();
            if (faction != character.faction)
            {
                character.SetFaction(faction);
            }
        }
    }

    public override IPawnValuable GetValuable()
    {
        // Valued through the character's type, both here and in ComputeValue.
        return character.type;
    }

    protected override int ComputeValue()
    {
        return Mathf.RoundToInt(this.character.type.value);
    }

    public override string GetName()
    {
        return character.GetName();
    }

    public override Texture GetIconTexture()
    {
        return this.character.GetIcon();
    }
}
