/*
 * Registry and driver for effects. It keeps the loaded EffectTypes for lookup by name or id, every
 * live EffectActor, and EffectBehaviors. InstanceEffect constructs an actor whose constructor
 * calls AddActor, which builds a behavior unless the actor's tile layer is hidden. Tick advances
 * each actor by the seconds since its last tick. After a load or level change, RefreshVisible
 * destroys the behaviors and rebuilds one for each visible actor. A debug tool tab opens and
 * closes an effect editor window.
 */
using UnityEngine;
using System.Collections.Generic;

public class EffectsManager : Manager<EffectsManager> {
	/// <summary>
	/// Excluded from saves; the list is refilled by EffectType constructors.
	/// </summary>
	[OctSaveIgnoreField]
	List<EffectType> types = new List<EffectType>();
	public void AddType(EffectType type) {
		types.Add(type);
	}

	public EffectType GetEffectTypeByName(string name) {
		// A linear scan where the first match wins if names repeat; returns null when none
		// matches.
		foreach (EffectType type in types) {
			if (type.name == name) {
				return type;
			}
		}

		return null;
	}

	public EffectType GetEffectTypeById(string id) {
		foreach (EffectType type in types) {
			if (type.id == id) {
				return type;
			}
		}

		return null;
	}

	public delegate void EffectTypeVisitor(EffectType type);
	public void VisitEffectTypes(EffectTypeVisitor visitor) {
		foreach (EffectType type in types) {
			visitor(type);
		}
	}

	List<EffectActor> actors = new List<EffectActor>();
	public void AddActor(EffectActor actor) {
		actors.Add(actor);
		RefreshEffectBehavior(actor);
	}

	public void RemoveActor(EffectActor actor) {
		actors.Remove(actor);
	}

	List<EffectBehavior> behaviors = new List<EffectBehavior>();
	public void AddBehavior(EffectBehavior behavior) { behaviors.Add(behavior); }
	public void RemoveBehavior(EffectBehavior behavior) { behaviors.Remove(behavior); }

    public UnityEngine.Camera editorCamera { get; private set; }
    public void SetEditorCamera(UnityEngine.Camera camera) {
        editorCamera = camera;
    }

	UIWindowBehavior effectEditor;

	public void ShowEditor() {
		// Keeps at most one editor window; HideEditor clears the reference so it can be reopened.
		if (effectEditor == null) {
			effectEditor = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.center);
			effectEditor.InstanceContents<UIEffectEditorWindowContents>();
		}
	}

	public void HideEditor() {
		if (effectEditor != null) {
			GameObject.Destroy(effectEditor.gameObject);
			effectEditor = null;
		}
	}

	public override void BeginInitialization() {
		base.BeginInitialization();

		TabToolEntry rootEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Effects");
		TabToolEntry visualEditorEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, rootEntry, null, "Editor");
		visualEditorEntry.AddActivatedCallback(() => { ShowEditor(); } ).AddDeactivatedCallback(() => { HideEditor(); } );
	}

	public override void ResetGame() {
		// Runs backwards because each actor's destruction calls RemoveActor.
		for (int i = actors.Count - 1; i >= 0; --i) {
			actors[i].Destroy();
		}

		base.ResetGame();
	}

	public override void PostLoad() {
		base.PostLoad();
		RefreshVisible();
	}

	public override void LevelChanged() {
		base.LevelChanged();
		RefreshVisible();
	}

	/// <summary>
	/// An unknown name yields null and creates no actor.
	/// </summary>
	public EffectActor InstanceEffect(string typeName, EffectPositioning positioning) {
		EffectType type = GetEffectTypeByName(typeName);
		if (type == null) {
			return null;
		}
		return InstanceEffect(type, positioning);
	}

	public EffectActor InstanceEffect(EffectType type, EffectPositioning positioning) {
		return new EffectActor(type, positioning);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		for (int i = actors.Count - 1; i >= 0; --i) {
			EffectActor actor = actors[i];
			// The step comes from TimeManager seconds minus the actor's lastTick, not from dt; for
			// example 10.5 - 10.2 gives 0.3. The loop runs backwards because an actor can destroy
			// itself in Tick.
			actor.Tick((float)(Manager<TimeManager>.Instance.seconds - actor.lastTick));
			actor.SetLastTick(Manager<TimeManager>.Instance.seconds);
		}
	}

	void RefreshVisible() {
		// Every listed behavior's GameObject is destroyed before behaviors are rebuilt for all
		// actors.
		for (int i = behaviors.Count - 1; i >= 0; --i) {
			GameObject.Destroy(behaviors[i].gameObject);
		}

		for (int i = 0; i < actors.Count; ++i) {
			RefreshEffectBehavior(actors[i]);
		}
	}

	public void RefreshEffectBehavior(EffectActor effect) {
		// On a hidden layer the behavior is removed; a prefab-based actor then survives only while
		// emit is true.
		if (!Manager<PropManager>.Instance.LayerHidden(effect.tilePos)) {
			if (effect.behavior == null) {
				if (effect.type.unityPrefab != ManagerBehavior.EffectPrefab.None) {
					// The enum value is the index into effectPrefabs. The actor's stored pos, rot
					// and scale are set on the transform before it is parented.
					GameObject go = (GameObject)GameObject.Instantiate(ManagerBehavior.Instance.effectPrefabs[(int)effect.type.unityPrefab]);
					go.name = effect.type.name;
					go.transform.position = effect.pos;
					go.transform.localRotation = effect.rot;
					go.transform.localScale = effect.scale;
					go.transform.parent = ManagerBehavior.Instance.transform;
					EffectBehavior behavior = go.AddComponent<EffectBehavior>();
					effect.SetBehavior(behavior);
				} else {
					GameObject go = new GameObject();
					go.name = effect.type.name;
					go.AddComponent(typeof(EffectBehavior));
					go.transform.position = effect.pos;
					go.transform.localRotation = effect.rot;
					go.transform.localScale = effect.scale;
					go.transform.parent = ManagerBehavior.Instance.transform;
					EffectBehavior behavior = go.GetComponent<EffectBehavior>();
					effect.SetBehavior(behavior);
				}
			}
		} else {
			// Unity's bool conversion is also false for an already destroyed object.
			if (effect.behavior) {
				GameObject.Destroy(effect.behavior.gameObject);
				effect.SetBehavior(null);
			}
		}
	}
}
