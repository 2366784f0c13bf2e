/*
 * Binds a spawned skinned cosmetic to a character's skeleton by looking up, by name, the bones
 * recorded for each skinned renderer of its prefab. The cosmetic is parented under the character's
 * "Root" transform when one is found.
 */
using UnityEngine;
using System.Collections.Generic;

public class SkinnedCharacterCosmeticBehavior : CharacterCosmeticBehavior {
    public override void SetCharacter(CharacterBehavior charBeh) {
        base.SetCharacter(charBeh);
        
        int skinIndex = 0;
        foreach(Renderer renderer in this.renderers) {
            if(renderer is SkinnedMeshRenderer skin) {
                SkinnedCharacterCosmetic sCos = (SkinnedCharacterCosmetic)this.cosmetic;
                // Each renderer takes the names stored for the prefab's renderer at the same place.
                List<string> names = sCos.bones[skinIndex++];
                Transform root;
                if(charBeh.GetChildTransform("Root", out root)) {
                    skin.rootBone = root;
                    this.transform.SetParent(root, false);
                }
                
                Transform[] bones = new Transform[names.Count];
                
                for(int i = 0; i < names.Count; i++) {
                    Transform bone;
                    if(charBeh.GetChildTransform(names[i], out bone)) {
                        // A bone name the character lacks leaves a null slot, which keeps the
                        // array indices in step with the recorded names.
                        bones[i] = bone;
                    }
                }

                skin.bones = bones;
                // Every skinned renderer gets fixed local bounds centred 0.5 up, with size 0.5 by
                // 1 by 0.5.
                skin.localBounds = new Bounds(Vector3.up * 0.5f, new Vector3(0.5f, 1f, 0.5f));
            }
        }
    }
}
