/*
 * Digs a tile toward a goal terrain type. Each "Dig" animation notification rolls Mining, and a
 * success calls TerrainManager.Dig with a strength scaled by a roll. Tick completes as soon as the
 * tile's type equals the goal, whoever changed it.
 */
using UnityEngine;

public class DigTerrainVerb : Verb
{
    TilePos pos;
    TerrainTileType goal;

    public DigTerrainVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public DigTerrainVerb(TilePos pos, TerrainTileType goal)
    {
        this.pos = pos;
        this.goal = goal;
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        this.executor.character.SetForward(((Vector3)this.pos - this.executor.actor.pos).normalized);

        Character character = (Character)this.executor.actor;
        character.animations.PlayAnimation("Armature|Dig");

        // The returned stamp is discarded; the rate is rolled again on every Dig notification.
        this.RollRate("Mining", 0.25f, true);
        character.inventory.Draw("Primary");
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        from.character.inventory.Stow("Primary");
        base.Unassigned(from, nextVerb);
    }

    public override void Notify(string message)
    {
        base.Notify(message);

        if (message == "Dig")
        {
            this.RollRate("Mining", 0.25f, true);
            Manager<AudioManager>.Instance.PlayOneShot(this.executor.actor.pos, Manager<AudioManager>.Instance.global.GetHandle("DigTerrain"));
            Manager<CameraManager>.Instance.TriggerCameraShake(this.executor.character, 0.0625f, 1);

            Character character = (Character)this.executor.actor;
            if (character.SuccessRoll("Mining", 0.5f, 1f))
            {
                // Strength is 10 × a Mining DistributedRoll that receives the tile's dig
                // difficulty as its lower argument.
                Manager<TerrainManager>.Instance.Dig(this.pos, this.goal, character, 10f * character.DistributedRoll("Mining", Manager<TerrainManager>.Instance.TileDigDifficulty(this.pos), 1));
                character.AwardExperience("Mining", 0.5f);
            }
            else
            {
                // A failed roll gives 0.83 experience, compared with 0.5 for a success.
                character.AwardExperience("Mining", 0.8333333f);
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (Manager<TerrainManager>.Instance.TileType(this.pos) == this.goal)
        {
            this.Complete();
        }
    }
}
