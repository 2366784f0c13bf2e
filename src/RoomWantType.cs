/*
 * Asks for an indoor room of any listed room type and shows it with a room-specific notification.
 */
using System.Collections.Generic;

public class RoomWantType : WantType {

	public List<RoomType> types = new List<RoomType>();

	public RoomWantType(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	public override Notification GenerateNotification(CharacterWant want) {
		return new RoomTypeNotification(want.GetNotificationText(), want.wants.character);
	}

	/// <summary>
	/// The room's type must be in types, and the room must be indoors.
	/// </summary>
	public override bool SatisfiesWant(BelongingFacet belonging, List<BelongingFacet> belongings) {
		RoomBelongingFacet roomBelonging;
		if ((roomBelonging = belonging as RoomBelongingFacet) != null) {
			if (!this.types.Contains(roomBelonging.room.type)) {
				return false;
			}

			if (!roomBelonging.room.indoors) {
				return false;
			}
			
			return base.SatisfiesWant(belonging, belongings);
		}
		return false;
	}

	/// <summary>
	/// Only the first listed room type sets the range; an empty list returns false.
	/// </summary>
	public override bool CalculatePrestigeRange(CharacterWantsFacet forWants, out int min, out int max) {
		min = int.MaxValue;
		max = int.MinValue;
		if (this.types.Count > 0) {
			this.types[0].GetValueRange(out min, out max);
		}
		return max > 0;
	}
}
