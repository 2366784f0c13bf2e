/*
 * Throws the climbing rope equipped in the Secondary slot toward a climb path link. At least 0.25
 * s after construction, if the link has no projectile yet, it launches a rope projectile on a
 * computed arc with a scripted landing on the link's prop. The verb completes once the link's
 * projectile is no longer in flight. It fails if it has already fired or the equipped item is not
 * a rope.
 */
using UnityEngine;

public class DeployClimbingRopeVerb : Verb
{
    ClimbPropPathingLinkInstance _pathLink;
    public ClimbPropPathingLinkInstance pathLink => this._pathLink;
    ClimbingRopeProjectileActor _projectile;
    public ClimbingRopeProjectileActor projectile => this._projectile;

    private TimeStamp timeToFire = default(TimeStamp);

    bool micro = false;

    public DeployClimbingRopeVerb(ClimbPropPathingLinkInstance pathLink, bool micro = false)
    {
        this._pathLink = pathLink;
        this.micro = micro;
        // The throw delay starts when the verb is constructed, not when it is assigned.
        this.timeToFire = Manager<TimeManager>.Instance.seconds + 0.25f;
    }

    public DeployClimbingRopeVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);
        this.executor.character.inventory.StowAll();
        this.executor.character.SetForward(this.pathLink.prop.pos - this.executor.character.pos);
        this.executor.character.animations.PlayAnimation("Armature|Throw");
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        // This checks the link's projectile, not `_projectile`, so completion follows whatever
        // rope is on the link.
        if (pathLink.projectile != null && !pathLink.projectile.inFlight)
        {
            this.Complete();
        }

        if (Manager<TimeManager>.Instance.seconds > this.timeToFire && this.pathLink.projectile == null)
        {
            // Fire this rope.
            if (this._projectile == null)
            {
                Item equippedItem = this.executor.character.inventory.GetEquipped("Secondary");
                if (equippedItem is InstancedItem instancedItem)
                {
                    if (instancedItem.type is ClimbingRopeInstancedItemType ropeType)
                    {
                        Vector3 end = this.pathLink.GetPosition();
                        Vector3 start = this.executor.character.pos + Vector3.up * 0.75f;


                        Vector3 target = this.pathLink.prop.pos;
                        // The target is the prop's position raised to the link end's height; the
                        // aim point is a quarter of the way from it toward the end.
                        target.y = end.y;

                        // A bit arbitrary a method...
                        Vector3 aim = (Vector3.Lerp(target, end, 0.25f) - start);
                        float distance = aim.magnitude;
                        // Speed grows with distance: 1.25 + max(d - 1, 0) / 2. At d = 5 it is
                        // 3.25, and z = 5 / 3.25 ≈ 1.54 is the flight time.
                        float flat = 1.25f + Mathf.Max(distance - 1.0f, 0.0f) / 2f;

                        float z = (distance / flat);
                        // This is the ballistic launch velocity: the straight-line speed minus
                        // half of gravity × z, so the arc arrives at the aim point after z.
                        Vector3 velocity = aim.normalized * flat - 0.5f * (ProjectileManager.ProjectileGravity * ropeType.projectile.gravity * z);

                        // From our inventory, remove the instance.
                        instancedItem.SetInInventory(null);

                        this._projectile = new ClimbingRopeProjectileActor(this.executor.character, ropeType, instancedItem, this.pathLink, start, velocity, 5f);
                        this._projectile.SetMicro(this.micro);
                        // Landing and rotation use the same duration z as the velocity
                        // calculation, so they finish together.
                        this._projectile.ScriptedLand(this.pathLink.prop, z);
                        // The landing facing is (target - end), clamped per component to at least
                        // the rope type's minForward.
                        this._projectile.RotateTo(this._projectile.rot, Quaternion.LookRotation(Vector3.Max((target - end).normalized, ropeType.projectile.minForward)), z);

                    }
                    else
                    {
                        this.Failed();
                    }
                }
                else
                {
                    this.Failed();
                }
            }
            else
            {
                // `_projectile` is already set but the link has none, so there is nothing left to
                // throw.
                this.Failed();
            }
        }
    }
}
