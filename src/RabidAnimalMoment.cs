/*
 * Runs an event in which animals turn rabid and hunt humanoids. The constructor picks a count
 * scaled by home population and difficulty, samples that many living animals already on the map,
 * and tries to spawn more if too few exist. It then makes all of them rabid participants. Tick
 * keeps each active participant perceiving every humanoid on the map. Once no participant is
 * active, Tick ends the moment, with a toast and celebration if a notification exists. Discovery
 * creates that notification, which Tick keeps updated, and PostLoad reapplies rabies after
 * loading.
 */
using UnityEngine;
using System.Collections.Generic;

public class RabidAnimalMoment : Moment, IOctSavePostLoad
{
    private int count;
    public Notification notification { get; private set; }

    public RabidAnimalMoment(MomentType type, OctScriptContext context) : base(type, context)
    {
        // Random.value + 0.5 spans 0.5 to 1.5. With 10 present at home, difficulty 1 and a random
        // value of 0.5, count is 10; the result is at least 1.
        count = Mathf.Max(Mathf.RoundToInt(Manager<KingdomManager>.Instance.playerKingdom.home.present.Count * Manager<MomentManager>.Instance.difficulty * (Random.value + 0.5f)), 1);
        List<Character> animals = new List<Character>();
        float totalChance = 0.0f;
        Manager<CharacterManager>.Instance.VisitCharacters((Character character) => {
            if (character.offMap == true) return;
            if (character.dead == true) return;
            if (character.rabid == true) return;
            if (character.type.genus != CharacterType.Genus.Animal) return;
            totalChance += 1.0f;
            // Reservoir sampling: the first count animals fill the list. After that, the k-th
            // eligible animal is kept with probability count / k and overwrites a random slot, so
            // every eligible animal has an equal chance. With count 2, the 4th is kept with
            // probability 2/4.
            if (animals.Count < count || Random.value * totalChance <= count)
            {
                if (animals.Count < count)
                {
                    animals.Add(character);
                }
                else
                {
                    animals[Random.Range(0, animals.Count)] = character;
                }
            }
        }, false);
        // Each loop pass is a single spawn attempt, and rejected positions are not retried, so
        // fewer than count animals may result.
        for (int i = animals.Count; i < count; i++)
        {
            CharacterType animalType = null;
            float totalType = 0.0f;
            // Uniform pick among animal types, using the same replacement rule with weight 1 for
            // each type.
            Manager<CharacterManager>.Instance.VisitCharacterTypes((CharacterType potType) => {
                if (potType.genus != CharacterType.Genus.Animal) return;
                totalType += 1.0f;
                if (Random.value * totalType <= 1.0f)
                {
                    animalType = potType;
                }
            });
            // Integer Random.Range excludes its upper bound, so x and z fall in -127 to 126; the
            // spawn tile sits one above the terrain height.
            TilePos spawnPos = new TilePos(Random.Range(-127, 127), 0, Random.Range(-127, 127));
            spawnPos.y = Manager<TerrainManager>.Instance.GetHeight(spawnPos.x, spawnPos.z) + 1;
            // Rejects tiles that are not walkable and reachable, tiles inside the home zone, and
            // tiles within 10 units horizontally of the camera rig.
            if (!Manager<PathingManager>.Instance.IsWalkableAndReachable(null, spawnPos)) continue;
            if (Manager<ZoneManager>.Instance.home != null && Manager<ZoneManager>.Instance.home.tiles.Contains(spawnPos)) continue;
            Vector3 viewPos = CameraController.Instance.transform.parent.position - (Vector3)spawnPos;
            viewPos.y = 0.0f;
            if (viewPos.magnitude < 10.0f) continue;
            Character spawnChar = Manager<CharacterManager>.Instance.GenerateCharacter(animalType, null);
            // A character that cannot be placed is destroyed, not kept.
            if (!spawnChar.TryPlaceOnMap(spawnPos, 1.0f)) spawnChar.Destroy();
            else animals.Add(spawnChar);
        }
        if (animals.Count > 0)
        {
            // Count becomes the real number of animals, and Tick later uses it to choose the
            // singular or plural defeat toast.
            count = animals.Count;
            bool observed = false;
            foreach (Character animal in animals)
            {
                if (animal.observed == true) observed = true;
                animal.BecomeRabid();
                AddParticipant(animal);
            }
            // Discovery happens at once if any chosen animal was already observed.
            if (observed) Discover();
        } else
        {
            // With no animals found or spawned, the moment ends immediately.
            End();
        }
    }

