/*
 * Waters a plant prop from a bucket in a single attempt. Once the Farming-rolled delay passes, a
 * successful roll moves water from the bucket's Contents stat into the target's Water stat and
 * completes. A failed roll fails the verb.
 */
using UnityEngine;

public class DeliverWaterVerb : Verb
{
    private InstancedItem bucket;
    private PropActor target;
    private TimeStamp timeToWater;

    public DeliverWaterVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public DeliverWaterVerb(InstancedItem bucket, PropActor target)
    {
        this.bucket = bucket;
        this.target = target;
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        Character character = (Character)this.executor.actor;

        // Face our target.
        this.executor.character.SetForward((this.target.pos - this.executor.actor.pos).normalized);

        // Start our watering animation.
        this.executor.character.animations.PlayAnimation("Armature|DeliverWater");

        this.timeToWater = this.RollRate("Farming", 1f, true);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (Manager<TimeManager>.Instance.seconds >= this.timeToWater)
        {
            this.timeToWater = this.RollRate("Farming", 1f, true);

            Character character = (Character)this.executor.actor;
            if (character.SuccessRoll("Farming", 0.5f, 1f))
            {
                character.AwardExperience("Farming", 2f);

                // Transfer water from the bucket to our prop.
                float inBucket = this.bucket.GetStat("Contents");

                // This is a plant, so move the water via the stats facet for immediacy.
                StatFacet targetStats = this.target.GetFacet<StatFacet>();
                float currentWater = targetStats.GetStatValue("Water");
                float maximum = targetStats.GetStatMax("Water");
                // The transfer is the smaller of the remaining capacity and the bucket's contents.
                // For example, with Water 3 of 10 and a bucket holding 5, the transfer is 5; with
                // a bucket holding 12, it is 7. A full plant gets 0.
                float transferAmount = Mathf.Min(maximum - currentWater, inBucket);
                targetStats.DeltaStat("Water", transferAmount);

                // The bucket loses exactly what the plant gained, so no water is created or lost.
                this.bucket.DeltaStat("Contents", -transferAmount);

                this.Complete();
            }
            else
            {
                character.AwardExperience("Farming", 3.3333333f);
                // There is no retry; one failed roll ends the verb.
                this.Failed();
            }
        }
    }
}
