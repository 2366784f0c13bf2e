/*
 * Gives scene objects shared material handling and visibility control. Material copies are cached
 * per prefab and per source material name in a static table. A prefab that is its own prefab
 * builds those copies once with InstanceMaterials, and clones made by InstantiatePrefab find them
 * again through their prefab reference. Layer visibility and the virtual Wants hooks decide how
 * each cached child renderer draws and casts shadows. The same table is used for lookups,
 * refreshes of gradient bounds, and visits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OctBehavior : MonoBehaviour
{
    /// <summary>
    /// Placeholder materials keyed by name, so each name maps to one material for the whole
    /// program.
    /// </summary>
    private static Dictionary<string, Material> nullMaterials = new Dictionary<string, Material>();
    /// <summary>
    /// Outer key is the prefab behaviour; inner key is the source material's name. Renderers whose
    /// materials share a name therefore share one copy.
    /// </summary>
    private static Dictionary<OctBehavior, Dictionary<string, Material>> prefabMaterialInstances = new Dictionary<OctBehavior, Dictionary<string, Material>>();

    public bool realtime { get; private set; }
    public OctBehavior prefab { get; private set; }

    public bool layerVisible { get; protected set; } = true;

    /// <summary>
    /// Returns the cached placeholder for this name, or builds one from the manager's null shader
    /// with instancing on. Later calls with the same name return that same object.
    /// </summary>
    public static Material NullMaterial(string name)
    {
        Material mat;
        if (nullMaterials.TryGetValue(name, out mat))
        {
            return mat;
        }
        mat = new Material(ManagerBehavior.Instance.NullShader);
        mat.name = name;
        mat.enableInstancing = true;
        nullMaterials[name] = mat;
        return mat;
    }

    /// <summary>
    /// Clones the prefab's GameObject under the manager's transform and points the clone's prefab
    /// back at the source. This lets GetInstancedMaterial on the clone read the source's cached
    /// materials. A null prefab yields null.
    /// </summary>
    public static T InstantiatePrefab<T>(T prefab) where T : OctBehavior
    {
        if (prefab != null)
        {
            GameObject obj = Instantiate(prefab.gameObject);
            obj.transform.parent = ManagerBehavior.Instance.transform;
            T inst = obj.GetComponent<T>();
            inst.SetPrefab(prefab);
            return inst;
        }
        return null;
    }

    public void SetRealtime(bool realtime)
    {
        this.realtime = realtime;
    }

    public void SetPrefab(OctBehavior prefab)
    {
        this.prefab = prefab;
    }

    /// <summary>
    /// Filled on first read with every child renderer, inactive ones included. It stays fixed until
    /// RenderersDirty clears it, so call that after adding or removing child renderers.
    /// </summary>
    private Renderer[] cachedRenderers;
    public Renderer[] renderers
    {
        get
        {
            if (cachedRenderers == null)
            {
                cachedRenderers = GetComponentsInChildren<Renderer>(true);
            }
            return cachedRenderers;
        }
    }

    public void RenderersDirty()
    {
        cachedRenderers = null;
    }

    /// <summary>
    /// One block is shared by all callers. Each GetMatProps call overwrites it with the given
    /// renderer's properties, so a caller must not keep it across calls for different renderers.
    /// </summary>
    public static MaterialPropertyBlock matProps;

    public static MaterialPropertyBlock GetMatProps(Renderer renderer)
    {
        if (matProps == null)
        {
            matProps = new MaterialPropertyBlock();
        }
        renderer.GetPropertyBlock(matProps);
        return matProps;
    }

    public static void VisitPrefabMaterialInstances(OctBehavior prefab, Action<Material> visitor)
    {
        Dictionary<string, Material> matInstances;
        if (prefabMaterialInstances.TryGetValue(prefab, out matInstances))
        {
            foreach (var kv in matInstances)
            {
                visitor(kv.Value);
            }
        }
    }

    /// <summary>
    /// Finds or builds this behaviour's copy of the reference material. A new copy gets instancing,
    /// render queue 2001 and the emission keyword, then goes through the InitInstancedMaterial
    /// hook. Gradient values are set only when the copy is created, and a cached copy is returned
    /// unchanged.
    /// </summary>
    private Material AssignInstancedMaterial(Renderer renderer, Material reference, bool autoGradient, Bounds bounds)
    {
        Dictionary<string, Material> matInstances;
        if (!prefabMaterialInstances.TryGetValue(this, out matInstances))
        {
            matInstances = new Dictionary<string, Material>();
            prefabMaterialInstances[this] = matInstances;
        }
        string key = reference.name;
        Material instMat;
        if (!matInstances.TryGetValue(key, out instMat))
        {
            instMat = new Material(reference);
            instMat.enableInstancing = true;
            instMat.renderQueue = 2001;
            instMat.EnableKeyword("_EMISSION");
            InitInstancedMaterial(renderer, instMat);
            matInstances[key] = instMat;
            if (autoGradient)
            {
                // In world-gradient mode the values are fixed. Otherwise they are measured from
                // the combined bounds. For example, a renderer at y 2 with bounds min y 0 and
                // extents y 1.5 gets offset 2 and height 3.
                if(instMat.HasProperty("_AOGradientWorld") && instMat.GetFloat("_AOGradientWorld") == 1)
                {
                    instMat.SetFloat("_AOGradientOffset", 16);
                    instMat.SetFloat("_AOGradientHeight", 33);
                }
                else
                {
                    instMat.SetFloat("_AOGradientOffset", renderer.transform.position.y - bounds.min.y);
                    instMat.SetFloat("_AOGradientHeight", bounds.extents.y * 2);
                }
            }
        }
        return instMat;
    }

    public void InstanceMaterials(bool autoGradient)
    {
        // Runs only on an object whose prefab is itself, so clones never build their own copies.
        if (prefab != this)
        {
            return;
        }



        if (renderers.Length != 0)
        {
            // The bounds start from the first renderer and take in the others, giving one box for
            // the whole hierarchy that all gradient offsets share.
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers)
            {
                if (renderer != renderers[0])
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < renderer.sharedMaterials.Length; i++)
                {
                    materials[i] = AssignInstancedMaterial(renderer, materials[i], autoGradient, bounds);
                }
                // The array must be assigned back, because changing the copied array alone does
                // not change the renderer.
                renderer.sharedMaterials = materials;
            }
        }
    }

    /// <summary>
    /// Recomputes the offset and height with new bounds, using the same formula as on creation.
    /// Materials in world-gradient mode keep their fixed values.
    /// </summary>
    public void UpdateAutoGradientBounds(Bounds bounds)
    {
        if (prefab != this)
        {
            return;
        }

        if (renderers.Length != 0)
        {
            foreach (Renderer renderer in renderers)
            {
                if (renderer != null)
                {
                    foreach (var mat in renderer.sharedMaterials)
                    {
                        if (!mat.HasProperty("_AOGradientWorld") || mat.GetFloat("_AOGradientWorld") != 1)
                        {
                            mat.SetFloat("_AOGradientOffset", renderer.transform.position.y - bounds.min.y);
                            mat.SetFloat("_AOGradientHeight", bounds.extents.y * 2);
                        }
                    }
                }
            }
        }
    }

    public Material GetInstancedMaterial(string name)
    {
        Dictionary<string, Material> matInstances;
        Material mat;
        // Uses the prefab key, so a clone finds the copies built by its source prefab. Unknown
        // names give null.
        if (prefabMaterialInstances.TryGetValue(prefab, out matInstances) && matInstances.TryGetValue(name, out mat))
        {
            return mat;
        }
        return null;
    }

    public virtual bool IncludeInOutline(Renderer renderer)
    {
        // A shadows-only renderer is left out, which keeps objects on hidden layers that still
        // cast shadows out of outlines.
        return (renderer.gameObject.activeInHierarchy && !renderer.forceRenderingOff
            && renderer.enabled && renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly);
    }

    public virtual bool WantsRendering(Renderer renderer)
    {
        return layerVisible;
    }

    public virtual bool WantsShadows(Renderer renderer)
    {
        return true;
    }

    /// <summary>
    /// Maps the two hooks onto each renderer. Visible renderers draw with shadows on or off. Hidden
    /// renderers that want shadows become shadows-only. Renderers that want neither are forced off.
    /// </summary>
    public void UpdateRenderignAndShadows()
    {
        foreach (Renderer renderer in renderers)
        {
            if (renderer != null)
            {
                if (WantsRendering(renderer))
                {
                    renderer.forceRenderingOff = false;
                    renderer.shadowCastingMode = WantsShadows(renderer) ?
                        UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                else if (WantsShadows(renderer))
                {
                    renderer.forceRenderingOff = false;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                }
                else
                {
                    renderer.forceRenderingOff = true;
                }
            }
        }
    }

    /// <summary>
    /// The flag is set before the refresh because WantsRendering reads it.
    /// </summary>
    public virtual void LayerHidden()
    {
        layerVisible = false;
        UpdateRenderignAndShadows();
    }

    public virtual void LayerShown()
    {
        layerVisible = true;
        UpdateRenderignAndShadows();
    }

    public virtual bool CanSelect(Collider collider)
    {
        return layerVisible;
    }
    public virtual ActorBehavior Select()
    {
        return null;
    }
    public virtual void VisitSelectedBehaviors(Action<OctBehavior> visitor)
    {
        visitor(this);
    }
    public virtual void InitInstancedMaterial(Renderer renderer, Material mat)
    {

    }
}
