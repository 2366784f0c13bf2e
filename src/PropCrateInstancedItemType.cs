/*
 * Abstract crate definition: ResolveType picks one of its generated crate types at random, and
 * NewItem on the base type builds a crate of that pick.
 */
using System.Collections.Generic;
using UnityEngine;

public class PropCrateInstancedItemType : InstancedItemType
{
    public PropCrateInstancedItemType(OctDatGlobalInitializer initializer) : base(initializer) { }

    public override IItemType ResolveType(List<IItemType> fromIngredients = null, TypeResolutionScorer scorer = null)
    {
        PropCrateGeneratedItemType ret = null;
        var totalCarry = 0.0f;
        foreach (var generated in generatedTypes)
        {
            if (generated is PropCrateGeneratedItemType genType && genType.definition == this)
            {
                // Each crate type has base weight 1 times the scorer and is chosen with the same
                // weighted single pass used for meal ingredients.
                var carry = 1.0f;
                if (scorer != null)
                {
                    carry *= scorer(genType);
                }
                if (carry > 0)
                {
                    totalCarry += carry;
                    if (UnityEngine.Random.value * totalCarry <= carry)
                    {
                        ret = genType;
                    }
                }
            }
        }
        // Returns null when there are no generated crate types or the scorer rates them all at
        // zero or less. The ingredients are ignored.
        return ret;
    }

    public override bool IsConcrete()
    {
        return false;
    }

    public override Item NewItem(IItemType type)
    {
        if (type == this)
        {
            return base.NewItem(ResolveType());
        }
        return base.NewItem(type);
    }
}
