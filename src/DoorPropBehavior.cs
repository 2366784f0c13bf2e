/*
 * When the door's object is enabled, resumes its Animation component on the clip in the actor's
 * first animation layer, with that layer's rate and time, so the view matches the door's current
 * swing. With no actor it plays the closed pose.
 */
using UnityEngine;

public class DoorPropBehavior : WallPropBehavior
{
    public virtual DoorPropActor door
    {
        get
        {
            return this.actor as DoorPropActor;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        Animation anim = GetComponent<Animation>();
        if (anim != null)
        {
            if (this.actor != null)
            {
                // This is a direct cast, so the actor must be a DoorPropActor; the door property
                // returns null instead.
                DoorPropActor door = (DoorPropActor)this.actor;
                anim.Play(door.animations.layers[0].anim);
                AnimationState animState = anim[door.animations.layers[0].anim];
                if (animState != null)
                {
                    animState.speed = door.animations.layers[0].rate;
                    animState.time = door.animations.layers[0].time;
                }
            }
            else
            {
                GetComponent<Animation>().Play("Armature|Closed");
            }
        }
    }
}
