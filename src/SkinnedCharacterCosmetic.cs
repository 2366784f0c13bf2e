using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Bones are stored by name, one list per skinned renderer in renderer order, so the prefab's meshes
/// can be rebound to any character skeleton that has bones with the same names.
/// </summary>
public class SkinnedCharacterCosmetic : CharacterCosmetic {
    public List<List<string>> bones {
        get;
        private set;
    } = new List<List<string>>();

    public SkinnedCharacterCosmetic(OctDatGlobalInitializer initializer) : base(initializer) {
    }

    public override void PostInit() {
        base.PostInit();

        // Each skinned renderer has its own bone names read and recorded.
        foreach(Renderer renderer in this.prefab.renderers) {
            if(renderer is SkinnedMeshRenderer) {
                var skin = renderer as SkinnedMeshRenderer;
                if(skin != null) {
                    var names = new List<string>();
                    foreach(Transform t in skin.bones) {
                        names.Add(t.name);
                    }
                    bones.Add(names);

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
