/*
 * Asks for one exact prop type, optionally only when the character owns a room.
 */
using System.Collections.Generic;

public class PropWantType : WantType {
	// the prop type being requested.
	public PropType propType { get; private set; }

	// whether or not they require being in a room, a lot of things must be outside.
	public bool requireRoom { get; private set; }

	public PropWantType(OctDatGlobalInitializer initializer) : base(initializer) {
	}

	/// <summary>
	/// Each prop of this type that already serves a want multiplies the weight by 0.1. Without a
	/// room belonging, requireRoom forces 0.
	/// </summary>
	public override float WeighWant(CharacterWantsFacet wants, Dictionary<WantType, float> weights) {
		float weight = base.WeighWant(wants, weights);
		bool hasRoom = false;
		foreach (BelongingFacet belonging in wants.character.belongings.belongings) {
			PropBelongingFacet propBelonging;
			if ((propBelonging = (belonging as PropBelongingFacet)) != null) {
				if (propBelonging.prop.type == this.propType) {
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
	/// Needs an exact type match on a completed build.
	/// </summary>
	public override bool SatisfiesWant(BelongingFacet belonging, List<BelongingFacet> belongings) {
		PropBelongingFacet propBelonging;
		if ((propBelonging = belonging as PropBelongingFacet) != null) {
			if (propBelonging.prop.type != this.propType) {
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
	/// The range comes directly from this prop type's value bounds.
	/// </summary>
	public override bool CalculatePrestigeRange(CharacterWantsFacet forWants, out int min, out int max) {
		min = UnityEngine.Mathf.RoundToInt(this.propType.minValue);
		max = UnityEngine.Mathf.RoundToInt(this.propType.maxValue);
		return max > 0;
	}
}
