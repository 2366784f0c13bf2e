using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Bones are stored by name so the prefab's mesh can be rebound to any character skeleton that has
/// bones with the same names.
/// </summary>
public class SkinnedCharacterCosmetic : CharacterCosmetic {
    public List<string> bones {
        get;
        private set;
    } = new List<string>();

    public SkinnedCharacterCosmetic(OctDatGlobalInitializer initializer) : base(initializer) {
    }

    public override void PostInit() {
        base.PostInit();

        // For each skinned renderer this reads the first SkinnedMeshRenderer in the children, so
        // with several skinned renderers the same one is processed again and its names would be
        // added twice.
        foreach(Renderer renderer in this.prefab.renderers) {
            if(renderer is SkinnedMeshRenderer) {
                var skin = this.prefab.GetComponentInChildren<SkinnedMeshRenderer>();
                if(skin != null) {
                    foreach(Transform t in skin.bones) {
                        bones.Add(t.name);
                    }

                    // The prefab's own bone links and root hierarchy are dropped after their names
                    // are saved; instances are rebound to the character's bones in SetCharacter.
                    skin.bones = null;

                    if(skin.rootBone != null) {
                        UnityEngine.Object.DestroyImmediate(skin.rootBone.gameObject);
                        skin.rootBone = null;
                    }
                }
            }
        }

        // Animation components on the prefab are removed so they do not drive the mesh in place of
        // the character's skeleton.
        var animations = this.prefab.GetComponents<Animation>();
        foreach(var animation in animations) {
            Object.Destroy(animation);
        }
    }
}
