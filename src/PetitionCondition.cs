
/// <summary>
/// Script conditions that score 1 or 0 from shared petition state, a game setting or a casting
/// result. Most read the PetitionManager singleton or values stored in the script context, and
/// leave state unchanged. The trigger condition is different: scoring it attempts to start a
/// petition through the manager. It returns 1 only when that attempt produces a petition.
/// </summary>
public class TutorialEnabledOctScriptCondition : OctScriptCondition
{
	public TutorialEnabledOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		return Manager<SettingsManager>.Instance.GetGameBoolValue("Oct.Settings.Game.GuidedExperience") ? 1 : 0;
	}
}

public class TriggerPetitionOctScriptCondition : OctScriptCondition
{
	public TriggerPetitionOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public PetitionType petition;

	public override float Score(OctScriptContext context)
	{
		// TryTriggerPetition returns null when a petition is already active, when casting fails or
		// when its proc conditions fail. So a 0 here covers all of those cases, and a 1 means a
		// petition was just created.
		if (Manager<PetitionManager>.Instance.TryTriggerPetition(petition, null, context) == null)
		{
			return 0f;
		}
		return 1f;
	}
}

public class PetitionHeardOctScriptCondition : OctScriptCondition
{
	public PetitionHeardOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public PetitionType petition;

	public override float Score(OctScriptContext context)
	{
		return Manager<PetitionManager>.Instance.HasHeardType(petition) ? 1 : 0;
	}
}

public class HasNotHeardPetitionOctScriptCondition : OctScriptCondition
{
	public HasNotHeardPetitionOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public string typeKey = "type";

	public override float Score(OctScriptContext context)
	{
		// "type" is the key TryTriggerPetition and the random draw store the candidate
		// PetitionType under. A missing or non-PetitionType value scores 0 rather than passing.
		var type = context.GetValue(typeKey) as PetitionType;
		if (type == null)
		{
			return 0f;
		}
		return Manager<PetitionManager>.Instance.HasHeardType(type) ? 0 : 1;
	}
}

public class LastHeardPetitionOctScriptCondition : OctScriptCondition
{
	public LastHeardPetitionOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public string tag;

	public float days;

	public override float Score(OctScriptContext context)
	{
		// With no tag configured the condition always passes.
		if (tag == null)
		{
			return 1f;
		}
		// LastHeard returns TimeStamp.Zero for a tag never heard, so the gap is measured from
		// zero. Example: an elapsed value of 2880 gives 2880 / 24 / 60 = 2, which passes when days
		// is 2 or less.
		return (Manager<TimeManager>.Instance.seconds - Manager<PetitionManager>.Instance.LastHeard(tag)).value / 24f / 60f >=
		       days
			? 1
			: 0;
	}
}

public class PetitionCastingOctScriptCondition : OctScriptCondition
{
	public PetitionCastingOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public PetitionCasting casting;

	public override float Score(OctScriptContext context)
	{
		return casting.Cast(context) ? 1 : 0;
	}
}
