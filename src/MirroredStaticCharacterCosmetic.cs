/*
 * Spawns the cosmetic's prefab twice on the character: once as is, and once with mirrored set,
 * which StaticCharacterCosmeticBehavior.UpdateOffset uses to flip rotation and offset across x.
 * Each copy that instantiates is given this cosmetic, the instance and the character. It is also
 * added to results when a list is passed.
 */
using UnityEngine;
using System.Collections.Generic;

public class MirroredStaticCharacterCosmetic : StaticCharacterCosmetic {
    public MirroredStaticCharacterCosmetic(OctDatGlobalInitializer initializer) : base(initializer) {
    }

    public override void SpawnBehavior(CharacterCosmeticInstance instance, CharacterBehavior charBeh, List<CharacterCosmeticBehavior> results = null) {
        {
            CharacterCosmeticBehavior instAgain = OctBehavior.InstantiatePrefab<CharacterCosmeticBehavior>(this.prefab);
            if(instAgain != null) {
                instAgain.cosmetic = this;
                instAgain.instance = instance;
                instAgain.SetCharacter(charBeh);
                if(results != null) results.Add(instAgain);
            }
        }

        {
            CharacterCosmeticBehavior instAgainAgain = OctBehavior.InstantiatePrefab<CharacterCosmeticBehavior>(this.prefab);
            if(instAgainAgain != null) {
                instAgainAgain.cosmetic = this;
                instAgainAgain.instance = instance;
                instAgainAgain.mirrored = true;
                instAgainAgain.SetCharacter(charBeh);
                if(results != null) results.Add(instAgainAgain);
            }
        }
    }
}
