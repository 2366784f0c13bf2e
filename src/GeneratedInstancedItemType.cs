/*
 * Item type built from a list of ingredient types. Its opinion, related-type visits and
 * corpse-product checks all pass through that list. InstancedItemTypeGenerator creates it from the
 * ingredients it resolves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GeneratedInstancedItemType : GeneratedItemType, ICorpseProduct
{
    public List<IItemType> ingredients { get; private set; }

	public GeneratedInstancedItemType(ItemType definition, string name, List<IItemType> ingredients) : base(definition, name)
    {
		this.ingredients = ingredients;
	}
	
	public GeneratedInstancedItemType(OctSaveInitializer initializer) : base(initializer)
    {
	}
	
	/// <summary>
	/// Averages the pawn's opinions of each ingredient, adds a random offset, and applies the sum
	/// as a change to the pawn's stored opinion of this type. For example, ingredient opinions of 2
	/// and 4 give a change of 3 plus the offset.
	/// </summary>
	public override Opinion FormOpinion(Pawn pawn)
	{
        float feelings = 0;
        foreach (IItemType ingredient in ingredients)
        {
            feelings += pawn.GetOpinionValue(ingredient, true);
        }
        feelings /= ingredients.Count;
        feelings += OctoberMath.DistributedRandom(-.5f, .5f, 2);

        pawn.DeltaOpinionOfSubject(this, feelings, FeelingReason.None);

		return pawn.GetOpinion(this);
	}
	
	public override void VisitRelatedTypes(Action<IItemType> visitor)
	{
		base.VisitRelatedTypes(visitor);
		
		foreach (IItemType ingredient in ingredients)
        {
			visitor(ingredient);
		}
	}
    
	/// <summary>
	/// Reports the same types as VisitRelatedTypes: the base's related types, then each ingredient.
	/// </summary>
	public override void VisitIngredients(Action<IItemType> visitor) {
		base.VisitRelatedTypes(visitor);
		
		foreach (IItemType ingredient in ingredients) {
			visitor(ingredient);
		}
	}
	
	/// <summary>
	/// Recursive through nested products: true as soon as any ingredient is itself a corpse product
	/// of the given character type.
	/// </summary>
	public bool IsProductOf(CharacterType characterType)
    {
        foreach (IItemType ingredient in ingredients)
        {
            if ((ingredient as ICorpseProduct) is ICorpseProduct corpseProduct && corpseProduct.IsProductOf(characterType))
            {
                return true;
            }
        }

        return false;
    } 
}
