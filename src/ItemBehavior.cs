/*
 * Drives an item actor's materials and its world-space labels. UpdateMats fills one property block
 * per renderer from the item's state: a crafting clip value and shader swap for partial items, and
 * an ID, rarity colour and colour slots for instanced items. RefreshUI creates or destroys an
 * ignored icon and two text labels based on the inWorldUI flag, whether an actor is set, the
 * item's ignored flag and whether "Item Stats" is visible. SetInWorldUI and SetActor both end by
 * calling RefreshUI. The behaviour registers with ItemManager only while it is enabled.
 */
using UnityEngine;

public class ItemBehavior : ActorBehavior
{
    /// <summary>
    /// Null when no actor is set or the actor is not an ItemActor, so callers such as CanSelect
    /// check it first.
    /// </summary>
    public ItemActor itemActor => actor as ItemActor;
    public UIWorldText iconText { get; private set; }
    public UIWorldText valueText { get; private set; }
    public UIWorldIconBehavior ignoredIcon { get; private set; }
    public bool inWorldUI { get; private set; } = false;

    public void SetInWorldUI(bool inWorldUI)
    {
        this.inWorldUI = inWorldUI;

        RefreshUI();
    }

    protected virtual void UpdateRendererMats(Renderer renderer)
    {
    }

    public virtual void ToggleSubObjects()
    {
    }

    /// <summary>
    /// The same matProps block is reused for every renderer, so each pass either reloads it from
    /// the renderer or clears it before writing.
    /// </summary>
    public void UpdateMats(Renderer[] components = null)
    {
        if (components == null)
            components = GetComponentsInChildren<Renderer>();

        var itemActor = actor as ItemActor;

        foreach (Renderer r in components)
        {
            UpdateRendererMats(r);

            if (r.HasPropertyBlock())
                GetMatProps(r);
            else
            {
                // Clearing stops values written for the previous renderer from carrying over; the
                // first instance colour is then seeded from the material's own colour.
                matProps.Clear();
                if (r.sharedMaterial.HasProperty("_Color"))
                    matProps.SetColor("_InstanceColor0", r.sharedMaterial.color);
            }

            if (itemActor != null)
            {
                if (itemActor.item.partial)
                {
                    // The crafting progress becomes the shader's clip value, so a half-crafted
                    // item is drawn partly cut away.
                    matProps.SetFloat("_Clip", itemActor.item.craftProgress);

                    // Only the first material's shader is checked. Once the materials are swapped,
                    // this test fails on later calls, so the copies are made only once.
                    if (r.sharedMaterial.shader != ManagerBehavior.Instance.PartialShader)
                    {
                        Material[] materials = r.sharedMaterials;
                        for (int i = 0; i < materials.Length; i++)
                        {
                            // Each material is copied before its shader is changed, so the shared
                            // asset used by other renderers is left alone.
                            var m = new Material(materials[i]);
                            m.shader = ManagerBehavior.Instance.PartialShader;
                            materials[i] = m;
                        }
                        r.sharedMaterials = materials;
                    }
                }
                else if (r.sharedMaterial != null && r.sharedMaterial.shader == ManagerBehavior.Instance.PartialShader)
                {
                    Material[] materials = r.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        materials[i] = prefab.GetInstancedMaterial(materials[i].name);
                    }
                    r.sharedMaterials = materials;
                }
            }

            if (itemActor != null && itemActor.item is InstancedItem)
            {
                var instancedItem = itemActor.item as InstancedItem;
                matProps.SetInt("_ID", instancedItem.id);

                if (instancedItem.rarity != null)
                    matProps.SetColor("_RarityColor", instancedItem.rarity.color);

                // The colour list is indexed by slot number, so it needs at least as many entries
                // as colorSlots has.
                if (instancedItem.instancedType.colorSlots != null)
                {
                    for (int i = 0; i < instancedItem.instancedType.colorSlots.Count; i++)
                    {
                        matProps.SetColor($"_InstanceColor{i}", instancedItem.colors[i]);
                    }
                }
            }

            // The block is applied only after every value for this renderer has been set.
            r.SetPropertyBlock(matProps);
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        Manager<ItemManager>.Instance.AddBehavior(this);
    }

    public override void SetActor(Actor actor)
    {
        base.SetActor(actor);

        RefreshUI();
    }

    protected override void OnDisable()
    {
        // Unregisters before the base teardown, mirroring the order used in OnEnable.
        Manager<ItemManager>.Instance.RemoveBehavior(this);

        base.OnDisable();
    }

