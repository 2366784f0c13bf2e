/// <summary>
/// Logs one attack or hit. The constructor stores the damage, the parry outcome and the resisted
/// and amplified amounts, and it adds the causer and damagee to actors only when they are non-null.
/// ToString turns these into a timestamped line with an optional breakdown in parentheses.
/// </summary>
public class DamageHistoryEntry : HistoryEntry
{
	protected Character causer;
	protected Actor damagee;
	protected float floatDamage;
	protected bool parryAttempt;
	protected bool parried;
	protected float floatResisted;
	protected float floatModified;

	public DamageHistoryEntry (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public DamageHistoryEntry(Character causer, Actor damagee, float damage, bool parryAttempt = false, bool parried = false, float resisted = 0, float modified = 0)
	{
		this.causer = causer;
		this.damagee = damagee;
		this.floatDamage = damage;
		this.parryAttempt = parryAttempt;
		this.parried = parried;
		this.floatResisted = resisted;
		this.floatModified = modified;

		if (causer != null) {
			this.actors.Add (this.causer);
		}
		if (damagee != null) {
			this.actors.Add (this.damagee);
		}
	}

	public override string ToString ()
	{
		string name = null;
		// A damagee that is a Character gets a UI link; any other actor falls back to its plain
		// name.
		var character = this.damagee as Character;
		if (character != null) {
			name = UIManager.CharacterLink (character);
		} else {
			name = this.damagee.GetName ();
		}

		if (this.parried) {
			return this.DatePrefix() + " " + UIManager.CharacterLink(this.causer) + " attacked " + name + " but it was parried";
		}

		// extra starts null so the suffix is omitted when nothing applies. Each part ends in ", ",
		// which the trim below removes.
		string extra = null;
		if (this.parryAttempt) {
			extra += "parry failed, ";
		}
		if (this.floatModified > 0.0f) {
			extra += "amplified: " + this.floatModified.ToString("0.#") + ", ";
		}
		if (this.floatResisted > 0.0f) {
			extra += "resisted: " + this.floatResisted.ToString("0.#") + ", ";
		}
		if (extra != null) {
			// Example: a failed parry with 1.5 amplified becomes " (parry failed, amplified:
			// 1.5)".
			extra = " (" + extra.Substring(0, extra.Length - 2) + ")";
		}
		// Without a causer the line reads as damage taken, e.g. "HH:MM <name> took 12 damage",
		// because "0.#" drops a zero fraction.
		if (this.causer != null) {
			return this.DatePrefix() + " " + UIManager.CharacterLink(this.causer) + " hit " + name + " for " + this.floatDamage.ToString ("0.#") + " damage" + extra;
		}
		else {
			return this.DatePrefix() + " " + name + " took " + this.floatDamage.ToString ("0.#") + " damage" + extra;
		}
	}
}
