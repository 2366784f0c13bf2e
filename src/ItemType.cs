/*
 * Abstract data definition for a kind of item, covering its behaviour prefab, decay, trade and
 * storage flags, recipes, salvage outputs and icon. Each definition is registered with ItemManager
 * unless built for defaults. It also serves as its own IItemType, with definition returning
 * itself. Types that are not concrete resolve to GeneratedItemType variants through ResolveType.
 * The base NewItem(IItemType) returns null, so creating items depends on a subclass override.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class ItemType : OctDatGlobal, IGrammarIsDefectiveNoun, IItemType
{
    public Type itemClass;
    public ItemCategory category;
    public string name;
    public string dropSound;
    public float maxDurability = 100;
    public float rainDropDecay = 1.0f / 16.0f;
    /// <summary>
    /// Private day counts that PostInit turns into indoorDecayAfter and outdoorDecayAfter.
    /// </summary>
    private float indoorDecayDays = 0.0f;
    private float outdoorDecayDays = 0.0f;
    public TimeFrame indoorDecayAfter;
    public TimeFrame outdoorDecayAfter;
    public bool defectiveNoun = false;
    private bool factionOwnership = false;
    public bool cosmeticPrefab = false;
    public bool squishPrefab = false;
    public float cosmeticPrefabFloorHeight = 0.05f;
    public bool canJunk = true;
    public bool canTrade = true;
    public bool canStore = true;
    public bool showCount = true;
    public WorkbenchPropType salvageAt;
    public bool fixedTradeValue = false;
    public bool subject = false;
    public bool disallowByDefault = false;
    public float importanceRange = 0;
    public ItemBehavior prefab;
    public bool noBehavior;
    public string skinnedPrefabAnimation;
    public Rotator skinnedPrefabRotation = Rotator.Zero;
    public Vector3 skinnedPrefabOffset = Vector3.zero;
    public RenderTexture iconTexture;
    public Rotator iconCaptureRotation = Rotator.Zero;
    public string equipmentSlot;
    public CharacterCosmetic equipmentCosmetic;
    public List<ItemRecipe> recipes = new List<ItemRecipe>();
    public List<ItemSalvageComponent> salvage = new List<ItemSalvageComponent>();
    public List<Color> ingredientColors = new List<Color>();
    public List<IItemType> relatedTypes = new List<IItemType>();
    public List<GeneratedItemType> generatedTypes = new List<GeneratedItemType>();
    public List<System.Object> sources = new List<object>();
    public IItemFilter autonomousFilter = null;
    public int autonomousPerMember = 0;
    public string raidFlowGate;
    public bool cosmeticOnly;
    public ISubject relatedSubject;
    public float carryChance = 1.0f;
    public float importance = 0.75f;
    public float lastInsufficientIcon = 0.0f;

    public ItemType(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<ItemManager>.Instance.AddType(this);
        }
    }

    public override void PostInit()
    {
        base.PostInit();
        // Only a positive day count replaces the TimeFrame, and the count is halved and given in
        // years, so indoorDecayDays of 4 gives a 2-year TimeFrame. A count of zero keeps whatever
        // indoorDecayAfter already holds.
        if (indoorDecayDays > 0)
        {
            indoorDecayAfter = new TimeFrame(indoorDecayDays / 2.0f, TimeFrame.Units.Years);
        }
        if (outdoorDecayDays > 0)
        {
            outdoorDecayAfter = new TimeFrame(outdoorDecayDays / 2.0f, TimeFrame.Units.Years);
        }
    }

    public virtual void ResetGame()
    { }

    public virtual void NewGame()
    { }

    /// <summary>
    /// A concrete type resolves to itself, and the ingredients and scorer are ignored here.
    /// </summary>
    public virtual IItemType ResolveType(List<IItemType> ingredients = null, TypeResolutionScorer scorer = null)
    {
        return this;
    }
    public Item NewItem()
    {
        // Routes through the virtual overload with this as the type, so an abstract subclass can
        // swap in a resolved type.
        return NewItem(this);
    }
    public virtual Item NewItem(IItemType type)
    {
        return null;
    }
    public virtual bool IsConcrete()
    {
        return true;
    }
    public virtual bool IsSubject()
    {
        // Non-concrete types, such as the meal and crate bases, are never subjects, even when
        // subject is set.
        return IsConcrete() && subject;
    }
    public virtual bool UseFactionOwnership()
    {
        return factionOwnership;
    }
    public bool Is(ItemCategory category)
    {
        // Walks from this type's category up through its parents, so a type in a sub-category also
        // counts as in every ancestor category. A null category gives false.
        for (var itr = this.category; itr != null; itr = itr.parent)
        {
            if (itr == category)
            {
                return true;
            }
        }
        return false;
    }
    public bool Includes(IItemType type)
    {
        // Matches this definition and every generated type built on it, since both report this as
        // their definition.
        return type.definition == this;
    }
    public float GetImportance(float opinionDot = 0.0f)
    {
        // An opinionDot of −1 maps to importance + importanceRange and +1 maps to importance −
        // importanceRange. With importance 0.75 and range 0.25, an opinionDot of 0 gives 0.75 and
        // 1 gives 0.5. Mathf.Lerp clamps t, so values outside −1..1 give the end values.
        return Mathf.Lerp(importance + importanceRange, importance - importanceRange, (opinionDot + 1.0f) / 2.0f);
    }
    public void Visit(Action<IItemType> visitor)
    {
        visitor(this);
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
        return iconTexture;
    }
    public virtual Color GetIconColor()
    {
        return Color.white;
    }
    public override string ToString()
    {
        return name;
    }
    public bool IsDefectiveNoun(OctScriptContext context)
    {
        return defectiveNoun;
    }
    public virtual void VisitRelatedTypes(Action<IItemType> visitor)
    {
        foreach (var type in relatedTypes)
        {
            visitor(type);
        }
    }
    public ItemType definition { get { return this; } }
}
