/*
 * Describes one kind of buildable prop: its command names, prefabs, color slots, category, and
 * many placement, ownership and decay settings. Instances not built for defaults register with
 * PropManager on construction. Setup prepares every prefab by setting its layer, giving each
 * matching material a color-slot index, initializing animations, and optionally queuing demolition
 * setup. NewGame and PostLoad create a crate item type for crateable props. ResolvePrefab chooses
 * among resolvablePrefabs by checking the actor's descriptors against each prefab's allowed lists
 * at each yaw, keeping the highest-priority matches and picking one of them by the actor's seed
 * and their weights.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class PropType : OctDatGlobal, IResearchTooltipProvider
{
    /// <summary>
    /// Linear search by name. Returns the slot's position in colorSlots, which is the same index
    /// SetupPrefab writes into _InstanceColor, or -1 if no slot matches.
    /// </summary>
    public int GetColorSlot(string name)
    {
        for (int i = 0; i < colorSlots.Count; ++i)
        {
            if (colorSlots[i].name == name)
            {
                return i;
            }
        }
        return -1;
    }

    public string constructCommandType = "Build";
    public string rebuildCommandType = "Rebuild";
    public string dismantleCommandType = "Dismantle";
    public string repairCommandType = "Repair";
    public string rotation = "none";
    public bool strategic = true;
    public bool decays = true;
    /// <summary>
    /// Plain prefabs; InstantiateIconPreview uses the first of these before it falls back to
    /// resolvablePrefabs.
    /// </summary>
    public List<PropBehavior> prefabs = new List<PropBehavior>();
    
    public RenderTexture iconTexture;
    public Type actorType;
    public string selectionMode;
    public BuildingMode buildingMode;
    public Vector3 clipSpace = Vector3.up;
    public float clipScale = 1.0f;
    public string constructPrioritizeKey;
    public float burnRate = 1.0f;

    private PropCategory category;
    public string name;
    private string pluralName;

    public string toolName;

    public string settleAudioHandle;
    public bool area;
    public int width = 1;
    public float maxHealth = 100;
    public float progressMultiplier = 1.0f;
    public float difficulty = 1.0F;
    public float skillCurve = 0.5F;

    public int toolSort;

    public bool removeFoliage = true;

    public bool flattenTiles = true;

    public IItemFilter buildItemFilter;

    public int buildItemCount;

    public IItemFilter repairItemFilter;

    public string activatedTipAction;

    public string placedTipAction;

    public string selectedTipAction;

    public bool demolition = true;

    public string toolGlobalKey;

    public bool manualRotation = true;

    public AnimationTracks animations;

    public float clipOffset;

    public bool clipSpaceLocal;

    public List<string> ignoreDestruction = new List<string>();

    public List<Vector3> buildPos = new List<Vector3>();

    public ResearchEntry researchEntry;

    public TabToolEntry tool;

    public int layer;

    public bool enemy;

    public List<PropLight> lights = new List<PropLight>();

    public bool blockGrass = true;

    public bool overlapRoofs;

    public bool belonging;

    public bool factionOwnership;

    public bool manageOwnership;

    public bool lodging;

    /// <summary>
    /// Candidates for ResolvePrefab. ResolvablePropPrefabYaw.prefab and actor.prevPrefab hold
    /// indices into this list, so reordering it changes what those indices point to.
    /// </summary>
    public List<ResolvablePropPrefab> resolvablePrefabs = new List<ResolvablePropPrefab>();

    public bool proceduralUVs;

    public float minValue;

    public float maxValue;

    /// <summary>
    /// Order matters: a slot's position here is the value written to materials and the value
    /// GetColorSlot returns.
    /// </summary>
    public List<PropColorSlot> colorSlots = new List<PropColorSlot>();

    public Vector3 interactionPoint;

    public float floorHeight;

    public PropCrateGeneratedItemType crateType;

    public InventoryFacetType inventory;

    public List<FacetType> facets = new List<FacetType>();

    public string demolishedAudioHandle;

    public List<PropPathingLink> pathingLinks;

    public int demolitionFragmentLimit = 25;

    public bool crateable = true;

    public delegate void PropTypePropertyVisitor(string name, string value);

    public PropType(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<PropManager>.Instance.AddPropType(this);
        }
    }

    /// <summary>
    /// Exact comparison with this type's own category; a null argument matches only a type that has
    /// no category.
    /// </summary>
    public bool Is(PropCategory category)
    {
        return this.category == category;
    }

    /// <summary>
    /// False when the type has no category; otherwise compares only the category's own id, not its
    /// parents.
    /// </summary>
    public bool Is(string id)
    {
        return category == null ? false : category.Is(id);
    }

    public bool IsSameCategory(PropType other)
    {
        return category == other.category;
    }

    /// <summary>
    /// Delegates to the category's parent walk, so the id of the type's category or of any ancestor
    /// matches.
    /// </summary>
    public bool IsChildOf(string id)
    {
        return category == null ? false : category.IsChildOf(id);
    }

    public PropCategory GetCategory()
    {
        return category;
    }

    protected void SetupPrefab(PropBaseBehavior prefab, bool destruction = false)
    {
        // A layer of 0 leaves the prefab's layers as they are; any other value is applied, with
        // true passed to SetLayer.
        if (layer != 0)
        {
            prefab.gameObject.SetLayer(layer, true);
        }
        OctBehavior.VisitPrefabMaterialInstances(prefab, mat =>
        {
            for (int i = 0; i < colorSlots.Count; ++i)
            {
                PropColorSlot colorSlot = colorSlots[i];
                // The first slot that has all set, or that lists the material's name, wins. Its
                // index goes into _InstanceColor and the search stops; materials that match no
                // slot are left untouched.
                if (colorSlot.all || colorSlot.materials.Contains(mat.name))
                {
                    mat.SetInt("_InstanceColor", i);
                    return;
                }
            }
        });
        if (animations != null)
        {
            animations.InitializePrefab(prefab.gameObject);
        }
        // Demolition setup is not done here; it is handed to a PropManager queue along with this
        // type.
        if (destruction)
        {
            Manager<PropManager>.Instance.AddToDemolitionSetupQueue(this, prefab);
        }
    }
    
    /// <summary>
    /// Null entries in either list are skipped. The demolition field decides whether each prefab is
    /// queued for demolition setup.
    /// </summary>
    public virtual void Setup()
    {
        foreach (PropBehavior prefab in prefabs)
        {
            if (prefab != null)
            {
                SetupPrefab(prefab, demolition);
            }
        }
        foreach (ResolvablePropPrefab prefab in resolvablePrefabs)
        {
            if (prefab.prefab != null)
            {
                SetupPrefab(prefab.prefab, demolition);
            }
        }
    }

    /// <summary>
    /// Clears crateType. PostLoad creates a crate type only while crateType is null, whereas
    /// NewGame creates one without that check.
    /// </summary>
    public virtual void ResetGame()
    {
        crateType = null;
    }

    public virtual void NewGame()
    {
        if (crateable)
        {
            new PropCrateGeneratedItemType((Manager<ItemManager>.Instance.GetItemType("Prop Crate") as PropCrateInstancedItemType), this);
        }
    }

    public virtual void PostLoad()
    {
        if (crateType == null && crateable)
        {
            new PropCrateGeneratedItemType((Manager<ItemManager>.Instance.GetItemType("Prop Crate") as PropCrateInstancedItemType), this);
        }
    }

    /// <summary>
    /// Uses the first plain prefab, or the first resolvable prefab when prefabs is empty. If both
    /// lists are empty, indexing resolvablePrefabs[0] throws.
    /// </summary>
    public virtual PropBehavior InstantiateIconPreview()
    {
        return OctBehavior.InstantiatePrefab<PropBehavior>(prefabs.Count > 0 ? prefabs[0] : resolvablePrefabs[0].prefab);
    }

    public virtual void VisitTypeProperties(PropTypePropertyVisitor visitor)
    {

    }

    /// <summary>
    /// The base versions of both descriptor methods return null. DescriptorPasses accepts a null
    /// descriptor only against a null allowed list.
    /// </summary>
    public virtual string ResolutionDescriptor(PropActor actor)
    {
        return null;
    }

    public virtual string DirectionResolutionDescriptor(PropActor actor, StepDirection dir)
    {
        return null;
    }

    public virtual ResolvablePropPrefabYaw ResolvePrefab(PropActor actor)
    {
        // A null allowed list accepts any non-null descriptor, and a non-empty descriptor must
        // appear in a non-null list. A null descriptor passes only when the list is also null.
        bool DescriptorPasses(string desc, List<string> allowed)
        {
            if (desc != null)
            {
                if (allowed == null)
                {
                    return true;
                }
                else if (!allowed.Contains(desc))
                {
                    return false;
                }
            }
            else
            {
                if (allowed != null)
                {
                    return false;
                }
            }
            return true;
        }

        // Create list of options.
        string resDescriptor = ResolutionDescriptor(actor);
        string posXDescriptor = DirectionResolutionDescriptor(actor, StepDirection.PosX);
        string posZDescriptor = DirectionResolutionDescriptor(actor, StepDirection.PosZ);
        string negXDescriptor = DirectionResolutionDescriptor(actor, StepDirection.NegX);
        string negZDescriptor = DirectionResolutionDescriptor(actor, StepDirection.NegZ);
        string posXPosZDescriptor = DirectionResolutionDescriptor(actor, StepDirection.PosXPosZ);
        string posXNegZDescriptor = DirectionResolutionDescriptor(actor, StepDirection.PosXNegZ);
        string negXNegZDescriptor = DirectionResolutionDescriptor(actor, StepDirection.NegXNegZ);
        string negXPosZDescriptor = DirectionResolutionDescriptor(actor, StepDirection.NegXPosZ);

        // The static scratch list is cleared here before use and again after selection, so entries
        // never carry over between calls.
        resolutionOptions.Clear();
        // Starting at -1 means the first match with a priority above -1 replaces the empty set.
        float bestPriority = -1;
        float weight = 0;
        int numOptions = 0;
        for (int i = 0; i < resolvablePrefabs.Count; ++i)
        {
            ResolvablePropPrefab resolvable = resolvablePrefabs[i];
 
            if (DescriptorPasses(resDescriptor, resolvable.allowed))
            {
                // A uniform prefab is tested only at yaw 0. Any other prefab is tested at 0, 90,
                // 180 and 270, and each yaw that passes becomes its own option.
                for (int yawStep = 0; yawStep < 360 && (yawStep == 0 || !resolvable.uniform); yawStep += 90)
                {
                    if (DescriptorPasses(posXDescriptor, resolvable.WorldAllowedPosX(yawStep)) && 
                        DescriptorPasses(negXDescriptor, resolvable.WorldAllowedNegX(yawStep)) &&
                        DescriptorPasses(posZDescriptor, resolvable.WorldAllowedPosZ(yawStep)) &&
                        DescriptorPasses(negZDescriptor, resolvable.WorldAllowedNegZ(yawStep)) &&
                        DescriptorPasses(posXPosZDescriptor, resolvable.WorldAllowedPosXPosZ(yawStep)) &&
                        DescriptorPasses(negXPosZDescriptor, resolvable.WorldAllowedNegXPosZ(yawStep)) &&
                        DescriptorPasses(negXNegZDescriptor, resolvable.WorldAllowedNegXNegZ(yawStep)) &&
                        DescriptorPasses(posXNegZDescriptor, resolvable.WorldAllowedPosXNegZ(yawStep)) )
                    {
                        numOptions++;
                        float thisPriority = resolvable.priority;
                        // A higher priority discards the earlier options and restarts weight from
                        // this prefab. An equal priority appends the option and adds its weight.
                        // For example, priorities 1, 2, 2 with weights 4, 1, 3 end with two
                        // options and a weight of 4.
                        if (thisPriority > bestPriority)
                        {
                            resolutionOptions.Clear();
                            // For a uniform prefab the yaw is -1 unless randomYaw is set. In that
                            // case the yaw is round(seed×3)×90; for example, a seed of 0.4 gives
                            // round(1.2) = 1, so 90.
                            resolutionOptions.Add(new ResolvablePropPrefabYaw(i, resolvable.uniform ? (resolvable.randomYaw ? Mathf.RoundToInt(actor.resolutionSeed * 3) * 90 : -1) : yawStep, thisPriority));
                            weight = resolvable.weight;
                            bestPriority = thisPriority;
                        }
                        else if (thisPriority == bestPriority)
                        {
                            resolutionOptions.Add(new ResolvablePropPrefabYaw(i, resolvable.uniform ? (resolvable.randomYaw ? Mathf.RoundToInt(actor.resolutionSeed * 3) * 90 : -1) : yawStep, thisPriority));
                            weight += resolvable.weight;
                        }
                    }
                }
            }
        }

        ResolvablePropPrefabYaw prefab = ResolvablePropPrefabYaw.None;
        if (resolutionOptions.Count == 1)
        {
            prefab = resolutionOptions[0];

        } else if (resolutionOptions.Count > 1)
        {
            // Weighted pick: tw = seed × total weight, and each option's weight is subtracted
            // until tw fits. For example, weights 1 and 3 with seed 0.5 give tw 2; 2 > 1, so tw
            // becomes 1, and 1 ≤ 3 picks the second option. If no option fits, prefab stays None.
            float tw = actor.resolutionSeed  * weight;
            for (int i = 0; i < resolutionOptions.Count; ++i)
            {
                ResolvablePropPrefab resolvable = resolvablePrefabs[resolutionOptions[i].prefab];
                if (tw <= resolvable.weight)
                {
                    prefab = resolutionOptions[i];
                    break;
                }
                tw -= resolvable.weight;
            }
        }
        resolutionOptions.Clear();
        // When the new choice and the actor's previous prefab share a non-null prefabType, the
        // previous index is kept. The newly chosen yaw and priority still apply.
        if (prefab.prefab != -1 && resolvablePrefabs[prefab.prefab].prefabType != null && actor.prevPrefab != -1 && resolvablePrefabs[prefab.prefab].prefabType == resolvablePrefabs[actor.prevPrefab].prefabType)
        {
            prefab.prefab = actor.prevPrefab;
        }
        // Preview actors get an extra 500 added to the returned priority.
        if (actor.preview)
        {
            prefab.priority += 500.0f;
        }
        return prefab;
    }

    /// <summary>
    /// A single scratch list shared by every PropType. ResolvePrefab fills it and empties it within
    /// one call.
    /// </summary>
    public static List<ResolvablePropPrefabYaw> resolutionOptions = new List<ResolvablePropPrefabYaw>();

    /// <summary>
    /// Falls back to name when no plural name is set.
    /// </summary>
    public string PluralName()
    {
        return pluralName != null ? pluralName : name;
    }

    /// <summary>
    /// A one-argument call to Is binds to the exact-match overload, so this checks category and
    /// then, if includeParents is set, category.parent only. It does not check this type's own
    /// parents.
    /// </summary>
    public bool Is(PropCategory category, bool includeParents = true)
    {
        if (this.category == category)
        {
            return true;
        }

        return (includeParents && category.parent != null) ? Is(category.parent) : false;
    }
    public void PopulateResearchTooltip(UIWindowBehavior window, Pawn researcher)
    {
        UIPropTypeWindowContents.InstanceTooltip(window, this, researcher, true);
    }
}
