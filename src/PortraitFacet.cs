/*
 * Keeps two 256x256 portrait images per character. One is live, fed by a camera parented to the
 * character's Portrait child. The other comes from the photo booth, rendered from a virtual copy
 * of the character placed in the shared PhotoBooth. When live ends, the last live frame is copied
 * into the booth texture so a still remains. Tick keeps a booth copy present while live-in-booth
 * is set, and otherwise requests one snapshot once the booth texture exists, is uncaptured and the
 * booth is free; the booth's callback removes that copy. Tick also sorts the portrait window by
 * title, prestige and id.
 */
using System;
using UnityEngine;

public class PortraitFacet : CharacterFacet, IOctSavePostLoad {
	/// <summary>
	/// Not saved, so it is false after load; MarkDirty also clears it, so a later Tick takes a
	/// fresh snapshot.
	/// </summary>
	[OctSaveIgnoreField]
	private bool captured;

	private RenderTexture portraitRenderTexture;
	private RenderTexture photoBoothRenderTexture;

	public Camera portraitCam {
		get;
		private set;
	}
	public PortraitUIWindowContents portraitUI {
		get;
		private set;
	}
	public bool live {
		get;
		private set;
	}
	public void SetLive(bool live) {
		this.live = live;
		if (live) {
			if (actor.behavior != null) {
				InitBehavior(actor.behavior);
			}

			// Only player-faction or orderable-ally characters get a portrait window; anyone else
			// has an existing window removed.
			if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction) || character.orderableAlly) {
				if (portraitUI == null) {
					UIWindowBehavior portraitUIWindow = Manager<UIManager>.Instance.AddWindow(Manager<CharacterManager>.Instance.portraitGroup);
					portraitUI = portraitUIWindow.InstanceContents<PortraitUIWindowContents>();
					portraitUI.SetCharacter(character);
				}
			}
			else if (portraitUI != null) {
				UnityEngine.Object.Destroy(portraitUI.gameObject);
				portraitUI = null;
			}
		}
		else {
			// Before the live camera is torn down, the last live frame is kept by copying it into
			// the booth texture.
			if (portraitRenderTexture != null) {
				SavePortraitShot();
			}

			if (portraitUI != null) {
				UnityEngine.Object.Destroy(portraitUI.gameObject);
				portraitUI = null;
			}

			if (portraitCam != null) {
				UnityEngine.Object.Destroy(portraitCam.gameObject);
				portraitCam = null;
			}
		}
	}

	public bool liveInPhotoBooth {
		get;
		private set;
	}
	public void SetLiveInPhotoBooth(bool liveInPhotoBooth) {
		this.liveInPhotoBooth = liveInPhotoBooth;
		if (liveInPhotoBooth) {
			// Claims the booth only when no other target occupies it; Tick retries every frame
			// until it can.
			if (PhotoBooth.Instance.target == null) {
				InstanceInPhotoBooth(false);
			}
		}
		else {
			if (photoBoothBeh != null) {
				// Clears the booth's target only if this facet owns it, so another character shown
				// there is left untouched.
				if (PhotoBooth.Instance.portrait == this) {
					PhotoBooth.Instance.SetTarget(null);
				}
				
				UnityEngine.Object.Destroy(photoBoothBeh.gameObject);
				photoBoothBeh = null;
			}

			if (photoBoothRenderTexture != null) {
				CapturedPhotoBoothShot();
			}
		}
	}
	public CharacterBehavior photoBoothBeh {
		get;
		private set;
	}

	/// <summary>
	/// Given to the booth as the callback for snapshot copies; it removes the virtual copy and
	/// marks the booth image captured.
	/// </summary>
	public void SnapshotCaptured() {
		if (photoBoothBeh != null) {
			if (PhotoBooth.Instance.portrait == this) {
				PhotoBooth.Instance.SetTarget(null);
			}

			UnityEngine.Object.Destroy(photoBoothBeh.gameObject);
			photoBoothBeh = null;
		}

		CapturedPhotoBoothShot();
	}

	/// <summary>
	/// The live texture is returned only when preferPhotoBooth is false, the character is live and
	/// it is not in the booth; every other case gets the booth texture.
	/// </summary>
	public Texture GetTexture(bool preferPhotoBooth = true) {
		if (liveInPhotoBooth) {
			return GetPhotoBoothRenderTexture();
		}
		else {
			if (preferPhotoBooth) {
				return GetPhotoBoothRenderTexture();
			}
			else if (live) {
				return GetPortraitRenderTexture();
			}
			else {
				return GetPhotoBoothRenderTexture();
			}
		}
	}

	public RenderTexture GetPortraitRenderTexture() {
		// Unity's implicit bool check, so a texture that has been destroyed is also recreated
		// here.
		if (portraitRenderTexture) {
			return portraitRenderTexture;
		}

		// 256x256 with a 32-bit depth buffer, cleared to transparent so it shows nothing until the
		// first render.
		portraitRenderTexture = new RenderTexture(256, 256, 32);
		portraitRenderTexture.filterMode = FilterMode.Bilinear;
		portraitRenderTexture.wrapMode = TextureWrapMode.Clamp;

		RenderTexture.active = portraitRenderTexture;
		GL.Clear(true, true, Color.clear);
		RenderTexture.active = null;

		return portraitRenderTexture;
	}
	public RenderTexture GetPhotoBoothRenderTexture() {
		if (photoBoothRenderTexture) {
			return photoBoothRenderTexture;
		}

		photoBoothRenderTexture = new RenderTexture(256, 256, 32);
		photoBoothRenderTexture.filterMode = FilterMode.Bilinear;
		photoBoothRenderTexture.wrapMode = TextureWrapMode.Clamp;

		RenderTexture.active = photoBoothRenderTexture;
		GL.Clear(true, true, Color.clear);
		RenderTexture.active = null;

		return photoBoothRenderTexture;
	}

	public PortraitFacet(OctSaveInitializer initializer) : base(initializer) {}
	public PortraitFacet(global::Character character)
		: base(character, null) {
		Manager<CharacterManager>.Instance.AddPortrait(this);
	}

	public void MarkDirty() {
		captured = false;
	}

	/// <summary>
	/// Re-runs both setters with the loaded flags to rebuild the camera, window and booth copy they
	/// manage.
	/// </summary>
	public void PostLoad() {
		if (!destroyed) {
			SetLive(live);
			SetLiveInPhotoBooth(liveInPhotoBooth);
		}
	}

	public override void InitBehavior(ActorBehavior behavior) {
		base.InitBehavior(behavior);
		if (behavior != null) {
			if (behavior == actor.behavior) {
				// The camera exists only while live and the global live-portraits setting is on;
				// otherwise an existing one is torn down.
				if (live && Manager<SettingsManager>.Instance.GetGlobalBoolValue("Oct.Settings.Global.Graphics.LivePortraits")) {
					if (portraitCam == null) {
						GameObject portraitCamObj = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[16]);
						portraitCam = portraitCamObj.GetComponent<Camera>();
						portraitCam.transform.SetParent(actor.behavior.transform.FindInChildren("Portrait"), false);
						portraitCam.targetTexture = GetPortraitRenderTexture();
						var script = portraitCamObj.GetComponent<PortraitCamera>();
						script.target = actor.behavior.gameObject;
						script.facet = this;
					}
				}
				else if (portraitCam != null) {
					portraitCam.targetTexture = null;
					UnityEngine.Object.Destroy(portraitCam.gameObject);
					portraitCam = null;
				}
			}
		}
		else if (portraitCam != null) {
			portraitCam.targetTexture = null;
			UnityEngine.Object.Destroy(portraitCam.gameObject);
			portraitCam = null;
		}
	}

	void InstanceInPhotoBooth(bool forSnapshot) {
		photoBoothBeh = OctBehavior.InstantiatePrefab<CharacterBehavior>(character.type.prefab);
		photoBoothBeh.SetIsVirtual(true);
		photoBoothBeh.transform.position = PhotoBooth.Instance.transform.position;
		photoBoothBeh.transform.localRotation = PhotoBooth.Instance.transform.rotation;
		photoBoothBeh.transform.parent = PhotoBooth.Instance.transform;
		photoBoothBeh.SetRealtime(true);

		// Off-map characters get valuations rolled if needed and equipment generated before the
		// copy is bound to them.
		if (character.offMap) {
			if (!character.pawn.rolledValuations) {
				character.pawn.RollValuations();
			}

			character.inventory.GenerateEquipment();
		}

		photoBoothBeh.SetActor(character);

		var oldMesh = character.type.prefab.GetComponentInChildren<SkinnedMeshRenderer>();
		var newMesh = photoBoothBeh.GetComponentInChildren<SkinnedMeshRenderer>();
		if (newMesh != null && oldMesh != null) {
			newMesh.localBounds = oldMesh.localBounds;
		}

		// Set animation
		var animation = photoBoothBeh.GetComponent<Animation>();
		// Snapshots always use the default idle; live booth copies use the character's own idle if
		// it has one. A random normalized start time varies the pose.
		string animToUse = "Armature|Idle";
		if (!forSnapshot && character.idleAnimation != null) {
			animToUse = character.idleAnimation;
		}
		
		var animState = animation[animToUse];
		if (animState != null) {
			animation.Play(animToUse);
			animState.normalizedTime = UnityEngine.Random.value;
		}

		foreach (var facet in character.facets) {
			facet.InitBehavior(photoBoothBeh);
		}

		// Only snapshot copies pass SnapshotCaptured as the callback; the live booth copy passes
		// none.
		PhotoBooth.Instance.SetTarget(photoBoothBeh.gameObject, forSnapshot ? SnapshotCaptured : (Action)null, this);
	}

	void SavePortraitShot() {
		if (portraitRenderTexture != null) {
			// While live in the booth, the booth texture is left alone and the live texture is
			// kept.
			if (!liveInPhotoBooth) {
				Graphics.CopyTexture(portraitRenderTexture, GetPhotoBoothRenderTexture());
				portraitRenderTexture.Release();
				portraitRenderTexture = null;
				captured = true;
			}
		}
	}

	void CapturedPhotoBoothShot() {
		if (photoBoothRenderTexture != null) {
			captured = true;
		}
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (liveInPhotoBooth) {
			if (PhotoBooth.Instance.target == null) {
				InstanceInPhotoBooth(false);
			}
		}

		if (portraitUI != null) {
			// For example, title type 2, prestige 35 and id 7 give 20035.007; mages get -10000,
			// and characters without a pawn get 0.
			float key = 0;

			var pawn = character.pawn;
			if (pawn != null) {
				if (pawn.mage) {
					key = -10000;
				}
				else {
					key = (int)pawn.title.type * 10000;
					key += pawn.GetPrestige();
					key += character.id * 0.001f;
				}
			}

			portraitUI.window.SetSortKey(key);
		}

		if (photoBoothRenderTexture != null) {
			// Requires the booth texture to exist already, meaning GetPhotoBoothRenderTexture was
			// called, plus no capture yet and a free booth.
			if (!captured && PhotoBooth.Instance.target == null) {
				// Snapshot
				InstanceInPhotoBooth(true);
			}
		}
	}

	/// <summary>
	/// Frees everything this facet created, clearing the booth target only if this facet owns it,
	/// then releasing both textures.
	/// </summary>
	public override void Destroyed() {
		Manager<CharacterManager>.Instance.RemovePortrait(this);
		
		if (portraitUI != null) {
			UnityEngine.Object.Destroy(portraitUI.gameObject);
			portraitUI = null;
		}

		if (portraitCam != null) {
			UnityEngine.Object.Destroy(portraitCam.gameObject);
			portraitCam = null;
		}

		if (photoBoothBeh != null) {
			if (PhotoBooth.Instance.portrait == this) {
				PhotoBooth.Instance.SetTarget(null);
			}

			UnityEngine.Object.Destroy(photoBoothBeh.gameObject);
			photoBoothBeh = null;
		}
		
		if (portraitRenderTexture != null) {
			portraitRenderTexture.Release();
			portraitRenderTexture = null;
		}

		if (photoBoothRenderTexture != null) {
			photoBoothRenderTexture.Release();
			photoBoothRenderTexture = null;
		}

		base.Destroyed();
	}
}
