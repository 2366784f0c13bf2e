/*
 * Makes a character panic in proportion to its Panic stat: Score is Panic * 0.25, so Panic 40
 * scores 10. Activate and Deactivate toggle the character's panicking flag, and Execute issues a
 * PanicCommand.
 */
using UnityEngine;

public class PanicInstinct : Instinct
{
	public PanicInstinct(OctSaveInitializer initializer) : base(initializer) {}
	public PanicInstinct() {}

	public override float Score()
	{
		return Mathf.Pow(instincts.character.stats.GetStatValue("Panic") * 0.01f, 1f) * 25f;
	}

	public override void Activate()
	{
		base.Activate();

		instincts.character.SetPanicing(true);
	}

	public override void Deactivate()
	{
		base.Deactivate();
		instincts.character.SetPanicing(false);
	}

	public override NeedDeltaReason ComfortState()
	{
		return new NeedDeltaReason("Panicing", -30f);
	}

	public override void Execute()
	{
		base.Execute();

		if(command == null)
		{
			AttemptCommand(new PanicCommand(instincts.character));
		}
	}
}
