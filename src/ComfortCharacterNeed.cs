/*
 * Treats comfort as a running stat. Each tick it sums contributions from the current instinct,
 * outdoor weather, and a nearby lit fire pit or hearth. When a player kingdom exists, the sum is
 * scaled by opinion of the warden, and gains are damped as comfort gets high. The result is added
 * to the Comfort stat as a rate scaled by dt. Each contribution is also recorded as a
 * NeedDeltaReason for GetReasons, and base Tick then turns the stat into the need value.
 */
using UnityEngine;

public class ComfortCharacterNeed : CharacterStatNeed
{
    public ComfortCharacterNeed(CharacterNeedType type) : base(type)
    {
    }

    public ComfortCharacterNeed(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Tick(float dt)
    {
        // Read before any change this tick, so the diminishing-returns factor uses the previous
        // comfort level.
        float comfort = needs.character.stats.GetStatValue("Comfort");

        // Clears the previous pass's reasons before adding new ones; base Tick's own call later
        // finds the same realtime reading and leaves these reasons in place.
        ExpireReasons();
        NeedDeltaReason instinct = NeedDeltaReason.None;
        if (needs.character.instincts.instinct != null)
        {
            instinct = needs.character.instincts.instinct.ComfortState();
            if (instinct.reason != FeelingReason.None)
            {
                AddDeltaReason(instinct);
            }
        }
        float delta = instinct.delta;

        RoomActor room = Manager<RoomManager>.Instance.GetRoomAt(needs.character.tilePos);

        // Weather counts only when the character is not inside an indoor room.
        if (room == null || !room.indoors)
        {
            float outside = 0;
            // Temperature bands: below 10 gives -10, 10 to under 15 gives -5, above 30 gives -10,
            // above 25 up to 30 gives -5, and 15 to 25 gives +5. Any weather event adds -10 more,
            // so 12 degrees with one event gives -15.
            if (Manager<WeatherManager>.Instance.temperature < 10)
            {
                outside -= 10;
                AddDeltaReason(new NeedDeltaReason("It's cold out", -10));
            }
            else if (Manager<WeatherManager>.Instance.temperature < 15)
            {
                outside -= 5;
                AddDeltaReason(new NeedDeltaReason("It's chilly out", -5));
            }
            else if (Manager<WeatherManager>.Instance.temperature > 30)
            {
                outside -= 10;
                AddDeltaReason(new NeedDeltaReason("It's hot out", -10));
            }
            else if (Manager<WeatherManager>.Instance.temperature > 25)
            {
                outside -= 5;
                AddDeltaReason(new NeedDeltaReason("It's too warm out", -5));
            }
            else
            {
                outside += 5;
                AddDeltaReason(new NeedDeltaReason("It's nice out", +5));
            }
            if (Manager<WeatherManager>.Instance.events.Count > 0)
            {
                outside -= 10;
                AddDeltaReason(new NeedDeltaReason("Poor weather", -10));
            }
            delta += outside;
        }

        float tenancy = 0;
        // Only fire pits, with radius 2, and hearths, with radius 3, count. Outdoors they must be
        // within that radius and in line of sight. Indoors they must be in the same room, at any
        // distance. Only completed props are considered.
        PropActor closestHeat = Manager<PropManager>.Instance.ClosestPropByPred(needs.character.tilePos, prop =>
        {
            float radius = 0;
            if (prop is FirePitPropActor)
            {
                radius = 2;
            }
            else if (prop is HearthPropActor)
            {
                radius = 3;
            }
            else
            {
                return false;
            }

            if (room == null || !room.indoors)
            {
                if ((prop.pos - needs.character.pos).magnitude > radius)
                {
                    return false;
                }
                if (needs.character.perception.GetLineOfSight(prop) == false)
                {
                    return false;
                }
            }
            else if (Manager<RoomManager>.Instance.GetRoomAt(prop.tilePos) != room)
            {
                return false;
            }

            return true;
        }, PropState.Completed);
        if (closestHeat != null)
        {
            // Heat counts only if the burner's TryUse succeeds: 15 for a fire pit and 25 for a
            // hearth. An unlit or unfueled source adds nothing.
            if (closestHeat is FirePitPropActor firePit)
            {
                if (firePit.fuelBurner.TryUse())
                {
                    tenancy = 15;
                }
            }
            else if (closestHeat is HearthPropActor hearth)
            {
                if (hearth.fuelBurner.TryUse())
                {
                    tenancy = 25;
                }
            }

            if (tenancy > 0)
            {
                delta += tenancy;
                if (closestHeat is FirePitPropActor)
                {
                    AddDeltaReason(new NeedDeltaReason("Nearby Fire", tenancy));
                }
                else
                {
                    AddDeltaReason(new NeedDeltaReason("Nearby Hearth", tenancy));
                }
            }
        }
        
        // multiply by opinion of warden/host
        if (Manager<KingdomManager>.Instance.playerKingdom != null)
        {
            float pre = delta;
            var warden = needs.character.pawn.GetOpinion(GetWarden(out bool _));
            if (delta > 0)
            {
                // The opinion is mapped from -1..1 to 0..1, and Lerp clamps it. Gains are scaled
                // from 0.66 up to 1.5, and losses the other way round, so good opinion amplifies
                // gains and softens losses. A neutral opinion gives 1.08 for either. Only the
                // change is recorded as a reason.
                delta *= Mathf.Lerp(0.66f, 1.5f, (warden.GetValue(true) + 1) * 0.5f);
            }
            else
            {
                delta *= Mathf.Lerp(1.5f, 0.66f, (warden.GetValue(true) + 1) * 0.5f);
            }
            AddDeltaReason(new NeedDeltaReason(warden.information, delta - pre));
        }

        if (delta > 0)
        {
            if (comfort > 0)
            {
                float pre = delta;
                // Positive deltas are multiplied by 1 - 0.5 × (comfort/100)²: a comfort of 50
                // keeps 87.5% of the gain and a comfort of 100 keeps half.
                delta *= 1 - 0.5f * Mathf.Pow(comfort / 100, 2);
                AddDeltaReason(new NeedDeltaReason("Diminishing Returns", delta - pre));
            }
        }

        // Uses the same dt/60 scaling as the base decay. The float.MinValue and float.MaxValue
        // limits leave the stat effectively unbounded.
        needs.character.stats.DeltaStat("Comfort", delta * (dt / 60f), float.MinValue, float.MaxValue);

        base.Tick(dt);
    }
}
