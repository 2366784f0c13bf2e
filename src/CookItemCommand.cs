/*
 * Cooking variant of CraftItemCommand: it keeps all ingredient, workbench and burner handling and
 * changes only the skill name and displayed text.
 */
using UnityEngine;

public class CookItemCommand : CraftItemCommand
{
    public override string RelevantSkill() {
        return "Cooking";
    }

    public CookItemCommand(OctSaveInitializer initializer) : base(initializer) {
    }

    public CookItemCommand(Actor owner, WorkbenchPropActor workbench, ItemRecipe recipe) : base(owner, workbench, recipe) {
    }

    public override string ToString() {
        if (partial != null) {
            return $"Cooking {partial.item.type.GetName()}";
        }

        return $"Cooking {recipe}";
    }
}
