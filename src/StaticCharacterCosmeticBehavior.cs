/*
 * Attaches a rigid cosmetic to one named bone of a character and places it using the cosmetic's
 * per-bone transforms. SetCharacter and SetBone reparent the cosmetic under the named bone, and
 * SetBone then reapplies the offset. UpdateOffset cancels the parent's scale and applies the
 * matching rotation and translation, mirrored for mirrored copies.
 */
using UnityEngine;

public class StaticCharacterCosmeticBehavior : CharacterCosmeticBehavior {
    public string boneName;
    public void SetBone(string boneName) {
        // Repeating the current bone name does nothing. A new name given before a character is set
        // is only stored.
        if(this.boneName != boneName) {
            this.boneName = boneName;

            if(this.charBeh != null) {
                StaticCharacterCosmetic cos = (StaticCharacterCosmetic)this.cosmetic;
                Transform bone;
                if(charBeh.GetChildTransform(boneName, out bone)) {
                    this.transform.SetParent(bone, false);
                }
                UpdateOffset();
            }
        }
    }

    public override void SetCharacter(CharacterBehavior charBeh) {
        StaticCharacterCosmetic cos = (StaticCharacterCosmetic)this.cosmetic;
        Transform bone;
        if(charBeh.GetChildTransform(boneName, out bone)) {
            this.transform.SetParent(bone, false);
        }
        base.SetCharacter(charBeh);
    }

    public Vector3 GetBoneOffset() {
        StaticCharacterCosmetic cos = (StaticCharacterCosmetic)this.cosmetic;
        Transform bone;
        // Reparents under the bone as well, and returns the raw translation for that bone, or zero
        // when the bone or its entry is missing.
        if(charBeh.GetChildTransform(boneName, out bone)) {
            this.transform.SetParent(bone, false);
            foreach(var emote in cos.boneTransforms) {
                if(emote.bone == boneName) {
                    return emote.translation;
                }
            }
        }
        return Vector3.zero;
    }

    public override void UpdateOffset() {
        // A uniform scale of 1 over the parent's world x scale undoes the parent's scaling. For
        // example, a parent at lossy scale 2 gives a local scale of 0.5.
        this.transform.localScale = Vector3.one * (1.0f / this.transform.parent.lossyScale.x);
        foreach(var emote in ((StaticCharacterCosmetic)this.cosmetic).boneTransforms) {
            if(emote.bone == boneName) {
                Quaternion r = emote.rotation;
                Vector3 t = emote.translation;
                t.x *= baseScale.x;
                t.y *= baseScale.y;
                t.z *= baseScale.z;

                Vector3 totalOffset = r * t;

                if(this.instance != null) {
                    totalOffset += r * this.instance.GetOffset(this.baseScale);
                }

                // Negating x and w of the quaternion and x of the offset mirrors the pose across
                // the plane x = 0.
                if(this.mirrored) {
                    r.x = -r.x;
                    r.w = -r.w;
                    totalOffset.x = -totalOffset.x;
                }

                this.transform.localRotation = r;
                this.transform.localPosition = totalOffset;
                return;
            }
        }

        // A bone with no matching entry gets identity rotation and zero position.
        this.transform.localRotation = Quaternion.identity;
        this.transform.localPosition = Vector3.zero;
    }
}
