/*
 * About every 0.5 to 1.5 seconds, recomputes a hygiene target from debris near the character.
 * Every tick it moves the Hygiene stat toward that cached target, rising slowly and falling fast,
 * before base Tick.
 */
using System;
using UnityEngine;

public class HygieneCharacterNeed : CharacterStatNeed
{
    /// <summary>
    /// Cached target between checks; it starts at 0 until the first check runs.
    /// </summary>
    float hygene;
    TimeStamp nextHygieneCheck;

    public HygieneCharacterNeed(CharacterNeedType type) : base(type)
    {
        nextHygieneCheck = Manager<TimeManager>.Instance.seconds;
    }

    public HygieneCharacterNeed(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Tick(float dt)
    {
        if (Manager<TimeManager>.Instance.seconds > nextHygieneCheck)
        {
            nextHygieneCheck = Manager<TimeManager>.Instance.seconds + (0.5f + UnityEngine.Random.value);
            RoomActor room = Manager<RoomManager>.Instance.GetRoomAt(needs.character.tilePos);

            hygene = 0;

            if (room != null && room.indoors)
            {
                // Indoors the target is 100 minus 5 per unit of debris volume on every room tile:
                // a total volume of 4 gives 80.
                foreach (TilePos pos in room.tileIndex)
                {
                    hygene -= Manager<DebrisManager>.Instance.GetTileDebrisVolume(pos) * 5;
                }
                hygene += 100;
            }
            else
            {
                // Outdoors only the 3×3 tiles around the character count, each only if a movement
                // sweep reaches it, against a base of 50.
                for (int x = -1; x <= 1; ++x)
                {
                    for (int z = -1; z <= 1; ++z)
                    {
                        Vector3 to = (Vector3)needs.character.tilePos + new Vector3(x, 0, z);
                        if (Manager<PathingManager>.Instance.Sweep(null, needs.character.pos, ref to, 0.25f, BlockingQuery.Movement))
                        {
                            hygene -= Manager<DebrisManager>.Instance.GetTileDebrisVolume((TilePos)to) * 5;
                        }
                    }
                }
                hygene += 50;
            }
        }

        float current = needs.character.stats.GetStatValue("Hygiene");
        if (current < hygene)
        {
            // Rises by 100 per 120 units of dt but falls by 100 per 30 units, four times faster,
            // and is clamped at the target in both directions.
            current += 100f * dt / 120f;
            if (current > hygene)
            {
                current = hygene;
            }
            needs.character.stats.SetStat("Hygiene", current);
        }
        else if (current > hygene)
        {
            current -= 100f * dt / 30;
            if (current < hygene)
            {
                current = hygene;
            }
            needs.character.stats.SetStat("Hygiene", current);
        }

        base.Tick(dt);
    }
}
