/*
 * Command bound to one farm slot; Destroy asks the farm to clear this command from that slot.
 */
using UnityEngine;

public class FarmSlotCommand : Command
{
	public FarmZone farm { get; private set; }

	public FarmSlotPos slotPos { get; private set; }

	public FarmSlotCommand(Actor owner, FarmZone farm, FarmSlotPos slotPos) : base(owner)
	{
		this.farm = farm;
		this.slotPos = slotPos;
	}

	public FarmSlotCommand(OctSaveInitializer initializer) : base(initializer)
	{
	}

	protected override void Destroy()
	{
		this.farm.ClearSlotCommand(this.slotPos, this);
		base.Destroy();
	}
}
