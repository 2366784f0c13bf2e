/// <summary>
/// Logs a building turning from one type into another, or being created when from is null. The
/// owning character is captured once at construction, so later ownership changes do not alter the
/// line.
/// </summary>
public class BuildingChangeHistoryEvent : HistoryEntry
{
	private BuildingActor building;
	private Character owner;
	private BuildingType from;
	private BuildingType to;

	public BuildingChangeHistoryEvent(BuildingActor building, BuildingType from, BuildingType to)
	{
		this.building = building;
		// Owner stays null unless the building has a belonging whose owner's actor is a Character.
		// Unlike the character events, no actor is recorded here.
		if (building.belonging != null && building.belonging.owner != null) {
			this.owner = building.belonging.owner.actor as Character;
		}
		this.from = from;
		this.to = to;
	}

	public BuildingChangeHistoryEvent (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public override string ToString ()
	{
		if (this.owner != null) {
			// A null from means creation, e.g. "HH:MM <owner>'s Farm created"; without an owner
			// the link and "'s" are left out.
			if (this.from == null) {
				return this.DatePrefix() + " " + UIManager.CharacterLink(this.owner) + "'s " + this.to.name + " created";
			}
			return this.DatePrefix() + " " + UIManager.CharacterLink(this.owner) + "'s " + this.from.name + " became " + this.to.name;
		}
		else {
			if (this.from == null) {
				return this.DatePrefix() + " " + this.to.name + " created";
			}
			return this.DatePrefix() + " " + this.from.name + " became " + this.to.name;
		}
	}
}
