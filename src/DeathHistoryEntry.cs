/// <summary>
/// Records a character's death with an optional killer or cause and renders it three ways: a toast
/// with plain names, an obituary line with a year, and a timestamped log line. Each rendering
/// prefers the killer over the cause and falls back to a bare "died".
/// </summary>
public class DeathHistoryEntry : HistoryEntry
{
	private Character killee;
	private Character killer;
	private string cause;

	/// <summary>
	/// A death in the player's faction counts as important, which changes the timestamp colour and
	/// adds to the unseen count that HistoryManager tracks.
	/// </summary>
	public override bool important { get { return Manager<FactionManager>.Instance.IsPlayerFaction (this.killee.faction); } }

	public DeathHistoryEntry (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public DeathHistoryEntry(Character killee, Character killer = null, string cause = null)
	{
		this.killee = killee;
		this.killer = killer;
		this.cause = cause;

		if (killee != null) {
			this.actors.Add (this.killee);
		}
		if (killer != null) {
			this.actors.Add (this.killer);
		}
	}

	public string Toast () {
		string toast = this.killee.GetName();

		if (killer != null) {
			toast += " killed by " + this.killer.GetName();
		}
		else if (cause != null) {
			toast += " died from " + this.cause;
		}
		else {
			toast += " died";
		}

		return toast;
	}

	public string Obituary() {
		string obit = null;

		if (killer != null) {
			obit = "Killed by " + UIManager.CharacterLink(killer);
		}
		else if (cause != null) {
			obit = "Died from " + this.cause;
		}
		else {
			obit = "Died";
		}

		// The year is appended only when the death fell in a different year from the current one,
		// e.g. "Died in 3" when the current year is 5.
		int year = Manager<TimeManager>.Instance.YearFromTime (this.time);
		if (year != Manager<TimeManager>.Instance.year) {
			obit += " in " + year;
		}

		return obit;
	}

	public override string ToString ()
	{
		if (this.killer != null) {
			return this.DatePrefix() + " " + UIManager.CharacterLink(this.killee) + " killed by " + UIManager.CharacterLink(this.killer);
		} else if (this.cause != null) {
			return this.DatePrefix() + " " + UIManager.CharacterLink(this.killee) + " died from " + this.cause;
		} else {
			return this.DatePrefix() + " " + UIManager.CharacterLink(this.killee) + " died";
		}
	}
}
