/*
 * Asks for any completed prop in a category, optionally only when the character owns a room.
 */
using System.Collections.Generic;

public class PropCategoryWantType : WantType {
	// the prop category being requested.
	public PropCategory category { get; private set; }

	// whether or not they require being in a room, a lot of things must be outside.
	public bool requireRoom { get; private set; }

	public PropCategoryWantType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	/// <summary>
	/// Each prop of the category that already serves a want multiplies the weight by 0.1.
	/// requireRoom returns 0 when no room belonging is present.
	/// </summary>
	public override float WeighWant(CharacterWantsFacet wants, Dictionary<WantType, float> weights) {
		float weight = base.WeighWant(wants, weights);
		bool hasRoom = false;
		foreach (BelongingFacet belonging in wants.character.belongings.belongings) {
			PropBelongingFacet propBelonging;
			if ((propBelonging = (belonging as PropBelongingFacet)) != null) {
				if (propBelonging.prop.type.Is(this.category)) {
					if (belonging.want != null) {
						// means our current belongings already do this job
						weight *= 0.1f;
					}
				}
			} else if (belonging is RoomBelongingFacet) {
				hasRoom = true;
			}
		}
		if (!hasRoom && this.requireRoom) {
			return 0;
		}
		return weight;
	}
	
	/// <summary>
	/// The prop's type must sit under the category id and be fully built.
	/// </summary>
	public override bool SatisfiesWant(BelongingFacet belonging, List<BelongingFacet> belongings) {
		PropBelongingFacet propBelonging;
		if ((propBelonging = belonging as PropBelongingFacet) != null) {
			if (!propBelonging.prop.type.IsChildOf(this.category.id)) {
				return false;
			}
			if (!propBelonging.prop.buildComplete) {
				return false;
			}

			return base.SatisfiesWant(belonging, belongings);
		}
		return false;
	}

	/// <summary>
	/// Spans the lowest minValue and highest maxValue over prop types in the category; if none
	/// match, it returns false.
	/// </summary>
	public override bool CalculatePrestigeRange(CharacterWantsFacet forWants, out int min, out int max) {
		min = int.MaxValue;
		max = int.MinValue;
		foreach (PropType propType in Manager<PropManager>.Instance.types) {
			if (propType.Is(this.category)) {
				min = UnityEngine.Mathf.Min(min, UnityEngine.Mathf.RoundToInt(propType.minValue));
				max = UnityEngine.Mathf.Max(max, UnityEngine.Mathf.RoundToInt(propType.maxValue));
			}
		}
		return max > 0;
	}
}
