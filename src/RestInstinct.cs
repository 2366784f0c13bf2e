/*
 * Makes a character rest when in pain, treating a wound, scheduled to sleep or very tired. Execute
 * issues a low-priority RestCommand when none is running.
 */
using UnityEngine;

public class RestInstinct : Instinct
{
	public RestInstinct(OctSaveInitializer initializer) : base(initializer) { }
	public RestInstinct() { }

	/// <summary>
	/// Returns 0.75 in these cases: a RestCommand that rests until healed or runs as micro, Pain at
	/// or above half of Tolerance (for example 40 against 80), or a RestVerb. It also returns 0.75
	/// for a "sleep" slot, or with no schedule when Sleep is below -50 in daylight or below -25
	/// otherwise.
	/// </summary>
	public override float Score()
	{
		var schedule = this.instincts.character.GetScheduleAt(-1);
		{
			if (this.instincts.character.commands.command is RestCommand restCommand)
			{
				if (restCommand.restUntilHealed)
				{
					return 0.75f;
				}
				else if (instincts.character.commands.micro)
				{
					return 0.75f;
				}
			}
		}

		var painStat = this.instincts.character.stats.GetStatValue("Pain");
		var toleranceStat = this.instincts.character.stats.GetStatValue("Tolerance");

		if (painStat >= toleranceStat * 0.5f) //very high pain
		{
			return 0.75f;
		}

		if(this.instincts.character.bodyVerbs.verb is RestVerb) //treating wound
		{
			return 0.75f;
		}

		if(schedule == "sleep")
		{
			return 0.75f;
		}

		if (schedule == null)
		{
			if(Manager<TimeManager>.Instance.daylight >= 0f)
			{
				if (this.instincts.character.stats.GetStatValue("Sleep") < -50f)
				{
					return 0.75f;
				}
			}
			else
			{
				if (this.instincts.character.stats.GetStatValue("Sleep") < -25f)
				{
					return 0.75f;
				}
			}
		}

		return 0f;
	}


	public override NeedDeltaReason ComfortState()
	{
		// Bed comfort scales with sleepQuality, so 0.5 gives 3. Resting without a bed gives 1.5.
		if (this.instincts.character.inBed != null)
		{
			var bonus = 6f * this.instincts.character.inBed.bedType.sleepQuality;

			return new NeedDeltaReason($"Sleeping on {this.instincts.character.inBed.GetName()}", bonus);
		}
		if (this.instincts.character.resting)
		{
			return new NeedDeltaReason("Sleeping", 1.5f);
		}
		return NeedDeltaReason.None;
	}

	public override void Execute()
	{
		base.Execute();

		// A new rest at priority -20 is attempted only when neither the current command nor this
		// instinct holds one.
		if (!(this.instincts.character.commands.command is RestCommand) && this.command == null)
		{
			var rest = new RestCommand(instincts.character, false);
			rest.SetPriority(-20f);
			this.AttemptCommand(rest);
		}
	}
}
