/// <summary>
/// An item filter tied to the hide type generated for the configured character's corpse. Includes
/// compares a type with that hide type, while Visit does nothing and GetName returns null when
/// characterType, its corpseType or the hideType is null.
/// </summary>
public class CharacterHideItemFilter : IItemFilter {
	public CharacterType characterType { get; private set; }

	public bool Includes(IItemType type) {
		return
			characterType != null &&
			characterType.corpseType != null &&
			characterType.corpseType.hideType == type;
	}

	public void Visit(System.Action<IItemType> visitor) {
		if(
			characterType != null &&
			characterType.corpseType != null &&
			characterType.corpseType.hideType != null
		) {
			visitor(characterType.corpseType.hideType);
		}
	}

	public string GetName() {
		if(
			characterType != null &&
			characterType.corpseType != null &&
			characterType.corpseType.hideType != null
		) {
			return characterType.corpseType.hideType.GetName();
		}

		return null;
	}
}
