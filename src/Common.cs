/*
 * Scoring conditions that an OctScript evaluation calls with an OctScriptContext. Each Score reads
 * values out of the context by string key and returns a float, and 0 is the usual answer for a
 * missing value, a wrong type or a failed check. Leaf conditions test pawns, kingdoms, opinions,
 * information, items, reflected members and global tool or menu state. Highest, Not,
 * GreaterElseZero, Sum, Average, Multiply, Scale and Boost combine the scores of the child
 * conditions held in their fields. Several leaves return signed or unbounded amounts (opinion
 * values, alignment, reaction deltas, summed feeling strength), and VariableIsTypeContext also
 * writes into the context, so evaluation order over one context can matter.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Scores 1 when the pawn at key pawn1 holds an opinion of the pawn at key pawn2 at Likes strength
/// or stronger, and 0 otherwise. If either key does not resolve to a Pawn, the score is 0 rather
/// than an error.
/// </summary>
public class LikesOrLovesPawnOctScriptCondition : OctScriptCondition {
	public string pawn1;
	public string pawn2;
	public LikesOrLovesPawnOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn p1 = context.GetValue(pawn1) as Pawn;
		if(p1 == null) {
			return 0.0f;
		}
		Pawn p2 = context.GetValue(pawn2) as Pawn;
		if(p2 == null) {
			return 0.0f;
		}
		// This relies on Opinion.Strength being ordered so that stronger positive feelings compare
		// greater than Likes.
		return p1.GetOpinionStrength(p2) >= Opinion.Strength.Likes ? 1.0f : 0.0f;
	}
}
/// <summary>
/// Scores 1 when pawn1's opinion of pawn2 is at Dislikes strength or below, so Hates is included by
/// the enum order.
/// </summary>
public class DislikesOrHatesPawnOctScriptCondition : OctScriptCondition {
	public string pawn1;
	public string pawn2;
	public DislikesOrHatesPawnOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn p1 = context.GetValue(pawn1) as Pawn;
		if(p1 == null) {
			return 0.0f;
		}
		Pawn p2 = context.GetValue(pawn2) as Pawn;
		if(p2 == null) {
			return 0.0f;
		}
		return p1.GetOpinionStrength(p2) <= Opinion.Strength.Dislikes ? 1.0f : 0.0f;
	}
}
/// <summary>
/// Scores 1 only when four checks pass in order: both keys resolve to pawns, the pawn has an
/// obedience record, that record's subject is the ruler's title kingdom, and its strength reaches
/// the named level.
/// </summary>
public class ObedienceToKingdomOctScriptCondition : OctScriptCondition {
	public string pawn;
	public string ruler;
	/// <summary>
	/// Name of an Obedience.Strength member. It is parsed with the case-sensitive TryParse overload
	/// on every Score, so a misspelled or null name gives 0 instead of throwing.
	/// </summary>
	public string level;
	public ObedienceToKingdomOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn pawn = context.GetValue(this.pawn) as Pawn;
		if(pawn == null) {
			return 0.0f;
		}
		Pawn ruler = context.GetValue(this.ruler) as Pawn;
		if(ruler == null) {
			return 0.0f;
		}
		if(pawn.obedience == null) {
			return 0.0f;
		}
		if(pawn.obedience.subject != ruler.title.kingdom) {
			return 0.0f;
		}
		Obedience.Strength strength;
		// The comparison is inclusive. If level is "Loyal", a pawn whose strength is exactly Loyal
		// passes, and so does any stronger member by enum order.
		if(Enum.TryParse<Obedience.Strength>(this.level, out strength) && pawn.obedience.GetStrength() >= strength) {
			return 1.0f;
		}
		return 0.0f;
	}
}
/// <summary>
/// Scores 1 when the pawn's title type matches the PawnTitleType member named by title, compared
/// case-insensitively.
/// </summary>
public class HasTitleOctScriptCondition : OctScriptCondition {
	public string pawn;
	public string title;
	public HasTitleOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn pawn = context.GetValue(this.pawn) as Pawn;
		if(pawn == null) {
			return 0.0f;
		}
		// Any exception in this block is logged and scored 0. That covers an unknown or null title
		// name thrown by Enum.Parse, and also a pawn whose title cannot be read.
		try {
			return pawn.title.type == (PawnTitleType)Enum.Parse(typeof(PawnTitleType), this.title, true) ? 1.0f : 0.0f;
		} catch(Exception exception) {
			Debug.LogException(exception);
			return 0.0f;
		}
	}
}
/// <summary>
/// Returns the largest child score, with a floor of 0. For example, children scoring -2, 0.4 and
/// 0.7 give 0.7, while an empty list or all-negative children give 0. Every child is scored, and
/// there is no early exit.
/// </summary>
public class HighestOctScriptCondition : OctScriptCondition {
	public List<OctScriptCondition> conditions = new List<OctScriptCondition>();
	public HighestOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		float max = 0.0f;
		foreach(OctScriptCondition condition in this.conditions) {
			float score = condition.Score(context);
			if(score > max) {
				max = score;
			}
		}
		return max;
	}
}
/// <summary>
/// Inverts a child score after clamping it to 0..1. A score of 0.3 becomes 0.7, 2.5 becomes 0 and
/// -1 becomes 1. The condition field must be set before Score is called.
/// </summary>
public class NotOctScriptCondition : OctScriptCondition {
	public OctScriptCondition condition;
	public NotOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		return 1.0f - Mathf.Clamp(this.condition.Score(context), 0.0f, 1.0f);
	}
}
/// <summary>
/// Passes the child score through when it reaches the threshold, otherwise returns 0.
/// </summary>
public class GreaterElseZeroOctScriptCondition : OctScriptCondition {
	public OctScriptCondition condition;
	public float than;
	public GreaterElseZeroOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		float score = this.condition.Score(context);
		// The test is inclusive. With than = 0.5, a score of 0.5 is returned unchanged and 0.49
		// becomes 0.
		if(score >= this.than) {
			return score;
		}
		return 0.0f;
	}
}
/// <summary>
/// Adds every child score and then clamps the total to min..max.
/// </summary>
public class SumOctScriptCondition : OctScriptCondition {
	public List<OctScriptCondition> conditions = new List<OctScriptCondition>();
	/// <summary>
	/// The float extremes make clamping a no-op until min or max is configured. With min = 1, an
	/// empty list still yields 1, because the sum of 0 is clamped up.
	/// </summary>
	public float min = float.MinValue;
	public float max = float.MaxValue;
	public SumOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		float sum = 0.0f;
		foreach(OctScriptCondition condition in this.conditions) {
			sum += condition.Score(context);
		}
		return Mathf.Clamp(sum, this.min, this.max);
	}
}
/// <summary>
/// Averages the child scores and then clamps the result to min..max. For example, children scoring
/// 1, 0 and 0.5 give 0.5.
/// </summary>
public class AverageOctScriptCondition : OctScriptCondition {
	public List<OctScriptCondition> conditions = new List<OctScriptCondition>();
	public float min = float.MinValue;
	public float max = float.MaxValue;
	public AverageOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		float sum = 0.0f;
		foreach(OctScriptCondition condition in this.conditions) {
			sum += condition.Score(context);
		}
		// Division happens only with at least one child. An empty list keeps a sum of 0, which is
		// then clamped.
		if(this.conditions.Count > 0) {
			sum = sum / this.conditions.Count;
		}
		return Mathf.Clamp(sum, this.min, this.max);
	}
}
/// <summary>
/// Multiplies the child scores starting from 1, so an empty list or a list of only nulls yields 1.
/// </summary>
public class MultiplyOctScriptCondition : OctScriptCondition {
	public bool allowInversion = false;
	public List<OctScriptCondition> conditions = new List<OctScriptCondition>();
	public MultiplyOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		float mult = 1.0f;
		foreach(OctScriptCondition condition in this.conditions) {
			// Null entries are skipped and act as a factor of 1.
			if(condition == null) {
				continue;
			}
			mult *= condition.Score(context);
			// Without allowInversion, the method stops at the first running product at or below 0
			// and returns 0, so later children are not scored. For scores -1 then -2 this returns
			// 0; with allowInversion set it returns 2.
			if(!this.allowInversion && mult <= 0.0f) {
				return 0.0f;
			}
		}
		return mult;
	}
}
/// <summary>
/// Multiplies the child score by scale. A missing child scores 0.
/// </summary>
public class ScaleOctScriptCondition : OctScriptCondition {
	public OctScriptCondition condition;
	public float scale = 1.0f;
	public ScaleOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		if(this.condition == null) {
			return 0.0f;
		}
		return this.scale * this.condition.Score(context);
	}
}
/// <summary>
/// Returns 1 plus the scaled child score, which makes it suited as a factor inside Multiply. A
/// child at 0 gives a neutral 1, and scale 0.5 with a child at 0.4 gives 1.2.
/// </summary>
public class BoostOctScriptCondition : OctScriptCondition {
	public OctScriptCondition condition;
	public float scale = 1.0f;
	public BoostOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		// A missing child gives 0, not the neutral 1. Inside a Multiply without allowInversion,
		// that zeroes the whole product.
		if(this.condition == null) {
			return 0.0f;
		}
		return 1.0f + (this.scale * this.condition.Score(context));
	}
}
/// <summary>
/// Scores 1 when the context value at key is an instance of type.
/// </summary>
public class ContextIsTypeOctScriptCondition : OctScriptCondition {
	public string key;
	public Type type;
	public ContextIsTypeOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object gotten = context.GetValue(this.key);
		if(gotten == null) {
			return 0.0f;
		}
		Type type = gotten.GetType();
		// IsAssignableFrom accepts the exact type, subclasses and interface implementers. The type
		// field must be set before Score is called.
		if(!this.type.IsAssignableFrom(type)) {
			return 0.0f;
		}
		return 1.0f;
	}
}
/// <summary>
/// Compares a context value against a fixed float using the chosen comparison operator.
/// </summary>
public class ContextComparisonOctScriptCondition : OctScriptCondition {
	public string key;
	public float value;
	public OctScriptComparison comparison = OctScriptComparison.Equal;
	public ContextComparisonOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	public override float Score(OctScriptContext context) {
		object fetched = context.GetValue(this.key);
		// Only a boxed float matches this test; a stored int or double is not converted and scores
		// 0.
		if(fetched is float) {
			float res = (float)fetched;
			// Each case returns 1 on success and otherwise breaks out to the final 0. A comparison
			// value without a case here also ends at 0.
			switch(this.comparison) {
				case OctScriptComparison.Less: {
					if(res < this.value) {
						return 1.0f;
					}
				}
				break;
				case OctScriptComparison.LessOrEqual: {
					if(res <= this.value) {
						return 1.0f;
					}
				}
				break;
				case OctScriptComparison.Equal: {
					// Equal is an exact float comparison, so 0.1f + 0.2f stored in the context may
					// not equal a configured 0.3.
					if(res == this.value) {
						return 1.0f;
					}
				}
				break;
				case OctScriptComparison.Greater: {
					if(res > this.value) {
						return 1.0f;
					}
				}
				break;
				case OctScriptComparison.GreaterOrEqual: {
					if(res >= this.value) {
						return 1.0f;
					}
				}
				break;
			}
		}
		return 0.0f;
	}
}
/// <summary>
/// Scores 1 when the value at key, or the type of an Item found there, is included in the
/// configured category.
/// </summary>
public class IsItemCategoryOctScriptCondition : OctScriptCondition {
	public string key;
	public ItemCategory category;
	public IsItemCategoryOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object item = context.GetValue(this.key);
		if(item == null) {
			return 0.0f;
		}
		if(this.category == null) {
			return 0f;
		}
		IItemType type = null;
		Item singleItem;
		// The value may be an Item, whose type is read, or an IItemType directly. Anything else
		// leaves type null and scores 0.
		if((singleItem = item as Item) != null) {
			type = singleItem.type;
		} else {
			type = item as IItemType;
		}
		if(type != null) {
			return this.category.Includes(type) ? 1.0f : 0.0f;
		}
		return 0.0f;
	}
}
/// <summary>
/// Like IsItemCategory, but tests the item type against an IItemFilter.
/// </summary>
public class PassesItemFilterOctScriptCondition : OctScriptCondition {
	public string key;
	public IItemFilter filter;
	public PassesItemFilterOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object item = context.GetValue(this.key);
		if(item == null) {
			return 0.0f;
		}
		if(this.filter == null) {
			return 0f;
		}
		IItemType type = null;
		Item singleItem;
		if((singleItem = item as Item) != null) {
			type = singleItem.type;
		} else {
			type = item as IItemType;
		}
		// Unlike IsItemCategory, a null type reaches filter.Includes here when the value is
		// neither an Item nor an IItemType, so the filter's own handling of null decides the
		// score.
		return this.filter.Includes(type) ? 1.0f : 0.0f;
	}
}
/// <summary>
/// Delegates to the context value's own IsDefectiveNoun, passing the whole context. Values that do
/// not implement IGrammarIsDefectiveNoun score 0.
/// </summary>
public class IsDefectiveNounOctScriptCondition : OctScriptCondition {
	public string key;
	public IsDefectiveNounOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		IGrammarIsDefectiveNoun defect;
		if((defect = context.GetValue(this.key) as IGrammarIsDefectiveNoun) == null) {
			return 0.0f;
		}
		return defect.IsDefectiveNoun(context) ? 1.0f : 0.0f;
	}
}
/// <summary>
/// Base for conditions that test one member, named by variable, of the object stored at key.
/// </summary>
public abstract class VariableOctScriptCondition : OctScriptCondition {
	public string key;
	public string variable;
	public VariableOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	/// <summary>
	/// Looks up the object's runtime type in OctTypeManager, finds the named member and calls its
	/// getter. A missing object, type info or member all return null, just as a member whose value
	/// is null does, so subclasses cannot tell these apart.
	/// </summary>
	public object ResolveVariable(OctScriptContext context) {
		object gotten = context.GetValue(this.key);
		if(gotten == null) {
			return null;
		}
		OctTypeInfo info = Manager<OctTypeManager>.Instance.GetInfo(gotten.GetType());
		if(info == null) {
			return null;
		}
		OctTypeMemberInfo member = info.GetMember(this.variable);
		if(member == null) {
			return null;
		}
		return member.getter(gotten);
	}
}
/// <summary>
/// Scores 1 when the resolved member equals value after conversion to the member's runtime type.
/// </summary>
public class VariableEqualsOctScriptCondition : VariableOctScriptCondition {
	public string value;
	public VariableEqualsOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object variable = this.ResolveVariable(context);
		if(variable == null) {
			return 0.0f;
		}
		// The conversion uses the invariant culture, so "1.5" becomes 1.5f whatever the machine
		// locale. Unlike EqualsValue, enums are not parsed by name here, and this method has no
		// handler for a failed conversion.
		return variable.Equals(Convert.ChangeType(this.value, variable.GetType(), CultureInfo.InvariantCulture)) ? 1.0f : 0.0f;
	}
}
/// <summary>
/// Scores 1 when the resolved member equals another context value.
/// </summary>
public class VariableEqualsContextOctScriptCondition : VariableOctScriptCondition {
	public string valueKey;
	public VariableEqualsContextOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object variable = this.ResolveVariable(context);
		if(variable == null) {
			return 0.0f;
		}
		object other = context.GetValue(this.valueKey);
		if(other == null) {
			return 0.0f;
		}
		// This uses the member's Equals override, so boxed values compare by value. A boxed int 3
		// equals another boxed int 3, but not a float 3f.
		return variable.Equals(other) ? 1.0f : 0.0f;
	}
}
/// <summary>
/// Scores 1 when the resolved member is assignable to type, and can also publish that member into
/// the context.
/// </summary>
public class VariableIsTypeContextOctScriptCondition : VariableOctScriptCondition {
	public Type type;
	public string destinationKey;
	public VariableIsTypeContextOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object variable = this.ResolveVariable(context);
		if(variable == null) {
			return 0.0f;
		}
		if(this.type.IsAssignableFrom(variable.GetType())) {
			// On a match, the member value is stored under destinationKey, where conditions scored
			// later against the same context can read it. A Multiply that stops early, or a failed
			// type test, leaves the key unwritten.
			if(this.destinationKey != null) {
				context.SetValue(this.destinationKey, variable);
			}
			return 1.0f;
		}
		return 0.0f;
	}
}
/// <summary>
/// Scores 1 when the object at key has a member literally named "destroyed" whose getter returns
/// true.
/// </summary>
public class DestroyedOctScriptCondition : OctScriptCondition {
	public string key;
	public DestroyedOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object gotten = context.GetValue(this.key);
		if(gotten == null) {
			return 0.0f;
		}
		OctTypeInfo info = Manager<OctTypeManager>.Instance.GetInfo(gotten.GetType());
		if(info == null) {
			return 0.0f;
		}
		OctTypeMemberInfo member = info.GetMember("destroyed");
		if(member == null) {
			return 0.0f;
		}
		// The getter result is unboxed as bool, so the member must yield a bool for types that
		// expose it.
		return (bool)member.getter(gotten) ? 1.0f : 0.0f;
	}
}
/// <summary>
/// Scores 1 only when the object at key exists, has the named member and that member's value is
/// null.
/// </summary>
public class VariableNullOctScriptCondition : OctScriptCondition {
	public string key;
	public string variable;
	public VariableNullOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	/// <summary>
	/// This does not use ResolveVariable, which also returns null for a missing object or member.
	/// Here those cases score 0, and only a real null member value scores 1.
	/// </summary>
	public override float Score(OctScriptContext context) {
		object gotten = context.GetValue(this.key);
		if(gotten == null) {
			return 0.0f;
		}
		OctTypeInfo info = Manager<OctTypeManager>.Instance.GetInfo(gotten.GetType());
		if(info == null) {
			return 0.0f;
		}
		OctTypeMemberInfo member = info.GetMember(this.variable);
		if(member == null) {
			return 0.0f;
		}
		return member.getter(gotten) == null ? 1.0f : 0.0f;
	}
}
/// <summary>
/// Scores 1 when the named member of the object at key is an enumerable that holds the context
/// value at valueKey.
/// </summary>
public class VariableContainsContextOctScriptCondition : OctScriptCondition {
	public string key;
	public string variable;
	public string valueKey;
	public VariableContainsContextOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object gotten = context.GetValue(this.key);
		if(gotten == null) {
			return 0.0f;
		}
		object other = context.GetValue(this.valueKey);
		if(other == null) {
			return 0.0f;
		}
		OctTypeInfo info = Manager<OctTypeManager>.Instance.GetInfo(gotten.GetType());
		if(info == null) {
			return 0.0f;
		}
		OctTypeMemberInfo member = info.GetMember(this.variable);
		if(member == null) {
			return 0.0f;
		}
		System.Collections.IEnumerable enumerable;
		if((enumerable = member.getter(gotten) as System.Collections.IEnumerable) == null) {
			return 0.0f;
		}
		foreach(object value in enumerable) {
			// The == operator on object is reference identity. Two separately boxed equal numbers
			// do not match, while the same object instance does.
			if(value == other) {
				return 1.0f;
			}
		}
		return 0.0f;
	}
}
/// <summary>
/// Scores 1 when the named member holds a PawnContext that satisfies every constraint whose key is
/// set. With no keys set and wanderer false, any PawnContext passes.
/// </summary>
public class PawnContextOctScriptCondition : OctScriptCondition {
	public string key;
	public string variable;
	public string pawnKey = null;
	public string kingdomKey = null;
	public string rulerKey = null;
	public bool wanderer = false;
	public PawnContextOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object gotten = context.GetValue(this.key);
		if(gotten == null) {
			return 0.0f;
		}
		OctTypeInfo info = Manager<OctTypeManager>.Instance.GetInfo(gotten.GetType());
		if(info == null) {
			return 0.0f;
		}
		OctTypeMemberInfo member = info.GetMember(this.variable);
		if(member == null) {
			return 0.0f;
		}
		object value = member.getter(gotten);
		if(value == null) {
			return 0.0f;
		}
		// An exact type comparison is used, so a subclass of PawnContext scores 0.
		if(value.GetType() != typeof(PawnContext)) {
			return 0.0f;
		}
		PawnContext context2 = (PawnContext)value;
		if(context2 == null) {
			return 0.0f;
		}
		// Each of the pawn, kingdom and ruler constraints needs its context key to resolve to the
		// right type and to be the same object as the corresponding PawnContext field.
		if(this.pawnKey != null) {
			Pawn pawn = context.GetValue(this.pawnKey) as Pawn;
			if(pawn == null) {
				return 0.0f;
			}
			if(context2.pawn != pawn) {
				return 0.0f;
			}
		}
		if(this.kingdomKey != null) {
			Kingdom kingdom = context.GetValue(this.kingdomKey) as Kingdom;
			if(kingdom == null) {
				return 0.0f;
			}
			if(context2.kingdom != kingdom) {
				return 0.0f;
			}
		}
		if(this.rulerKey != null) {
			Pawn ruler = context.GetValue(this.rulerKey) as Pawn;
			if(ruler == null) {
				return 0.0f;
			}
			if(context2.ruler != ruler) {
				return 0.0f;
			}
		}
		// Wanderer requires that no kingdom is recorded. Combined with a kingdomKey, which
		// requires a matching non-null kingdom, the score can never be 1.
		if(this.wanderer) {
			if(context2.kingdom != null) {
				return 0.0f;
			}
		}
		return 1.0f;
	}
}
/// <summary>
/// Scores 1 when the Kingdom at kingdomKey has a ruler whose character is not dead. A missing
/// kingdom or a missing ruler scores 0.
/// </summary>
public class HasLivingRulerOctScriptCondition : OctScriptCondition {
	public string kingdomKey = "kingdom";
	public HasLivingRulerOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Kingdom kingdom;
		if((kingdom = context.GetValue(this.kingdomKey) as Kingdom) == null) {
			return 0.0f;
		}
		if(kingdom.ruler == null) {
			return 0.0f;
		}
		return kingdom.ruler.character.dead ? 0.0f : 1.0f;
	}
}
/// <summary>
/// Scores 1 when the Pawn at pawnKey is alive. Only that pawn's character is checked; no ruler
/// relation is examined.
/// </summary>
public class PawnLivingRulerOctScriptCondition : OctScriptCondition {
	public string pawnKey = "pawn";
	public PawnLivingRulerOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn pawn;
		if((pawn = context.GetValue(this.pawnKey) as Pawn) == null) {
			return 0.0f;
		}
		return pawn.character.dead ? 0.0f : 1.0f;
	}
}
/// <summary>
/// Returns the signed opinion value of the pawn at pawnKey toward the configured subject, negated
/// when flip is set. A missing pawn or opinion gives 0.
/// </summary>
public class PawnOpinionOctScriptCondition : OctScriptCondition {
	public bool flip;
	public string pawnKey = "pawn";
	public bool clamp = true;
	/// <summary>
	/// A fixed subject set on the condition itself, not read from the context.
	/// </summary>
	public ISubject subject;
	public PawnOpinionOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn target = context.GetValue(this.pawnKey) as Pawn;
		if(target == null) {
			return 0f;
		}
		Opinion opinion = target.GetOpinion(this.subject);
		if(opinion == null) {
			return 0f;
		}
		// clamp is passed through to Opinion.GetValue, which decides the range of the result.
		return opinion.GetValue(this.clamp) * (this.flip ? -1 : 1);
	}
}
/// <summary>
/// Returns the positive part of the opinion change that the information would cause in the pawn
/// about the subject.
/// </summary>
public class PositiveInformationReactionOctScriptCondition : OctScriptCondition {
	public string key;
	public string pawnKey;
	public string subjectKey;
	public PositiveInformationReactionOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Information information;
		if((information = context.GetValue(this.key) as Information) == null) {
			return 0.0f;
		}
		Pawn pawn;
		if((pawn = context.GetValue(this.pawnKey) as Pawn) == null) {
			return 0.0f;
		}
		ISubject subject;
		if((subject = context.GetValue(this.subjectKey) as ISubject) == null) {
			return 0f;
		}
		// Negative deltas are floored at 0. A delta of +3 gives 3, and a delta of -2 gives 0.
		return Mathf.Max(information.GetInitialReaction(pawn, subject).deltaOpinion, 0.0f);
	}
}
/// <summary>
/// Reuses the same three context keys and returns the magnitude of a negative change instead. A
/// delta of -2 gives 2, and +3 gives 0.
/// </summary>
public class NegativeInformationReactionOctScriptCondition : PositiveInformationReactionOctScriptCondition {
	public NegativeInformationReactionOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Information information;
		if((information = context.GetValue(this.key) as Information) == null) {
			return 0.0f;
		}
		Pawn pawn;
		if((pawn = context.GetValue(this.pawnKey) as Pawn) == null) {
			return 0.0f;
		}
		ISubject subject;
		if((subject = context.GetValue(this.subjectKey) as ISubject) == null) {
			return 0f;
		}
		return Mathf.Max(-information.GetInitialReaction(pawn, subject).deltaOpinion, 0.0f);
	}
}
/// <summary>
/// Scores 1 when the context value at key is null.
/// </summary>
public class NullOctScriptCondition : OctScriptCondition {
	public string key;
	public NullOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		return context.GetValue(this.key) == null ? 1 : 0;
	}
}
public class NotNullOctScriptCondition : OctScriptCondition {
	public string key;
	public NotNullOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		return context.GetValue(this.key) == null ? 0 : 1;
	}
}
/// <summary>
/// Compares two context values with ==, which on object is reference identity. Both null gives 1,
/// and two separately boxed equal numbers give 0.
/// </summary>
public class EqualOctScriptCondition : OctScriptCondition {
	public string key1;
	public string key2;
	public EqualOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		return context.GetValue(this.key1) == context.GetValue(this.key2) ? 1 : 0;
	}
}
/// <summary>
/// The exact inverse of Equal, including its reference comparison.
/// </summary>
public class NotEqualOctScriptCondition : OctScriptCondition {
	public string key1;
	public string key2;
	public NotEqualOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		return context.GetValue(this.key1) == context.GetValue(this.key2) ? 0 : 1;
	}
}
/// <summary>
/// Scores 1 when the context value equals a configured string converted to that value's type. A
/// null value gives 0.
/// </summary>
public class EqualsValueOctScriptCondition : OctScriptCondition {
	public string key;
	public string value;
	public EqualsValueOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object value = context.GetValue(this.key);
		if(value == null) {
			return 0f;
		}
		// Enums are matched by member name, ignoring case, and an unknown name gives 0. Other
		// types go through ChangeType with the invariant culture, so "0.5" always reads as one
		// half.
		if(value.GetType().IsEnum) {
			try {
				return value.Equals(Enum.Parse(value.GetType(), this.value, true)) ? 1 : 0;
			} catch(Exception) {
				return 0;
			}
		} else {
			return value.Equals(Convert.ChangeType(this.value, value.GetType(), CultureInfo.InvariantCulture)) ? 1 : 0;
		}
	}
}
public class DoesNotEqualValueOctScriptCondition : OctScriptCondition {
	public string key;
	public string value;
	public DoesNotEqualValueOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		object value = context.GetValue(this.key);
		if(value == null) {
			return 0f;
		}
		// Enums are parsed by name as in EqualsValue. A null value scores 0, not 1, so this is not
		// the exact inverse of EqualsValue.
		if(value.GetType().IsEnum) {
			try {
				// An unknown enum name scores 0, so an unparseable name does not count as "not
				// equal".
				return value.Equals(Enum.Parse(value.GetType(), this.value, true)) ? 0 : 1;
			} catch(Exception) {
				return 0;
			}
		}
		return value.Equals(Convert.ChangeType(this.value, value.GetType(), CultureInfo.InvariantCulture)) ? 0 : 1;
	}
}
/// <summary>
/// Scores 1 when the list at listKey contains the value at key, using default equality.
/// </summary>
public class ListContainsOctScriptCondition : OctScriptCondition {
	public string listKey;
	public string key;
	public ListContainsOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		// The cast succeeds for collections of reference types through IEnumerable covariance,
		// such as a List<Pawn>. A List<int> or List<float> fails the cast and scores 0.
		IEnumerable<object> list = context.GetValue(this.listKey) as IEnumerable<object>;
		if(list == null) {
			return 0f;
		}
		return list.Contains<object>(context.GetValue(this.key)) ? 1 : 0;
	}
}
/// <summary>
/// Inverse of ListContains for an actual list. If listKey does not hold such a list, the score is
/// still 0.
/// </summary>
public class ListDoesNotContainOctScriptCondition : OctScriptCondition {
	public string listKey;
	public string key;
	public ListDoesNotContainOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		IEnumerable<object> list = context.GetValue(this.listKey) as IEnumerable<object>;
		if(list == null) {
			return 0f;
		}
		return list.Contains<object>(context.GetValue(this.key)) ? 0 : 1;
	}
}
/// <summary>
/// Scores 1 when the information at informationKey includes the subject at subjectKey.
/// </summary>
public class IsSubjectOfInformationOctScriptCondition : OctScriptCondition {
	public string informationKey = "information";
	public string subjectKey = "subject";
	public IsSubjectOfInformationOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Information information = context.GetValue(this.informationKey) as Information;
		if(information == null) {
			return 0f;
		}
		ISubject subject = context.GetValue(this.subjectKey) as ISubject;
		if(subject == null) {
			return 0f;
		}
		return information.IncludesSubject(subject) ? 1 : 0;
	}
}
/// <summary>
/// Orders information by id. A larger id counts as after, and equal ids score 0 both here and in
/// InformationBefore.
/// </summary>
public class InformationAfterOctScriptCondition : OctScriptCondition {
	public string afterKey;
	public string informationKey = "information";
	public InformationAfterOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Information information = context.GetValue(this.informationKey) as Information;
		if(information == null) {
			return 0f;
		}
		Information after = context.GetValue(this.afterKey) as Information;
		if(after == null) {
			return 0f;
		}
		return information.id > after.id ? 1 : 0;
	}
}
public class InformationBeforeOctScriptCondition : OctScriptCondition {
	public string beforeKey;
	public string informationKey = "information";
	public InformationBeforeOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Information information = context.GetValue(this.informationKey) as Information;
		if(information == null) {
			return 0f;
		}
		Information before = context.GetValue(this.beforeKey) as Information;
		if(before == null) {
			return 0f;
		}
		return information.id < before.id ? 1 : 0;
	}
}
/// <summary>
/// Returns the magnitude of the numeric value of an OpinionInformation's strength, so the sign is
/// dropped. A strength whose value is -0.5 scores 0.5.
/// </summary>
public class OpinionOctScriptCondition : OctScriptCondition {
	public string key = "information";
	public OpinionOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		OpinionInformation information = context.GetValue(key) as OpinionInformation;
		if(information == null) {
			return 0f;
		}
		return Mathf.Abs(Opinion.ToValue(information.strength));
	}
}
/// <summary>
/// Scores 1 only when the pawn's opinion of the subject is exactly the configured strength, not at
/// least that strength.
/// </summary>
public class OpinionStrengthOctScriptCondition : OctScriptCondition {
	public string pawnKey = "pawn";
	public string subjectKey = "subject";
	public Opinion.Strength strength = Opinion.Strength.NoOpinion;
	public OpinionStrengthOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn pawn;
		if((pawn = context.GetValue(this.pawnKey) as Pawn) != null) {
			ISubject subject;
			if((subject = context.GetValue(this.subjectKey) as ISubject) != null) {
				Opinion opinion;
				// A pawn with no opinion object scores 0, even when the configured strength is
				// NoOpinion.
				if((opinion = pawn.GetOpinion(subject)) != null) {
					if(opinion.GetStrength() != this.strength) {
						return 0f;
					}
					return 1f;
				}
				return 0f;
			}
		}
		return 0f;
	}
}
/// <summary>
/// Returns the pawn's opinion value toward the fixed subject, with false passed as the second
/// argument, multiplied by direction. A direction of -1 flips the sign.
/// </summary>
public class PawnOpinionDotOctScriptCondition : OctScriptCondition {
	public ISubject subject;
	public string pawnKey = "pawn";
	public float direction = 1f;
	public PawnOpinionDotOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn pawn;
		if((pawn = context.GetValue(this.pawnKey) as Pawn) != null) {
			return pawn.GetOpinionValue(this.subject, false) * this.direction;
		}
		return 0f;
	}
}
/// <summary>
/// Returns the pawn's alignment multiplied by direction. A missing pawn gives 0.
/// </summary>
public class PawnAlignmentDotOctScriptCondition : OctScriptCondition {
	public string pawnKey = "pawn";
	public float direction = 1f;
	public PawnAlignmentDotOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn pawn;
		if((pawn = context.GetValue(this.pawnKey) as Pawn) != null) {
			return pawn.alignment * this.direction;
		}
		return 0f;
	}
}
/// <summary>
/// Has no Score override of its own, so its scoring is whatever OctScriptCondition provides.
/// </summary>
public class SelectedOctScriptCondition : OctScriptCondition {
	public string key;
	public SelectedOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
}
/// <summary>
/// Sums the absolute deltas of the pawn's short-term feeling memories caused by the given
/// information. The pawn is read from "subject" by default.
/// </summary>
public class FeelingStrengthOctScriptCondition : OctScriptCondition {
	public string pawnKey = "subject";
	public string informationKey = "information";
	public FeelingStrengthOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Pawn pawn;
		if((pawn = context.GetValue(this.pawnKey) as Pawn) == null) {
			return 0f;
		}
		Information information;
		if((information = context.GetValue(this.informationKey) as Information) == null) {
			return 0f;
		}
		float sum = 0.0f;
		// Every short-term memory is visited, and only FeelingMemory entries whose reason is this
		// information count. Deltas of +2 and -3 give 5, and the total is not bounded.
		pawn.VisitShortTermMemories((memory) => {
			FeelingMemory mem = memory as FeelingMemory;
			if(mem != null && mem.reason == information) {
				sum += Mathf.Abs(mem.delta);
			}
		});
		return sum;
	}
}
/// <summary>
/// Scores 1 when the information is not excluded by the filter stored in the context.
/// </summary>
public class IsUnfilteredInformationOctScriptCondition : OctScriptCondition {
	public string informationKey = "information";
	public string filterKey = "recentFilter";
	public IsUnfilteredInformationOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Information information = context.GetValue(this.informationKey) as Information;
		if(information == null) {
			return 0f;
		}
		InformationFilter filter = context.GetValue(this.filterKey) as InformationFilter;
		// With no filter in the context, nothing is filtered out, so the information scores 1.
		if(filter == null) {
			return 1f;
		}
		// The filter returns true for information it excludes, which scores 0.
		return filter(information) ? 0 : 1;
	}
}
/// <summary>
/// Scores 1 when the information appears in the enumerable pool stored at poolKey, using default
/// equality.
/// </summary>
public class IsInPoolInformationOctScriptCondition : OctScriptCondition {
	public string informationKey = "information";
	public string poolKey = "informationPool";
	public IsInPoolInformationOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Information information = context.GetValue(this.informationKey) as Information;
		if(information == null) {
			return 0f;
		}
		IEnumerable<Information> pool = context.GetValue(this.poolKey) as IEnumerable<Information>;
		if(pool == null) {
			return 0f;
		}
		return pool.Contains(information) ? 1f : 0f;
	}
}
/// <summary>
/// Scores 1 when at least one detail of the information is in the pool and not excluded by the
/// filter.
/// </summary>
public class HasUnfilteredAvailableDetailInformationOctScriptCondition : OctScriptCondition {
	public string informationKey = "information";
	public string filterKey = "recentFilter";
	public string poolKey = "informationPool";
	public HasUnfilteredAvailableDetailInformationOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		Information information = context.GetValue(this.informationKey) as Information;
		if(information == null) {
			return 0f;
		}
		IEnumerable<Information> pool = context.GetValue(this.poolKey) as IEnumerable<Information>;
		if(pool == null) {
			return 0f;
		}
		InformationFilter filter = context.GetValue(this.filterKey) as InformationFilter;
		// Unlike IsUnfilteredInformation, a missing filter here scores 0 instead of 1.
		if(filter == null) {
			return 0f;
		}
		bool available = false;
		// Every detail is visited, and the pool is searched once per detail. The flag only ever
		// goes from false to true.
		information.VisitDetails((Information detail) => {
			if(pool.Contains(detail)) {
				if(filter == null) {
					available = true;
				} else if(!filter(detail)) {
					available = true;
				}
			}
		});
		return available ? 1 : 0;
	}
}
/// <summary>
/// Ignores the context and scores 1 when the global ToolsManager has a tool under toolKey that
/// reports itself active.
/// </summary>
public class ToolActiveOctScriptCondition : OctScriptCondition {
	public string toolKey;
	public ToolActiveOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		BaseTool tool = Manager<ToolsManager>.Instance.GetTool(this.toolKey);
		if(tool == null) {
			return 0.0f;
		}
		if(!tool.IsActive()) {
			return 0f;
		}
		return 1f;
	}
}
/// <summary>
/// Scores 1 when the active TabTool's current entry, or any of its ancestors, has a globalKey equal
/// to entryKey.
/// </summary>
public class ToolTabEntryActiveOctScriptCondition : OctScriptCondition {
	public string entryKey;
	public ToolTabEntryActiveOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		bool active = false;
		// The walk climbs through parent links and stops at the first match or at the root entry.
		// String == compares text, not identity.
		void CheckEntry(TabToolEntry entry) {
			if(entry.globalKey == this.entryKey) {
				active = true;
			} else if(entry.parent != null) {
				CheckEntry(entry.parent);
			}
		};
		TabTool tool;
		// Only a TabTool directly under the tools root is checked. Any other active child, or no
		// active entry, leaves active false and scores 0.
		if((tool = Manager<ToolsManager>.Instance.root.activeChild as TabTool) != null) {
			if(tool.activeEntry != null) {
				CheckEntry(tool.activeEntry);
			}
		}
		if(!active) {
			return 0.0f;
		}
		return 1f;
	}
}
/// <summary>
/// Ignores the context and scores 1 while the global PropManager holds a visibility menu.
/// </summary>
public class VisibilityMenuActiveOctScriptCondition : OctScriptCondition {
	public VisibilityMenuActiveOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) {

	}
	public override float Score(OctScriptContext context) {
		return Manager<PropManager>.Instance.visibilityMenu != null ? 1f : 0f;
	}
}
