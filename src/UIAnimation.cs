/*
 * A base timeline entry that holds a start time and an end time on a controller's clock.
 * Subclasses override Apply, which the controller calls while its time is past start. The base
 * Apply does nothing, and rests rely on that.
 */
using UnityEngine;

public class UIAnimation
{
    public int id { get; private set; }
    private static int nextId = 0;
    public UIAnimationController controller { get; private set; }
    public float start { get; private set; }
    public float end { get; private set; }
    public bool ignoreExceptions { get; private set; }
    public UIAnimation(UIAnimationController controller, float start, float end, bool ignoreExceptions = true)
    {
        this.controller = controller;
        this.start = start;
        this.end = end;
        this.ignoreExceptions = ignoreExceptions;
        // Ids come from a shared static counter, so the first animation gets 1 and later ones get
        // larger ids; the controller uses them to order animations with equal times.
        this.id = nextId = nextId + 1;
    }
    public virtual void Apply()
    {

    }
    public void Snap()
    {
        // With start and end at -1, an interpolating subclass sees the controller's time past its
        // end and writes its final value, as long as that time is above -1.
        start = end = -1f;
        Apply();
    }
}
