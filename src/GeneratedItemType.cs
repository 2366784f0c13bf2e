/*
 * Runtime item type derived from a definition ItemType under its own name, used for variants such
 * as meals and crates. Most queries delegate to the definition, while the name, Includes and Visit
 * refer to this instance alone. A newly built instance registers itself with ItemManager, and also
 * with KingdomManager when IsSubject is true. An instance restored from a save is linked into its
 * definition's generatedTypes list and category by PostLoad.
 */
using UnityEngine;

public class GeneratedItemType : IItemType
{
    public ItemType definition { get; private set; }

    public string name { get; private set; }

    public GeneratedItemType(ItemType definition, string name)
    {
        this.definition = definition;
        this.name = name;

        Manager<ItemManager>.Instance.AddGeneratedType(this);
        // IsSubject is virtual, so a subclass override such as MealGeneratedItemType's already
        // applies here, before the subclass constructor body runs.
        if (IsSubject())
        {
            Manager<KingdomManager>.Instance.AddSubject(this);
        }
    }

    /// <summary>
    /// On the save-load path no fields are set here, and PostLoad needs the definition restored
    /// before it runs.
    /// </summary>
    public GeneratedItemType(OctSaveInitializer initializer)
    {
    }

    public virtual void PostLoad()
    {
        definition.generatedTypes.Add(this);
        // AddType also adds this type to the childTypes cache of every ancestor category.
        definition.category.AddType(this);
    }

    public Item NewItem()
    {
        return definition.NewItem(this);
    }
    public bool IsConcrete()
    {
        return true;
    }
    public virtual bool IsSubject()
    {
        return false;
    }
    public bool Is(ItemCategory category)
    {
        return definition.Is(category);
    }
    public virtual bool UseFactionOwnership()
    {
        return definition.UseFactionOwnership();
    }
    public virtual float GetImportance(float opinionDot = 0)
    {
        return definition.GetImportance(opinionDot);
    }
    public string GetName()
    {
        return name;
    }
    public string GetLogName()
    {
        return name;
    }
    public virtual Texture GetIcon()
    {
        return definition.GetIcon();
    }
    public virtual Color GetIconColor()
    {
        return definition.GetIconColor();
    }
    public virtual void VisitRelatedTypes(System.Action<IItemType> visitor)
    {
        definition.VisitRelatedTypes(visitor);
    }
    public virtual void VisitIngredients(System.Action<IItemType> visitor) { }
    public override string ToString()
    {
        return name;
    }
    public virtual Opinion FormOpinion(Pawn pawn)
    {
        return null;
    }
    /// <summary>
    /// Matches only this exact instance, unlike ItemType.Includes, which accepts every type that
    /// shares its definition.
    /// </summary>
    public bool Includes(IItemType type)
    {
        return type == this;
    }
    public void Visit(System.Action<IItemType> visitor)
    {
        visitor(this);
    }
    public bool IsDefectiveNoun(OctScriptContext context)
    {
        return definition.IsDefectiveNoun(context);
    }
}
