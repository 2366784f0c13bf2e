/*
 * About every 0.5 to 1.5 seconds, estimates light around the character from daylight, lit fuel
 * burners and lit torches carried by perceived characters in the same room, and caches it as -1 to
 * 1. Every tick it writes the Light stat: full light when the character's own torch is lit, zero
 * while resting. Base Tick then turns the stat into the need value.
 */
using System;
using UnityEngine;

public class LightCharacterNeed : CharacterStatNeed
{
    public float worldLight { get; private set; }
    TimeStamp nextLightCheck;

    public LightCharacterNeed(CharacterNeedType type) : base(type)
    {
        nextLightCheck = Manager<TimeManager>.Instance.seconds;
    }

    public LightCharacterNeed(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Tick(float dt)
    {
        if (Manager<TimeManager>.Instance.seconds > nextLightCheck)
        {
            nextLightCheck = Manager<TimeManager>.Instance.seconds + (0.5f + UnityEngine.Random.value);

            RoomActor room = Manager<RoomManager>.Instance.GetRoomAt(needs.character.tilePos);

            worldLight = Manager<TimeManager>.Instance.daylight;

            if (room != null && room.indoors)
            {
                // Indoors, daylight is reduced by 1 and floored at 0, so full daylight of 1
                // becomes 0.
                worldLight = Mathf.Max(worldLight - 1, 0);
            }

            Manager<PropManager>.Instance.VisitProps(prop =>
            {
                FuelBurnerPropFacet burner = prop.GetFacet<FuelBurnerPropFacet>();
                if (burner != null)
                {
                    // Burners count only in the same room (outdoors both rooms are null) and
                    // within 5 units, adding up to 0.5 with a linear falloff: at distance 2 they
                    // add 0.5 × 0.6 = 0.3.
                    if (burner.room != room)
                    {
                        return;
                    }
                    Vector3 offset = burner.actor.pos - needs.character.pos;
                    float dist = offset.magnitude;
                    if (dist > 5)
                    {
                        return;
                    }
                    if (burner.lit)
                    {
                        worldLight += 0.5f * (1 - dist / 5);
                    }
                }
            }, PropState.Completed);

            // A lit torch carried by a perceived character in the same room adds up to 1 with the
            // same falloff: at distance 1 it adds 0.8.
            foreach (CharacterPerception per in needs.character.perception.perceived)
            {
                if (Manager<RoomManager>.Instance.GetRoomAt(per.of.tilePos) != room)
                {
                    continue;
                }
                if (per.of.inventory != null)
                {
                    TorchStackedItem torch = per.of.inventory.GetEquipped("Torch") as TorchStackedItem;
                    if (torch != null)
                    {
                        if (torch.lit)
                        {
                            float dist = (per.position - needs.character.pos).magnitude;
                            if (dist > 5)
                            {
                                continue;
                            }
                            worldLight += 1 * (1 - dist / 5);
                        }
                    }
                }
            }

            // Clamped to 0..1, then mapped to -1..1: a total of 0.3 becomes -0.4.
            worldLight = Mathf.Clamp(worldLight, 0, 1) * 2 - 1;
        }

        float current = worldLight;

        TorchStackedItem equipped = needs.character.inventory.GetEquipped("Torch") as TorchStackedItem;
        if (equipped != null)
        {
            if (equipped.lit == true)
            {
                // The character's own lit torch overrides the estimate with full light, giving a
                // stat of 100.
                current = 1;
            }
        }

        if (needs.character.resting)
        {
            // Resting sets the stat to the neutral 0, whatever the light.
            needs.character.stats.SetStat("Light", 0);
        }
        else
        {
            needs.character.stats.SetStat("Light", current * 100);
        }

        base.Tick(dt);
    }
}
