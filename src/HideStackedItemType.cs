/*
 * An abstract hide type standing for every generated creature hide. It is never concrete, and a
 * request for a new item of this type itself makes an item of one randomly chosen generated hide
 * instead.
 */
using UnityEngine;

using System.Collections.Generic;

public class HideStackedItemType : StackedItemType {
	public HideStackedItemType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	public override IItemType ResolveType(List<IItemType> fromIngredients = null, TypeResolutionScorer scorer = null) {
		HideGeneratedItemType matched = null;

		float totalWeight = 0;

		foreach(GeneratedItemType generated in generatedTypes) {
			HideGeneratedItemType resultType = generated as HideGeneratedItemType;
			//Ensure we respect the definition
			if(resultType != null && resultType.definition == this) {
				float weight = 1f;
				if(scorer != null) {
					weight *= scorer(resultType);
				}

				// This is a one-pass weighted pick: each candidate replaces the match with chance
				// weight/totalWeight. For example, weights 1, 1 and 2 end up chosen with 1/4, 1/4
				// and 1/2.
				if(weight > 0) {
					totalWeight += weight;
					if(Random.value * totalWeight <= weight) {
						matched = resultType;
					}
				}
			}
		}

		// Null when no generated hide of this definition has a positive weight.
		return matched;
	}

	public override bool IsConcrete() {
		//Can never have a concrete version of an abstract type
		return false;
	}

	public override Item NewItem(IItemType type) {
		if(type == this) {
			//Resolve type if requested
			return base.NewItem(ResolveType());
		}

		return base.NewItem(type);
	}
}