    /// <summary>
    /// Counts living participants: one gives a message naming that animal's type, two or more give
    /// the count, and none gives null.
    /// </summary>
    public string GetNotification()
    {
        Character last = null;
        int stillAlive = 0;
        foreach (Character participant in participants)
        {
            if (participant.dead == true) continue;
            stillAlive++;
            last = participant;
        }
        if (stillAlive > 1)
        {
            return stillAlive + " Rabid animals are attacking!";
        } else if (stillAlive > 0) {
            return "A Rabid " + last.type.name + " is attacking!";
        }
        return null;
    }

    protected override void Discovered()
    {
        base.Discovered();
        foreach (Character participant in participants)
        {
            participant.Observed();
        }
        if (participants.Count > 1) Manager<ToastManager>.Instance.QueueToast("Several animals have turned rabid!", ToastStinger.Neutral, 1.0f);
        else if (participants.Count > 0) Manager<ToastManager>.Instance.QueueToast("An animal has turned rabid!", ToastStinger.Neutral, 1.0f);
        // The notification is anchored on the first participant, or on no character if there are
        // none.
        notification = new Notification(GetNotification(), participants.Count > 0 ? participants[0] : null);
        // Auto-pause happens only while the UI prop is visible.
        if (Manager<PropManager>.Instance.IsVisible("UI")) Manager<TimeManager>.Instance.AutoPause();
    }

    protected override void Ended()
    {
        // The notification is destroyed before base teardown so it does not outlive the moment.
        if (notification != null)
        {
            notification.Destroy();
            notification = null;
        }
        base.Ended();
    }

    public RabidAnimalMoment(OctSaveInitializer initializer) : base(initializer)
    {
        
    }

    /// <summary>
    /// Living participants that are not rabid after loading are made rabid again; dead ones are
    /// skipped.
    /// </summary>
    public void PostLoad()
    {
        foreach (Character participant in participants)
        {
            if (participant.dead == true) continue;
            if (participant.rabid == false) participant.BecomeRabid();
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        Character potentialTarget = null;
        bool defeated = true;
        // Destroyed, dead or perception-less participants do not count. Because the loop runs
        // backwards, potentialTarget ends on the lowest-index active participant.
        for (int i = participants.Count - 1; i >= 0; i--)
        {
            if (participants[i].destroyed == true) continue;
            if (participants[i].dead == true) continue;
            if (participants[i].perception == null) continue;
            defeated = false;
            potentialTarget = participants[i];
            if (discovered) potentialTarget.Observed();
            Manager<CharacterManager>.Instance.VisitCharacters((Character potTarget) => {
                if (potTarget.offMap == true) return;
                if (potTarget.dead == true) return;
                if (potTarget.type.genus != CharacterType.Genus.Humanoid) return;
                participants[i].perception.PerceiveCharacter(potTarget);
            }, false);
        }
        // The toast and celebration appear only if a notification exists, which means the moment
        // was discovered.
        if (defeated)
        {
            if (notification != null)
            {
                if (count > 1) Manager<ToastManager>.Instance.QueueToast("Rabid animals defeated!", ToastStinger.Positive, 1.0f);
                else Manager<ToastManager>.Instance.QueueToast("Rabid animal defeated!", ToastStinger.Positive, 1.0f);
                Manager<FactionManager>.Instance.playerFaction.Celebrate();
            }
            End();
            return;
        }
        if (notification != null)
        {
            // The notification follows an active participant and refreshes its count text each
            // Tick.
            notification.SetActor(potentialTarget);
            notification.SetNotification(GetNotification());
        }
    }
}