    public override bool CanSelect(Collider collider)
    {
        if (itemActor == null)
            return false;

        if (itemActor.item == null)
            return false;

        return true;
    }

    public override void InitInstancedMaterial(Renderer renderer, Material mat)
    {
        base.InitInstancedMaterial(renderer, mat);

        // A renderer whose object is named "Flame" gets the flame shader; every other renderer
        // gets the item shader.
        mat.shader = (renderer.gameObject.name == "Flame" ? ManagerBehavior.Instance.FlameShader : ManagerBehavior.Instance.ItemShader);
    }

    public override Vector3 WorldUIOffset(UIElementBehavior ui)
    {
        // Each label gets its own fixed offset so they do not overlap: the icon text sits up and
        // to one side, while the value text and the ignored icon sit at ground level on opposite
        // corners.
        if (ui == iconText)
            return new Vector3(0.125f, 0.25f, 0.125f);
        else if (ui == valueText)
            return new Vector3(-0.125f, 0, -0.125f);
        else if (ui == ignoredIcon)
            return new Vector3(0.125f, 0, -0.125f);

        return Vector3.zero;
    }

    public override void RefreshUI()
    {
        base.RefreshUI();

        // A local copy lets a missing actor force teardown without changing the stored preference.
        // A later SetActor then restores the labels.
        var inWorldUI = this.inWorldUI;
        if (actor == null)
            inWorldUI = false;

        if (!inWorldUI)
        {
            if (ignoredIcon != null)
            {
                Destroy(ignoredIcon.gameObject);
                ignoredIcon = null;
            }

            if (iconText != null)
            {
                Destroy(iconText.gameObject);
                iconText = null;
            }

            if (valueText != null)
            {
                Destroy(valueText.gameObject);
                valueText = null;
            }

            return;
        }

        var itemActor = actor as ItemActor;
        // The ignored icon exists only while the item is ignored. It is created once and reused on
        // later refreshes.
        if (itemActor.ignored)
        {
            if (ignoredIcon == null)
            {
                ignoredIcon = (UIWorldIconBehavior)Manager<UIManager>.Instance.AddWorldIcon<UIWorldIconBehavior>(this, new Vector3(), Manager<AssetManager>.Instance.ignoredTexture)
                    .SetColor(Color.red)
                    .SetWidth(24)
                    .SetHeight(24);
            }
        }
        else
        {
            if (ignoredIcon != null)
            {
                Destroy(ignoredIcon.gameObject);
                ignoredIcon = null;
            }
        }

        if (Manager<PropManager>.Instance.IsVisible("Item Stats"))
        {
            // The labels are created on first need, but their text is rewritten on every refresh
            // so it follows the item's current state.
            if (iconText == null)
                iconText = Manager<UIManager>.Instance.AddWorldText(this, new Vector3());
            if (valueText == null)
                valueText = Manager<UIManager>.Instance.AddWorldText(this, new Vector3());

            iconText.SetText(itemActor.item.GetIconText());
            valueText.SetText(itemActor.item.GetIconValueText())
                .SetFontColor(ManagerBehavior.Instance.valueColor);
        }
        else
        {
            if (iconText != null)
            {
                Destroy(iconText.gameObject);
                iconText = null;
            }

            if (valueText != null)
            {
                Destroy(valueText.gameObject);
                valueText = null;
            }
        }
    }

    /// <summary>
    /// Hides or shows the labels without destroying them, unlike DestroyUI.
    /// </summary>
    protected override void SetUIActive(bool active)
    {
        base.SetUIActive(active);

        if (iconText != null)
            iconText.SetActive(active);

        if (valueText != null)
            valueText.SetActive(active);

        if (ignoredIcon != null)
            ignoredIcon.SetActive(active);
    }

    /// <summary>
    /// Each reference is set to null after destruction so that RefreshUI builds new labels instead
    /// of using destroyed objects.
    /// </summary>
    protected override void DestroyUI()
    {
        if (iconText != null)
        {
            Destroy(iconText.gameObject);
            iconText = null;
        }

        if (valueText != null)
        {
            Destroy(valueText.gameObject);
            valueText = null;
        }

        if (ignoredIcon != null)
        {
            Destroy(ignoredIcon.gameObject);
            ignoredIcon = null;
        }
    }

    public override bool WantsShadows(Renderer renderer)
    {
        // Items in an indoor room cast no shadows. Items with no room, or in an outdoor room, do.
        if (itemActor != null && itemActor.room != null && itemActor.room.indoors)
            return false;

        return true;
    }
}
