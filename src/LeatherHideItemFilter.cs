/// <summary>
/// An item filter tied to the leather type generated for the configured character's corpse.
/// Includes compares a type with that leather type, while Visit does nothing and GetName returns
/// null when characterType, its corpseType or the leatherType is null.
/// </summary>
public class LeatherHideItemFilter : IItemFilter {
	public CharacterType characterType { get; private set; }

	public bool Includes(IItemType type) {
		return
			characterType != null &&
			characterType.corpseType != null &&
			characterType.corpseType.leatherType == type;
	}

	public void Visit(System.Action<IItemType> visitor) {
		if(
			characterType != null &&
			characterType.corpseType != null &&
			characterType.corpseType.leatherType != null
		) {
			visitor(characterType.corpseType.leatherType);
		}
	}

	public string GetName() {
		if(
			characterType != null &&
			characterType.corpseType != null &&
			characterType.corpseType.leatherType != null
		) {
			return characterType.corpseType.leatherType.GetName();
		}

		return null;
	}
}
