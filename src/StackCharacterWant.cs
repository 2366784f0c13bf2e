/// <summary>
/// Evaluate sums instances across every stacked item belonging of the wanted item type, so stacks
/// of 3 and 4 meet a count of 6. Belongings are never claimed. The type is read as StackWantType
/// throughout.
/// </summary>
public class StackCharacterWant : CharacterWant {
	public StackCharacterWant(WantType type, CharacterWantsFacet wants, int prestige) : base(type, wants, prestige) {
	}

	public StackCharacterWant(OctSaveInitializer initializer) : base(initializer) {
	}

	public override string GetNotificationText() {
		StackWantType stackWantType = this.type as StackWantType;
		return this.wants.character.GetName() + " wants " + stackWantType.count + " " + stackWantType.name;
	}
	
	public override string GetToastName() {
		StackWantType stackWantType = this.type as StackWantType;
		return stackWantType.count + " " + stackWantType.name;
	}
	
	public override bool Evaluate() {
		StackWantType stackWant = this.type as StackWantType;
		int have = 0;
		this.wants.character.belongings.VisitBelongings((BelongingFacet belonging) => {
			ItemBelongingFacet itemBelonging;
			if ((itemBelonging = belonging as ItemBelongingFacet) != null) {
				StackedItem stack;
				if ((stack = itemBelonging.item as StackedItem) != null && stack.type == stackWant.type) {
					have += stack.instances.Count;
				}
			}
		});
		if (have >= stackWant.count) {
			return true;
		}
		return false;
	}
}
