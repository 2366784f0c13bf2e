/// <summary>
/// Binds a party to a moment, passing failed entries and discovery on to that moment after the base
/// handling.
/// </summary>
public class MomentQuest : Quest
{
	public Moment moment;

	public MomentQuest(Party executor, Moment moment)
		: base((Pawn)null, (Pawn)null, executor, null)
	{
		this.moment = moment;
	}

	public MomentQuest(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	public override void FailedToEnter(Place place)
	{
		base.FailedToEnter(place);
		moment.QuestFailedToEnter(this, place);
	}

	protected override void Discovered()
	{
		base.Discovered();
		moment.QuestDiscovered(this);
	}
}
