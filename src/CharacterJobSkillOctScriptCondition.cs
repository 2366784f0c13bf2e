public class CharacterJobSkillOctScriptCondition : OctScriptCondition
{
	public CharacterJobSkillOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Pawn pawn = context.GetValue(this.key) as Pawn;
		// Missing pawn or unknown job name scores 0 rather than failing.
		if (pawn == null)
		{
			return 0f;
		}
		Job job = Manager<CommandManager>.Instance.GetJob(this.job);
		if (job == null)
		{
			return 0f;
		}
		// The level is divided with float arithmetic, so each level adds a fraction
		// of a unit.
		if (job.levelBased)
		{
			return 0.5f + pawn.character.level / 20f;
		}
		// Otherwise scores from the job's relevant attribute, e.g. value 10 gives 0.5 + 0.5 = 1.
		float value = pawn.character.stats.GetStatValue(job.relevantAttribute);
		return 0.5f + value / 20f;
	}

	public string key;

	public string job;
}
