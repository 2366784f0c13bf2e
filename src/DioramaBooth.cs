/*
 * Hosts the active diorama. BeginDiorama ends any current one, then either activates a
 * scene-resident diorama by name or instantiates its prefab under the booth, and calls Begin on
 * the resulting behavior; EndDiorama reverses this. Instance is the global handle that character
 * and step code use to reach the current behavior and FSM.
 */
using Shapes;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

public class DioramaBooth : MonoBehaviour
{
    public static DioramaBooth Instance { get; private set; }
    public List<UnityDiorama> unityDioramas = new List<UnityDiorama>();

    /// <summary>
    /// Matches by object name and caches the first PlayMakerFSM in its children; returns null if no
    /// name matches.
    /// </summary>
    public DioramaBehavior ActivateUnityDiorama(string name)
    {
        foreach (var unityDiorama in unityDioramas)
        {
            if (unityDiorama.name == name)
            {
                unityDiorama.gameObject.SetActive(true);
                dioramaFSM = unityDiorama.GetComponentInChildren<PlayMakerFSM>();
                return unityDiorama.GetComponent<DioramaBehavior>();
            }
        }
        return null;
    }

    public Diorama diorama { get; private set; }

    public DioramaBehavior dioramaBeh { get; private set; }
    public PlayMakerFSM dioramaFSM { get; private set; }

    public void BeginDiorama(Diorama diorama, OctScriptContext context)
    {
        if (dioramaBeh != null)
        {
            EndDiorama();
        }

        this.diorama = diorama;

        // A non-null unityPrefab picks the scene-resident path.
        if (diorama.unityPrefab != null)
        {
            // dioramaBeh is assigned before Begin runs, because character constructors read
            // DioramaBooth.Instance.dioramaBeh for their colour.
            dioramaBeh = ActivateUnityDiorama(diorama.unityPrefab);
        }
        else
        {
            dioramaBeh = OctBehavior.InstantiatePrefab<DioramaBehavior>(diorama.prefab);
            dioramaBeh.transform.SetParent(transform, false);
            dioramaBeh.gameObject.SetLayer(13 /* RenderTexture */);
        }


        if (dioramaBeh != null)
        {
            dioramaBeh.Begin(diorama, context);
        }
    }

    public void EndDiorama()
    {
        if (dioramaBeh != null)
        {
            dioramaBeh.End();

            // Instantiated prefabs are destroyed, while scene-resident dioramas are only hidden so
            // they can be activated again.
            if (diorama.unityPrefab == null)
            {
                Destroy(dioramaBeh.gameObject);
            }
            else
            {
                dioramaBeh.gameObject.SetActive(false);
            }
            dioramaBeh = null;
        }

        if (dioramaFSM != null)
        {
            dioramaFSM = null;
        }

        if (diorama != null)
        {
            diorama = null;
        }
    }

    public void Start()
    {
        Instance = this;

        // All scene dioramas start hidden until one is activated by name.
        foreach (var unityDiorama in unityDioramas)
        {
            unityDiorama.gameObject.SetActive(false);
        }
    }
}
