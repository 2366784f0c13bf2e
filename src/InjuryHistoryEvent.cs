/// <summary>
/// Logs a character sustaining or recovering from an injury and records the character as an actor.
/// The sustained flag picks between "sustained a &lt;injury&gt;" and "&lt;link&gt;'s &lt;injury&gt;
/// healed" after the timestamp.
/// </summary>
public class InjuryHistoryEvent : HistoryEntry
{
	private Character damagee;
	private CharacterInjuryType injury;
	private bool sustained;

	public InjuryHistoryEvent (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public InjuryHistoryEvent(Character damagee, CharacterInjuryType injury, bool sustained)
	{
		this.damagee = damagee;
		this.actors.Add (this.damagee);
		this.injury = injury;
		this.sustained = sustained;
	}

	public override string ToString ()
	{
		if (this.sustained) {
			return this.DatePrefix() + " " + UIManager.CharacterLink(this.damagee) + " sustained a " + this.injury.name;
		} else {
			return this.DatePrefix() + " " + UIManager.CharacterLink(this.damagee) + "'s " + this.injury.name + " healed";
		}
	}
}
