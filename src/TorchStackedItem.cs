/*
 * Stack of torches that can be lit or put out. While lit, a torch cannot be stored and burns down
 * its weakest instance on every decay tick. A lit torch standing in the world as its own actor
 * goes out during daytime hours. Light and PutOut set the flag, then re-run behavior setup on the
 * carrying character's inventory or on the item's own actor, so the flame's visibility follows the
 * flag.
 */
using UnityEngine;

public class TorchStackedItem : StackedItem
{
    public bool lit { get; private set; }

    public TorchStackedItem(IItemType type) : base (type)
    {
    }
    
    public TorchStackedItem(OctSaveInitializer initializer) : base (initializer)
    {
    }

    public void Light()
    {
        lit = true;
        // Only character inventories are refreshed; other inventories get no behavior update.
        CharacterInventoryFacet facet = inInventory as CharacterInventoryFacet;
        if (facet != null)
        {
            if (facet.character.behavior != null)
            {
                facet.InitBehavior(facet.character.behavior);
            }
        }
        else if (inActor != null)
        {
            InitBehavior(inActor.behavior);
        }
    }

    public void PutOut()
    {
        lit = false;
        CharacterInventoryFacet facet = inInventory as CharacterInventoryFacet;
        if (facet != null)
        {
            if (facet.character.behavior != null)
            {
                facet.InitBehavior(facet.character.behavior);
            }
        }
        else if (inActor != null)
        {
            InitBehavior(inActor.behavior);
        }
    }

    public override void TickDecay(float dt, bool indoors)
    {
        base.TickDecay(dt, indoors);
        if (destroyed)
        {
            return;
        }
        if (lit)
        {
            // Burns 0.1 durability per unit of dt from one instance at a time, so a dt of 10 takes
            // 1 from the weakest torch.
            DamageWeakest(0.1f * dt);

            if (inActor != null)
            {
                 // Hours 6 to 18 inclusive put it out; a torch carried in an inventory is not
                 // checked here.
                 if (Manager<TimeManager>.Instance.hour <= 18 && Manager<TimeManager>.Instance.hour >= 6)
                 {
                    PutOut();
                 }
            }
        }
    }

    public override bool CanStore()
    {
        return !lit;
    }

    public override void InitBehavior(OctBehavior behavior)
    {
        base.InitBehavior(behavior);

        // A model without a Flame child gets only the base setup.
        Transform flameTransform = behavior.gameObject.transform.FindInChildren("Flame");
        if (flameTransform != null)
        {
            Transform lightTransform = flameTransform.Find("light");
            // The light is created once and then found again by its name, so repeated setup does
            // not stack up lights.
            if (lightTransform == null)
            {
                lightTransform = Object.Instantiate(ManagerBehavior.Instance.prefabs[32]).transform;
                lightTransform.gameObject.name = "light";
                lightTransform.transform.SetParent(flameTransform, false);
            }
            // The flame component is added only once, wired to that light and this behavior.
            if (flameTransform.gameObject.GetComponent<FlameBehavior>() == null)
            {
                FlameBehavior flameBeh = flameTransform.gameObject.AddComponent<FlameBehavior>();
                flameBeh.SetFlameLight(lightTransform.GetComponentInChildren<Light>());
                flameBeh.SetBaseBehavior(behavior);
            }
            // The flame is visible only while the torch is lit.
            flameTransform.gameObject.SetActive(lit);
        }
    }
}
