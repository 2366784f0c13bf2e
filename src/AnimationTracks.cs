/*
 * Defines named animation tracks and a list of them that actors look up by name. A track starts
 * with length 0 until InitializePrefab reads the length of the matching clip from a prefab's
 * Animation component. InitializePrefab also sets looping clips to wrap. The IList members forward
 * to the inner list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AnimationTrack : NotifyTrack, IOctSaveIgnore
{
    public string name { get; private set; }
    public float blendTime { get; private set; }
    public int layer { get; private set; }
    public string mixTransform { get; private set; }

    public AnimationTrack() { blendTime = 0.25f; }
    /// <summary>
    /// Length is passed as 0 here. InitializePrefab sets the real length from the clip.
    /// </summary>
    public AnimationTrack(string name, bool loop = false, float blendTime = 0.25f) : base(0f, loop) {
        this.name = name;
        this.blendTime = blendTime;
    }
}

public class AnimationTracks : IList, IOctSaveIgnore
{
    List<AnimationTrack> animations = new List<AnimationTrack>();

    public void AddAnimation(AnimationTrack animation)
    {
        animations.Add(animation);
    }

    public void RemoveAnimation(AnimationTrack animation)
    {
        animations.Remove(animation);
    }

    /// <summary>
    /// Linear search that returns the first track with this name, or null.
    /// </summary>
    public AnimationTrack GetAnimation(string name)
    {
        foreach (var anim in animations)
        {
            if (anim.name == name)
                return anim;
        }

        return null;
    }

    public void InitializePrefab(GameObject prefab)
    {
        // Prefabs without an Animation component, and tracks without a same-named clip, keep
        // length 0.
        var anim = prefab.GetComponent<Animation>();
        if (anim != null)
        {
            foreach (var anim2 in animations)
            {
                var clip = anim.GetClip(anim2.name);
                if (clip != null)
                {
                    anim2.SetLength(clip.length);
                    if (anim2.loop)
                        clip.wrapMode = WrapMode.Loop;
                }
            }
        }
    }

    public bool IsFixedSize
    {
        get
        {
            return ((IList)animations).IsFixedSize;
        }
    }

    public bool IsReadOnly
    {
        get
        {
            return ((IList)animations).IsReadOnly;
        }
    }

    public int Count
    {
        get
        {
            return ((ICollection)animations).Count;
        }
    }

    public bool IsSynchronized
    {
        get
        {
            return ((ICollection)animations).IsSynchronized;
        }
    }

    public object SyncRoot
    {
        get
        {
            return ((ICollection)animations).SyncRoot;
        }
    }

    public object this[int index]
    {
        get
        {
            return ((IList)animations)[index];
        }

        set
        {
            ((IList)animations)[index] = value;
        }
    }

    public int Add(object value)
    {
        // Through the non-generic IList, a List of tracks rejects values of other types with an
        // ArgumentException.
        return ((IList)animations).Add(value);
    }

    public void Clear()
    {
        ((IList)animations).Clear();
    }

    public bool Contains(object value)
    {
        return ((IList)animations).Contains(value);
    }

    public int IndexOf(object value)
    {
        return ((IList)animations).IndexOf(value);
    }

    public void Insert(int index, object value)
    {
        ((IList)animations).Insert(index, value);
    }

    public void Remove(object value)
    {
        ((IList)animations).Remove(value);
    }

    public void RemoveAt(int index)
    {
        ((IList)animations).RemoveAt(index);
    }

    public void CopyTo(Array array, int index)
    {
        ((ICollection)animations).CopyTo(array, index);
    }

    public IEnumerator GetEnumerator()
    {
        // Enumerates the tracks in insertion order.
        return animations.GetEnumerator();
    }
}
