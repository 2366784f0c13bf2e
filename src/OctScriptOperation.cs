/*
 * Defines data-configured script steps that all run against one shared OctScriptContext. Each
 * derived operation looks up objects by key in the context, acts on them or on global managers,
 * and may write results back under other keys, so a later step in a MultipleOctScriptOperation
 * list or nested script sees what an earlier step stored. Order of steps therefore matters. Most
 * steps quietly do nothing when a lookup misses or yields the wrong type, and the diplomatic and
 * ruler steps report such misses through OctScript.MaybeTrace.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class OctScriptOperation : OctDatGlobal {
	public bool debug = false;

	public OctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	/// <summary>
	/// The base does nothing; every override shown calls it first, so anything added here runs
	/// before each step's own work.
	/// </summary>
	public virtual void Execute(OctScriptContext context) { }
}

public class MultipleOctScriptOperation : OctScriptOperation {
	public List<OctScriptOperation> operations = new List<OctScriptOperation>();

	public MultipleOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		// Runs in list order with the same context, skipping null entries, so a key set by
		// operations[0] is readable by operations[1].
		foreach (OctScriptOperation operation in operations) {
			if (operation != null) {
				operation.Execute(context);
			}
		}
	}
}

public class NullOctScriptOperation : OctScriptOperation {
	public string key = null;

	public NullOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		// Stores null under the key rather than removing it, so the key stays present; ReplaceVars
		// then leaves a {key} token as written instead of trying the dotted path.
		context.SetValue(key, null);
	}
}

public class CopyOctScriptOperation : OctScriptOperation {
	public string fromKey = null;
	public string toKey = null;

	public CopyOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		// A missing fromKey still writes null to toKey; a present value is copied by reference,
		// not cloned.
		context.SetValue(toKey, context.GetValue(fromKey));
	}
}

public class SetBoolOctScriptOperation : OctScriptOperation {
	public string key;
	public bool value;

	public SetBoolOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		context.SetValue(key, value);
	}
}

public class SetFromVariableOctScriptOperation : OctScriptOperation {
	public string fromKey = null;
	public string fromVariable = null;
	public string toKey = null;

	public SetFromVariableOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		object fromObject = context.GetValue(fromKey);
		if (fromObject == null) {
			return;
		}

		// Reads the member named fromVariable through the cached reflection info, which also
		// searches base types; any missing piece leaves toKey untouched, but a member value of
		// null is still stored.
		OctTypeInfo info = Manager<OctTypeManager>.Instance.GetInfo(fromObject.GetType());
		if (info == null) {
			return;
		}

		OctTypeMemberInfo member = info.GetMember(fromVariable);
		if (member == null) {
			return;
		}

		if (toKey == null) {
			return;
		}

		context.SetValue(toKey, member.getter(fromObject));
	}
}

public class SetFromVariableFacetOctScriptOperation : OctScriptOperation {
	public string fromKey = null;
	public Type type = null;
	public string toKey = null;

	public SetFromVariableFacetOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Actor fromActor = context.GetValue(fromKey) as Actor;
		if (fromActor == null) {
			return;
		}

		// GetFacet is asked for the configured type; when the actor has no such facet, toKey keeps
		// whatever it held.
		Facet facet = fromActor.GetFacet(type);
		if (facet == null) {
			return;
		}

		if (toKey == null) {
			return;
		}

		context.SetValue(toKey, facet);
	}
}

public class SetFromPawnContextVariableOctScriptOperation : OctScriptOperation {
	public string fromKey = null;
	public string fromVariable = null;
	public string pawnKey = null;
	public string kingdomKey = null;
	public string rulerKey = null;

	public SetFromPawnContextVariableOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		object fromObject = context.GetValue(fromKey);
		if (fromObject == null) {
			return;
		}

		OctTypeInfo info = Manager<OctTypeManager>.Instance.GetInfo(fromObject.GetType());
		if (info == null) {
			return;
		}

		OctTypeMemberInfo member = info.GetMember(fromVariable);
		if (member == null) {
			return;
		}

		object memberValue = member.getter(fromObject);
		if (memberValue == null) {
			return;
		}

		// Requires the exact runtime type PawnContext, so an object of a derived type is rejected.
		if (memberValue.GetType() != typeof(PawnContext)) {
			return;
		}

		PawnContext contextValue = (PawnContext)memberValue;
		if (contextValue == null) {
			return;
		}

		// Each of the three keys is optional; a null key skips that part, while a null pawn,
		// kingdom or ruler is still written.
		if (pawnKey != null) {
			context.SetValue(pawnKey, contextValue.pawn);
		}

		if (kingdomKey != null) {
			context.SetValue(kingdomKey, contextValue.kingdom);
		}

		if (rulerKey != null) {
			context.SetValue(rulerKey, contextValue.ruler);
		}
	}
}

public class ConditionalOctScriptOperation : OctScriptOperation {
	public OctScriptCondition condition = null;
	public OctScriptOperation operation = null;

	public ConditionalOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		// The score must be strictly positive; zero or a negative score skips the operation, as
		// does a missing condition.
		if (condition != null && condition.Score(context) > 0) {
			if (operation != null) {
				operation.Execute(context);
			}
		}
	}
}

public class RenameKingdomOctScriptOperation : OctScriptOperation {
	public string key = "kingdom";

	/// <summary>
	/// Defaults to the "kingdom" key; anything there that is not a Kingdom is ignored.
	/// </summary>
	public RenameKingdomOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Kingdom kingdom = context.GetValue(key) as Kingdom;
		if (kingdom != null) {
			kingdom.GenerateName();
		}
	}
}

public class KingdomNamedOctScriptOperation : OctScriptOperation {
	public string key = "kingdom";
	public bool named = true;

	public KingdomNamedOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Kingdom kingdom = context.GetValue(key) as Kingdom;
		if (kingdom != null) {
			kingdom.SetNamed(named);
		}
	}
}

public class CrownCharacterOctScriptOperation : OctScriptOperation {
	/// <summary>
	/// Despite the "ruler" default, the stored value must be a Pawn with a character for Crown to
	/// run.
	/// </summary>
	public string key = "ruler";

	public CrownCharacterOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Pawn pawn = context.GetValue(key) as Pawn;
		if (pawn != null && pawn.character != null) {
			pawn.character.Crown();
		}
	}
}

public class OpenFlowGateOctScriptOperation : OctScriptOperation {
	public string gate;

	public OpenFlowGateOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Manager<FlowManager>.Instance.OpenGate(gate);
	}

	/// <summary>
	/// Registers the gate name with the flow manager during post-initialization, independent of
	/// whether Execute ever runs.
	/// </summary>
	public override void PostInit() {
		base.PostInit();
		Manager<FlowManager>.Instance.AddGate(gate, null);
	}
}

public class CloseFlowGateOctScriptOperation : OctScriptOperation {
	public string gate;

	public CloseFlowGateOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Manager<FlowManager>.Instance.CloseGate(gate);
	}

	/// <summary>
	/// Same registration as the open step, so either step alone makes the gate known.
	/// </summary>
	public override void PostInit() {
		base.PostInit();
		Manager<FlowManager>.Instance.AddGate(gate, null);
	}
}

public class SetFlowFlagOctScriptOperation : OctScriptOperation {
	public string flag;

	public SetFlowFlagOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Manager<FlowManager>.Instance.SetFlag(flag);
	}
}

public class ClearFlowFlagOctScriptOperation : OctScriptOperation {
	public string flag;

	public ClearFlowFlagOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Manager<FlowManager>.Instance.ClearFlag(flag);
	}
}

public class SetVisibilityOctScriptOperation : OctScriptOperation {
	public string category;
	public bool visible = true;

	public SetVisibilityOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Manager<PropManager>.Instance.SetVisibleManual(category, visible);
	}
}

public class DrawDiplomaticActionOctScriptOperation : OctScriptOperation {
	public string kingdomKey;
	public DiplomaticAction action = null;
	public string partyKey = "party";
	public string questKey = "quest";
	public bool forceDraw = true;
	public bool forceProc = true;

	public DrawDiplomaticActionOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		if (action != null) {
			Kingdom kingdom = context.GetValue(kingdomKey) as Kingdom;
			if (kingdom != null) {
				// With forceDraw set the draw score is not consulted; otherwise ScoreDraw between
				// the kingdom's ruler and the player's ruler must be positive.
				if (forceDraw || action.ScoreDraw(kingdom.ruler, Manager<KingdomManager>.Instance.playerKingdom.ruler) > 0) {
					var quest = Manager<KingdomManager>.Instance.DiplomaticAction(kingdom, action, Manager<KingdomManager>.Instance.playerKingdom, true, forceProc);
					if (quest != null) {
						// The quest is moved straight to its destination, and with forceProc its
						// heartbeat count is also set to zero.
						quest.SkipToDestination();
						if (forceProc) {
							quest.SetHeartbeats(0);
						}
						// Null partyKey or questKey skips storing that result; by default they go
						// under "party" and "quest" for later steps.
						if (partyKey != null) {
							context.SetValue(partyKey, quest.executor);
						}
						if (questKey != null) {
							context.SetValue(questKey, quest);
						}
					}
					else {
						OctScript.MaybeTrace("Failed to Issue Quest", this);
					}
				}
				else {
					OctScript.MaybeTrace("Failed to Draw", this);
				}
			}
			else {
				OctScript.MaybeTrace("No Kingdom", this);
			}
		}
		else {
			OctScript.MaybeTrace("No Action", this);
		}
	}
}

public class ImproveRelationsOctScriptOperation : OctScriptOperation {
	public string kingdomKey;

	public ImproveRelationsOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Kingdom kingdom = context.GetValue(kingdomKey) as Kingdom;
		if (kingdom != null) {
			// Adds 25 to the target ruler's opinion of the player's ruler with reason "righted";
			// the damage step below uses -10 and "wronged".
			kingdom.ruler.DeltaOpinionOfSubject(Manager<KingdomManager>.Instance.playerKingdom.ruler, 25, "righted");
		}
	}
}

public class DamageRelationsOctScriptOperation : OctScriptOperation {
	public string kingdomKey;

	public DamageRelationsOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Kingdom kingdom = context.GetValue(kingdomKey) as Kingdom;
		if (kingdom != null) {
			kingdom.ruler.DeltaOpinionOfSubject(Manager<KingdomManager>.Instance.playerKingdom.ruler, -10, "wronged");
		}
	}
}

public class EnsureWarOctScriptOperation : OctScriptOperation {
	public string fromKingdomKey;
	public string toKingdomKey;

	public EnsureWarOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Kingdom fromKingdom = context.GetValue(fromKingdomKey) as Kingdom;
		if (fromKingdom != null) {
			Kingdom toKingdom = context.GetValue(toKingdomKey) as Kingdom;
			if (toKingdom != null) {
				// Skips kingdoms for which fromKingdom.AtWar reports a war with toKingdom;
				// otherwise one war object is built from the two rulers, with fromKingdom's ruler
				// passed as both of its first two arguments, and is added to both kingdoms.
				if (!fromKingdom.AtWar(toKingdom)) {
					DeclaredWarInformation info = new DeclaredWarInformation(fromKingdom.ruler, fromKingdom.ruler, toKingdom.ruler);
					fromKingdom.AddWar(info.war);
					toKingdom.AddWar(info.war);
				}
			}
		}
	}
}

public class ExecuteScriptOctScriptOperation : OctScriptOperation {
	public OctScript script;

	public ExecuteScriptOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		// The nested script runs only on a positive score and uses this same context, so its
		// writes are visible to the steps after this one.
		if (script != null && script.Score(context) > 0) {
			script.Execute(context);
		}
	}
}

public class SetVariableOctScriptOperation : OctScriptOperation {
	public string key;
	public string variable;
	public string value;

	public SetVariableOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		object obj = context.GetValue(key);
		if (obj == null) {
			return;
		}

        OctTypeInfo info = Manager<OctTypeManager>.Instance.GetInfo(obj.GetType());
        if(info == null) {
			return;
        }

		OctTypeMemberInfo member = info.GetMember(variable);
		if (member == null) {
			return;
		}

		object setValue = null;
		// Converts the text value to the member's type using the invariant culture, so "1.5" means
		// one and a half in any locale; TimeStamp members are built from the parsed double, and
		// text that cannot convert throws from Parse or ChangeType.
		if (MemberInfoExts.MemberType(member.member) == typeof(TimeStamp)) {
			setValue = new TimeStamp(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
		} else {
			setValue = Convert.ChangeType(value, MemberInfoExts.MemberType(member.member), System.Globalization.CultureInfo.InvariantCulture);
		}

		// Writes into the looked-up object itself; the context entry is not changed.
		member.setter(obj, setValue);
	}
}

public class SetValueOctScriptOperation : OctScriptOperation {
	public string key;
	public object value;

	public SetValueOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		// The configured object is stored as is, so every run places the same instance in the
		// context.
		context.SetValue(key, value);
	}
}

public class SkipToDestinationOctScriptOperation : OctScriptOperation {
	public string partyKey;

	public SkipToDestinationOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Party party = context.GetValue(partyKey) as Party;
		if (party != null) {
			party.SkipToDestination();
		}
	}
}

public class FocusOnActorOctScriptOperation : OctScriptOperation {
	public string key;

	public FocusOnActorOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Actor actor = context.GetValue(key) as Actor;
		if (actor != null) {
			Manager<CameraManager>.Instance.FocusOn(actor.pos, true);
		}
	}
}

public class KillPlayerEnemyRulerOctScriptOperation : OctScriptOperation {
	public bool kill = false;
	public bool informPlayer = false;
	public bool informPlayerOfDeath = false;

	public KillPlayerEnemyRulerOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		if (Manager<KingdomManager>.Instance.playerKingdom != null) {
			if (Manager<KingdomManager>.Instance.playerKingdom.wars.Count > 0) {
				// Random.Range with int arguments excludes the upper bound, so with three wars the
				// index is 0, 1 or 2.
				WarInformation info = Manager<KingdomManager>.Instance.playerKingdom.wars[UnityEngine.Random.Range(0, Manager<KingdomManager>.Instance.playerKingdom.wars.Count)];
				Kingdom enemy = info.EnemyOf(Manager<KingdomManager>.Instance.playerKingdom);
				// Holds the ruler from before Die so its death information is the one reported;
				// enemy.ruler is read again after Die for the kingdom information.
				Pawn deadPawn = enemy.ruler;
				// With kill set, the first pawn in the kingdom manager's list is passed to Die;
				// otherwise null is passed.
				enemy.ruler.Die(kill ? Manager<KingdomManager>.Instance.pawns[0] : null, false);
				if (informPlayerOfDeath) {
					Manager<KingdomManager>.Instance.playerKingdom.AddInformation(deadPawn.deathInformation);
				}
				if (informPlayer) {
					Manager<KingdomManager>.Instance.playerKingdom.AddInformation(enemy.ruler.kingdomInfo);
				}
			}
			else {
				OctScript.MaybeTrace("No Wars", this);
			}
		}
		else {
			OctScript.MaybeTrace("No Player", this);
		}
	}
}

public class ClearMomentsSinceLastBreachOctScriptOperation : OctScriptOperation {
	public ClearMomentsSinceLastBreachOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		Manager<BreachManager>.Instance.ClearMomentsSinceLast();
	}
}

public class CallFunctionOctScriptOperation : OctScriptOperation {
	public string key;
	public string function;

	public CallFunctionOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer) { }

	public override void Execute(OctScriptContext context) {
		base.Execute(context);
		object obj;
		if ((obj = context.GetValue(key)) != null) {
			System.Reflection.MethodInfo info;
			// GetMethod with only a name finds public methods and throws AmbiguousMatchException
			// when the name is overloaded; since arguments are passed as null, the method must
			// take none.
			if ((info = obj.GetType().GetMethod(function)) != null) {
				info.Invoke(obj, null);
			}
		}
	}
}
