/*
 * Keeps every prop actor, indexed by tile for the position queries, and drives the build,
 * stockpile, zone, area and dig tools. Each tool method calls None to drop the previous tool, then
 * sets buildMode and a selection mode; HandleMouse drives that mode, RefreshPreview spawns
 * previews, and a mouse release commits them. A visibility category is shown while its manual flag
 * or a positive auto count holds it. Tick resolves prefabs, cleans dirty actors, ticks actors
 * round-robin, runs demolitions and rebuilds blueprint draws when dirty, while Initialize
 * fractures demolition prefabs in timed slices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The class reaches itself through Manager&lt;PropManager&gt;.Instance in several places, so the
/// shared instance and this are the same object; world prop state and the state of the active build
/// tool both live here.
/// </summary>
public class PropManager : Manager<PropManager> {
	/// <summary>
	/// NewGame and GameLoaded both set the inherited version to the literal 1, which equals both of
	/// these constants.
	/// </summary>
	public const int VersionRampRoomFix = 1;
	public const int VersionLatest = 1;
	/// <summary>
	/// Passed as the seed of every shatter in SetupDemolition, so every prefab is fractured with
	/// the same seed value.
	/// </summary>
	public static int ShatterSeed = 1;
	/// <summary>
	/// When AddDemolishedFragment pushes the list past this count, one fragment is destroyed; the
	/// list may briefly hold FragmentLimit + 1 entries.
	/// </summary>
	public static int FragmentLimit = 500;
	public static int DecayRate = 1;
	/// <summary>
	/// Upper bound on how many actors the round-robin loop in Tick advances per call; priority
	/// tickers are ticked on top of this.
	/// </summary>
	public static int TicksPerFrame = 100;
	/// <summary>
	/// Seconds after a queued actor's demolishedAt before Tick calls ApplyBuildProgress on it.
	/// </summary>
	public static float DemolishedGracePeriod = 30f;
	/// <summary>
	/// Static, so the debug choice is shared by every caller; TogglePlaceCompleted flips it and
	/// relabels the debug tool entry.
	/// </summary>
	public static bool PlaceCompletedStructures = false;
	/// <summary>
	/// Set by blueprint registration, visibility toggles and level changes; Tick rebuilds both
	/// blueprint command buffers once per dirty flag and clears it before rebuilding.
	/// </summary>
	[OctSaveIgnoreField]
	bool blueprintsDirty;
	/// <summary>
	/// Created lazily on the first dirty Tick together with both command buffers; its null check is
	/// what tells Tick whether the buffers already exist and only need Clear.
	/// </summary>
	Material blueprintDepthMat;
	/// <summary>
	/// Depth-only pass for blueprints, attached to the main camera at CameraEvent.AfterSkybox
	/// before the colour buffer, so it runs first.
	/// </summary>
	CommandBuffer blueprintDepthBuffer;
	CommandBuffer blueprintCommandBuffer;
	/// <summary>
	/// Cursor into actors for the round-robin tick; it walks backward and persists across frames so
	/// later frames continue where the last one stopped.
	/// </summary>
	int propTickIter = 0;
	/// <summary>
	/// Number of pending demolition setups captured at the end of BeginInitialization, used as the
	/// denominator of the "Fracturing Props" status in Initialize.
	/// </summary>
	[OctSaveIgnoreField]
	int demolitionSetupQueueBreadth;

	/// <summary>
	/// Floating preview window, created lazily by RefreshPreview and destroyed by None;
	/// ClearPreview only blanks its fields.
	/// </summary>
	[OctSaveIgnoreField]
	UIPropPreviewWindowContents previewContents;
	/// <summary>
	/// Visibility categories pushed as auto by the current tool; kept so SetBuildingAutoVisibles
	/// can pop exactly these before pushing new ones.
	/// </summary>
	[OctSaveIgnoreField]
	string[] buildingAutoVisibles;

	[field: OctSaveIgnoreField]
	public List<PropBehavior> behaviors { get; private set; } = new List<PropBehavior>();
	public void AddBehavior(PropBehavior behavior) {
		behaviors.Add(behavior);
	}
	public void RemoveBehavior(PropBehavior behavior) {
		behaviors.Remove(behavior);
	}

	/// <summary>
	/// Live fragments of demolished props; public, and the source for random sleep checks in Tick.
	/// </summary>
	public List<PropFragmentBehavior> demolishedFragments = new List<PropFragmentBehavior>();
	public void AddDemolishedFragment(PropFragmentBehavior fragment) {
		demolishedFragments.Add(fragment);
		// Eviction pick: Random.value is cubed, biasing the index toward the start of the list,
		// where the oldest fragments sit. Example with 501 entries: value 0.5 gives 0.125 × 500 =
		// 62.5, which RoundToInt makes 62; value 0.9 gives 0.729 × 500 = 364.5, rounded to 364.
		if (demolishedFragments.Count > FragmentLimit) {
			int index = Mathf.RoundToInt(Mathf.Pow(UnityEngine.Random.value, 3) * (demolishedFragments.Count - 1));
			demolishedFragments[index].Destroy();
		}
	}
	public void RemoveDemolishedFragment(PropFragmentBehavior fragment) {
		demolishedFragments.Remove(fragment);
	}
	/// <summary>
	/// Only acts when the global destruction setting is off: fragments are destroyed, pending
	/// demolitions dropped, and each fractured prefab is destroyed but its source prefab and type
	/// go back to the setup queue, so GetDemolishedPrefab can fracture it again if the setting
	/// returns.
	/// </summary>
	public void ApplyDemolitionSetting() {
		if (!Manager<SettingsManager>.Instance.GetGlobalBoolValue("Oct.Settings.Global.Graphics.Destruction")) {
			// Backward so indices stay valid if Destroy removes the fragment from this list.
			for (int i = demolishedFragments.Count - 1; i >= 0; i--) {
				demolishedFragments[i].Destroy();
			}
			demolitionQueue.Clear();
			// demolishedPrefabs is only enumerated here, and Clear runs after the loop, so the
			// dictionary is not changed while iterating; Object.Destroy itself is deferred by
			// Unity to the end of the frame.
			foreach (var kvp in demolishedPrefabs) {
				AddToDemolitionSetupQueue(kvp.Value.propType, kvp.Key);
				UnityEngine.Object.Destroy(kvp.Value);
			}
			demolishedPrefabs.Clear();
		}
	}

	/// <summary>
	/// Blueprints drawn per renderer with DrawRenderer in Tick, allowing per-prop colour by
	/// faction.
	/// </summary>
	[OctSaveIgnoreField]
    HashSet<PropBaseBehavior> detailedBlueprints = new HashSet<PropBaseBehavior>();
	/// <summary>
	/// Cache of blueprint override materials for detailed blueprints, keyed by mesh, submesh and
	/// colour with supply fixed at 0; entries are never rebuilt once made.
	/// </summary>
	[OctSaveIgnoreField]
	Dictionary<MeshMaterialColorSupply, Material> detailedBlueprintMaterials = new Dictionary<MeshMaterialColorSupply, Material>();
	/// <summary>
	/// Blueprints drawn with GPU instancing; membership also keeps an actor in demolitionQueue from
	/// receiving ApplyBuildProgress after its grace period.
	/// </summary>
	[OctSaveIgnoreField]
	HashSet<PropBaseBehavior> instancedBlueprints = new HashSet<PropBaseBehavior>();
	/// <summary>
	/// Cache of instanced blueprint materials per mesh, submesh, colour and supply bucket; each new
	/// bucket clones a material once.
	/// </summary>
	[OctSaveIgnoreField]
	Dictionary<MeshMaterialColorSupply, Material> instancedBlueprintMaterials = new Dictionary<MeshMaterialColorSupply, Material>();
	/// <summary>
	/// Mesh to renderers using it, filled by AddInstancedBlueprint; Tick walks it to build depth
	/// draws and to bucket renderers by material.
	/// </summary>
	[OctSaveIgnoreField]
	Dictionary<Mesh, HashSet<PropRenderer>> instancedBlueprintMeshes = new Dictionary<Mesh, HashSet<PropRenderer>>();
	/// <summary>
	/// Rebuilt from scratch on each dirty Tick: every visible renderer submesh is grouped by mesh,
	/// submesh, colour and supply so each group becomes one instanced draw series.
	/// </summary>
	[OctSaveIgnoreField]
	Dictionary<MeshMaterialColorSupply, List<PropRenderer>> instancedBlueprintMaterialMeshes = new Dictionary<MeshMaterialColorSupply, List<PropRenderer>>();
	/// <summary>
	/// Shared scratch array of instance matrices; 1023 is the most instances
	/// Graphics/CommandBuffer.DrawMeshInstanced accepts per call, so Tick flushes whenever it
	/// fills.
	/// </summary>
	[OctSaveIgnoreField]
	Matrix4x4[] blueprintMatrices = new Matrix4x4[1023];
	public void BlueprintsDirty() {
		blueprintsDirty = true;
	}

	/// <summary>
	/// The Contains guard means re-adding an existing behavior leaves blueprintsDirty untouched, so
	/// no needless rebuild.
	/// </summary>
	public void AddDetailedBlueprint(PropBaseBehavior behavior) {
		if (!detailedBlueprints.Contains(behavior)) {
			detailedBlueprints.Add(behavior);
			blueprintsDirty = true;
		}
	}
	public void RemoveDetailedBlueprint(PropBaseBehavior behavior) {
		if (detailedBlueprints.Contains(behavior)) {
			detailedBlueprints.Remove(behavior);
			blueprintsDirty = true;
		}
	}
	/// <summary>
	/// Registers each MeshRenderer of the behavior that has a MeshFilter with a shared mesh; other
	/// renderer kinds and meshless renderers are skipped and never drawn as instanced blueprints. A
	/// behavior already present is ignored entirely.
	/// </summary>
	public void AddInstancedBlueprint(PropBaseBehavior behavior) {
		if (!instancedBlueprints.Contains(behavior)) {
			instancedBlueprints.Add(behavior);

			foreach (var renderer in behavior.renderers) {
				if (renderer is MeshRenderer mr) {
					var mf = mr.GetComponent<MeshFilter>();
					if (mf != null && mf.sharedMesh != null) {
						if (!instancedBlueprintMeshes.TryGetValue(mf.sharedMesh, out var renderers)) {
							renderers = new HashSet<PropRenderer>();
							instancedBlueprintMeshes[mf.sharedMesh] = renderers;
						}
						renderers.Add(new PropRenderer(behavior, mr));
					}
				}
			}

			blueprintsDirty = true;
		}
	}
	/// <summary>
	/// Mirror of AddInstancedBlueprint; a fresh PropRenderer finds the stored one because struct
	/// default equality compares the two fields. A mesh whose set becomes empty stays in the
	/// dictionary and simply contributes no draws.
	/// </summary>
	public void RemoveInstancedBlueprint(PropBaseBehavior behavior) {
		if (instancedBlueprints.Contains(behavior)) {
			instancedBlueprints.Remove(behavior);

			foreach (var renderer in behavior.renderers) {
				if (renderer is MeshRenderer mr) {
					var mf = mr.GetComponent<MeshFilter>();
					if (mf != null && mf.sharedMesh != null && instancedBlueprintMeshes.TryGetValue(mf.sharedMesh, out var renderers)) {
						renderers.Remove(new PropRenderer(behavior, mr));
					}
				}
			}

			blueprintsDirty = true;
		}
	}
	/// <summary>
	/// RefreshPreview counts this list right after constructing actors through Activator, so newly
	/// built preview actors are expected to arrive here through AddPreview.
	/// </summary>
	public List<PropActor> previewActors {
		get;
		private set;
	} = new List<PropActor>();
	[field: OctSaveIgnoreField]
	public List<OctBehavior> previewBehaviors { get; private set; } = new List<OctBehavior>();
	/// <summary>
	/// Terrain points flattened for the wall post preview; ClearPreview unflattens each one so the
	/// terrain returns to its prior shape.
	/// </summary>
	List<TilePos> previewFlattenedPoints = new List<TilePos>();
	public void AddPreview(PropActor preview) {
		previewActors.Add(preview);
	}
	public void RemovePreview(PropActor preview) {
		previewActors.Remove(preview);
	}
	[field: OctSaveIgnoreField]
	public List<PropBaseBehavior> slidingBehaviors { get; private set; } = new List<PropBaseBehavior>();
	public void AddSlidingBehavior(PropBaseBehavior slidingBeh) {
		slidingBehaviors.Add(slidingBeh);
	}
	public void RemoveSlidingBehavior(PropBaseBehavior slidingBeh) {
		slidingBehaviors.Remove(slidingBeh);
	}
	/// <summary>
	/// Scratch tile set for stockpile, area and zone outline previews; cleared by ClearPreview
	/// before each rebuild.
	/// </summary>
	[OctSaveIgnoreField]
	HashSet<TilePos> positions = new HashSet<TilePos>();
	/// <summary>
	/// Per prop type, how many existing props the current previews would replace; rebuilt at the
	/// end of each RefreshPreview.
	/// </summary>
	[OctSaveIgnoreField]
	Dictionary<PropType, int> replaces = new Dictionary<PropType, int>();
	/// <summary>
	/// Actors awaiting or undergoing demolition; Tick scans it every frame and
	/// ApplyDemolitionSetting empties it.
	/// </summary>
	[OctSaveIgnoreField]
	List<PropBehavior> demolitionQueue = new List<PropBehavior>();
	/// <summary>
	/// Prefabs still to be fractured; a dictionary so queueing the same prefab twice only
	/// overwrites its type rather than fracturing it twice.
	/// </summary>
	[OctSaveIgnoreField]
	Dictionary<PropBaseBehavior, PropType> demolitionSetupQueue = new Dictionary<PropBaseBehavior, PropType>();
	public void AddToDemolitionQueue(PropBehavior propBeh) {
		demolitionQueue.Add(propBeh);
	}
	public void RemoveFromDemolitionQueue(PropBehavior propBeh) {
		demolitionQueue.Remove(propBeh);
	}
	/// <summary>
	/// Linear scan of the queue, so cost grows with the number of queued demolitions.
	/// </summary>
	public bool IsDemolishing(PropBehavior propBeh) {
		return demolitionQueue.Contains(propBeh);
	}

	public void AddToDemolitionSetupQueue(PropType type, PropBaseBehavior prefab) {
		demolitionSetupQueue[prefab] = type;
	}

	/// <summary>
	/// Sorted by name in BeginInitialization; parents are found by reference through
	/// PropCategory.parent.
	/// </summary>
	[OctSaveIgnoreField]
	List<PropCategory> categories = new List<PropCategory>();
	public void AddCategory(PropCategory category) {
		categories.Add(category);
	}
	/// <summary>
	/// Linear search returning the first category with the id, or null when none matches.
	/// </summary>
	public PropCategory GetCategoryById(string id) {
		foreach (var cat in categories) {
			if (cat.id == id) {
				return cat;
			}
		}
		return null;
	}

	/// <summary>
	/// Free list of link visualizers; AllocVisualizer reuses the one at index 0 before creating a
	/// new GameObject.
	/// </summary>
	[field:OctSaveIgnoreField]
	public List<PropLinkVisualizer> visualizerPool {
		get;
		private set;
	} = new List<PropLinkVisualizer>();
	/// <summary>
	/// RemoveAt(0) shifts the remaining entries, so each reuse costs time proportional to the pool
	/// size. New visualizers are parented to the ManagerBehavior transform at the origin.
	/// </summary>
	public PropLinkVisualizer AllocVisualizer() {
		if (visualizerPool.Count > 0) {
			var result = visualizerPool[0];
			visualizerPool.RemoveAt(0);
			return result;
		} else {
			var ret = new GameObject("PropLinkVis");
			ret.transform.position = Vector3.zero;
			ret.transform.parent = ManagerBehavior.Instance.transform;
			return ret.AddComponent<PropLinkVisualizer>();
		}
	}
	/// <summary>
	/// Returns a visualizer to the pool without touching its GameObject; the caller is responsible
	/// for hiding it.
	/// </summary>
	public void FreeVisualizer(PropLinkVisualizer vis) {
		visualizerPool.Add(vis);
	}

	/// <summary>
	/// Registered categories with their default, listing flag, change callback and tip actions;
	/// saved state lives in visibleStates.
	/// </summary>
	[OctSaveIgnoreField]
	Dictionary<string, VisibleCategory> visibleCategories = new Dictionary<string, VisibleCategory>();
	/// <summary>
	/// A key present here means the category is visible; its state records the manual flag and the
	/// auto push count. Unlike visibleCategories it carries no OctSaveIgnoreField, and PostLoad
	/// drops entries held only by auto.
	/// </summary>
	Dictionary<string, VisibleCategoryState> visibleStates = new Dictionary<string, VisibleCategoryState>();
	public IEnumerable<string> VisibileCategoryKeys() {
		return visibleCategories.Keys;
	}
	/// <summary>
	/// The first registration of a name wins and later calls are ignored. A true default inserts a
	/// manual state directly, without firing onChange or the shown tip.
	/// </summary>
	public void AddVisibileCategory(string category, bool defaultValue, Action onChange = null, string shownAction = null, string hiddenAction = null, bool unlisted = false) {
		if (!visibleCategories.ContainsKey(category)) {
			visibleCategories[category] = new VisibleCategory {
				defaultValue = defaultValue,
				unlisted = unlisted,
				onChange = onChange,
				shownAction = shownAction,
				hiddenAction = hiddenAction,
			};
			if (defaultValue) {
				visibleStates[category] = new VisibleCategoryState {
					manual = defaultValue,
				};
			}
		}
	}
	/// <summary>
	/// Callbacks and tip actions fire only on a change of visibility. Turning on a category already
	/// visible through auto just sets manual; turning off a manual category that still has auto
	/// &gt; 0 just clears manual and it stays visible. Unregistered names are ignored.
	/// </summary>
	public void SetVisibleManual(string category, bool value) {
		if (visibleCategories.TryGetValue(category, out VisibleCategory viscat)) {
			if (value) {
				if (visibleStates.TryGetValue(category, out VisibleCategoryState viscatstate)) {
					viscatstate.manual = true;
					visibleStates[category] = viscatstate;
				} else {
					viscatstate = new VisibleCategoryState {
						manual = true,
					};
					visibleStates[category] = viscatstate;
					if (viscat.shownAction != null) {
						Manager<TipsManager>.Instance.PerformedAction(viscat.shownAction);
					}
					if (viscat.onChange != null) {
						viscat.onChange();
					}
				}
			} else {
				// Turning off a category whose state lacks manual, or that has no state, does
				// nothing, so auto-only visibility cannot be cancelled here.
				if (visibleStates.TryGetValue(category, out VisibleCategoryState viscatstate)) {
					if (viscatstate.manual) {
						viscatstate.manual = false;
						if (viscatstate.auto > 0) {
							visibleStates[category] = viscatstate;
						} else {
							visibleStates.Remove(category);
							if (viscat.hiddenAction != null) {
								Manager<TipsManager>.Instance.PerformedAction(viscat.hiddenAction);
							}
							if (viscat.onChange != null) {
								viscat.onChange();
							}
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Counter-based: the first push creates the state and fires shownAction and onChange; further
	/// pushes only increment. Example: two tools each pushing "Blueprints" give auto = 2 with one
	/// set of callbacks.
	/// </summary>
	public void PushVisibleAuto(string category) {
		if (visibleCategories.TryGetValue(category, out VisibleCategory viscat)) {
			if (visibleStates.TryGetValue(category, out VisibleCategoryState viscatstate)) {
				viscatstate.auto++;
				visibleStates[category] = viscatstate;
			} else {
				viscatstate = new VisibleCategoryState {
					auto = 1,
				};
				visibleStates[category] = viscatstate;
				if (viscat.shownAction != null) {
					Manager<TipsManager>.Instance.PerformedAction(viscat.shownAction);
				}
				if (viscat.onChange != null) {
					viscat.onChange();
				}
			}
		}
	}
	/// <summary>
	/// Only acts when the stored count is positive. With manual set, the decremented count is
	/// written back and the category stays visible; without it, the entry is removed and the hidden
	/// tip and onChange fire.
	/// </summary>
	public void PopVisibleAuto(string category) {
		if (visibleCategories.TryGetValue(category, out VisibleCategory viscat)) {
			if (visibleStates.TryGetValue(category, out VisibleCategoryState viscatstate)) {
				if (viscatstate.auto > 0) {
					viscatstate.auto--;
					if (viscatstate.manual) {
						visibleStates[category] = viscatstate;
					} else {
						visibleStates.Remove(category);
						if (viscat.hiddenAction != null) {
							Manager<TipsManager>.Instance.PerformedAction(viscat.hiddenAction);
						}
						if (viscat.onChange != null) {
							viscat.onChange();
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// False both when the category is hidden and when it is unregistered.
	/// </summary>
	public bool IsVisibleManual(string category) {
		if (visibleStates.TryGetValue(category, out VisibleCategoryState viscatstate)) {
			return viscatstate.manual;
		}
		return false;
	}
	public bool IsVisibleAuto(string category) {
		if (visibleStates.TryGetValue(category, out VisibleCategoryState viscatstate)) {
			return viscatstate.auto > 0;
		}
		return false;
	}
	/// <summary>
	/// Visibility is simply presence of a state; manual and auto are not consulted.
	/// </summary>
	public bool IsVisible(string category) {
		return visibleStates.ContainsKey(category);
	}
	public bool IsUnlisted(string category) {
		if (visibleCategories.TryGetValue(category, out VisibleCategory viscat)) {
			return viscat.unlisted;
		}
		return false;
	}

	[field:OctSaveIgnoreField]
	public List<string> flagMaterials { get; private set; } = new List<string>();
	/// <summary>
	/// BeginInitialization dereferences this to swap shaders on its renderers, so it must be
	/// assigned before that call.
	/// </summary>
	[field: OctSaveIgnoreField]
	public GameObject interactionPointPrefab {
		get;
		private set;
	}

	[field: OctSaveIgnoreField]
	public bool debugEnabled {
		get;
		private set;
	}
	void ToggleDebug() {
		debugEnabled = !debugEnabled;
	}

	/// <summary>
	/// Spatial index from tile to actors there. Queries pass QtrTilePos, CornerPos and WallPos
	/// where a TilePos key is expected, so those convert to a tile and the query then filters for
	/// the exact position. It is not saved; PostLoad rebuilds it from actors.
	/// </summary>
	[OctSaveIgnoreField]
	Dictionary<TilePos, List<PropActor>> tileActorLists = new Dictionary<TilePos, List<PropActor>>();
	/// <summary>
	/// Master list of actors; saved, iterated by the round-robin tick and by the whole-world
	/// queries.
	/// </summary>
	List<PropActor> actors = new List<PropActor>();
	/// <summary>
	/// No duplicate check: adding the same actor twice puts it twice in both lists.
	/// </summary>
	public void AddActor(PropActor actor) {
		actors.Add(actor);
		if (!tileActorLists.TryGetValue(actor.tilePos, out List<PropActor> actorList)) {
			actorList = new List<PropActor>();
			tileActorLists[actor.tilePos] = actorList;
		}
		actorList.Add(actor);
	}
	/// <summary>
	/// Besides the two lists, also drops the actor from the dirty, unresolved and priority
	/// collections so Tick never touches a removed actor through them. The tile bucket is looked up
	/// by the actor's current tilePos.
	/// </summary>
	public void RemoveActor(PropActor actor) {
		if (tileActorLists.TryGetValue(actor.tilePos, out List<PropActor> actorList)) {
			actorList.Remove(actor);
		}
		actors.Remove(actor);
		dirtyActors.Remove(actor);
		unresolved.Remove(actor);
		priorityTickers.Remove(actor);
	}
	/// <summary>
	/// The caller supplies both positions; the index only follows tile changes reported through
	/// here. An equal from and to is a no-op.
	/// </summary>
	public void MoveActor(PropActor actor, TilePos from, TilePos to) {
		if (to != from) {
			if (tileActorLists.TryGetValue(from, out List<PropActor> actorList)) {
				actorList.Remove(actor);
			}
			if (!tileActorLists.TryGetValue(to, out actorList)) {
				actorList = new List<PropActor>();
				tileActorLists[to] = actorList;
			}
			actorList.Add(actor);
		}
	}

	[field: OctSaveIgnoreField]
	public List<PropAccentBehavior> accentBehaviors { get; private set; } = new List<PropAccentBehavior>();
	public void AddAccentBehavior(PropAccentBehavior behavior) {
		accentBehaviors.Add(behavior);
	}
	public void RemoveAccentBehavior(PropAccentBehavior behavior) {
		accentBehaviors.Remove(behavior);
	}

	/// <summary>
	/// Every accent actor; Tick calls UpdateKeyProp on all of them when a demolition passes its
	/// grace period.
	/// </summary>
	public List<PropAccentActor> accents { get; private set; } = new List<PropAccentActor>();
	public void AddAccent(PropAccentActor accent) {
		accents.Add(accent);
	}
	public void RemoveAccent(PropAccentActor accent) {
		accents.Remove(accent);
	}

	/// <summary>
	/// Actors ticked every frame in Tick, independent of the round-robin budget.
	/// </summary>
	HashSet<PropActor> priorityTickers = new HashSet<PropActor>();
	/// <summary>
	/// Static scratch copy of priorityTickers; Tick iterates this copy so ticks may add or remove
	/// priority tickers without breaking enumeration of the HashSet.
	/// </summary>
	static List<PropActor> priorityTickerCache = new List<PropActor>();
	public void AddPriorityTicker(PropActor actor) {
		priorityTickers.Add(actor);
	}
	public void RemovePriorityTicker(PropActor actor) {
		priorityTickers.Remove(actor);
	}

	/// <summary>
	/// Tiles already visited by CastStructure's flood fill, shared across all floors in one call so
	/// each tile is filled at most once.
	/// </summary>
	[OctSaveIgnoreField]
	HashSet<TilePos> structureProcessed = new HashSet<TilePos>();
	/// <summary>
	/// Floor tiles of the component currently being measured in CastStructure; Enclosed also treats
	/// a neighbour in this set as closed.
	/// </summary>
	[OctSaveIgnoreField]
	HashSet<TilePos> structureFloors = new HashSet<TilePos>();
	/// <summary>
	/// Duplicates are allowed, so a corner added twice is updated twice in the next Tick.
	/// </summary>
	public void AddDirtyPostCorner(CornerPos corner) {
		dirtyPostCorners.Add(corner);
	}
	List<CornerPos> dirtyPostCorners = new List<CornerPos>();

	/// <summary>
	/// Actors whose behavior must be refreshed; Tick calls Clean then RefreshPropBehavior on each
	/// and empties the list.
	/// </summary>
	[OctSaveIgnoreField]
	List<PropActor> dirtyActors = new List<PropActor>();
	/// <summary>
	/// Contains keeps each actor once, at a cost linear in the list length.
	/// </summary>
	public void AddDirty(PropActor actor) {
		if (!dirtyActors.Contains(actor)) {
			dirtyActors.Add(actor);
		}
	}
	public void RemoveDirty(PropActor actor) {
		dirtyActors.Remove(actor);
	}

	[field: OctSaveIgnoreField]
	public BuildingMode buildMode {
		get;
		private set;
	}
	/// <summary>
	/// Degrees in 90-degree steps kept within 0 to 270 by RotateFwd and RotateRev, and set directly
	/// by RefreshPreview for wall replacement and "none" or "random" rotation.
	/// </summary>
	public int propRot {
		get;
		private set;
	}
	/// <summary>
	/// Example: 270 + 90 = 360, wrapped to 0. Records direction so the auto-rotation search in
	/// RefreshPreview keeps turning the same way.
	/// </summary>
	void RotateFwd() {
		lastRotFwd = true;
		propRot += 90;
		if (propRot >= 360) {
			propRot -= 360;
		}
	}
	/// <summary>
	/// Example: 0 − 90 = −90, wrapped to 270.
	/// </summary>
	void RotateRev() {
		lastRotFwd = false;
		propRot -= 90;
		if (propRot < 0) {
			propRot += 360;
		}
	}

	[field: OctSaveIgnoreField]
	public PropType buildType {
		get;
		private set;
	}
	[field:OctSaveIgnoreField]
	public PropActor toPlace {
		get;
		private set;
	}
	[field: OctSaveIgnoreField]
	public List<PropType> types { get; private set; } = new List<PropType>();
	public void AddPropType(PropType type) {
		types.Add(type);
	}
	/// <summary>
	/// Source prefab to its fractured copy, filled by SetupDemolition.
	/// </summary>
	[OctSaveIgnoreField]
	Dictionary<PropBaseBehavior, DemolishedPropBehavior> demolishedPrefabs = new Dictionary<PropBaseBehavior, DemolishedPropBehavior>();
	/// <summary>
	/// Returns null while the destruction setting is off. A prefab still in the setup queue is
	/// fractured here on demand, which covers prefabs skipped by Initialize when
	/// ManagerBehavior.SkipMainMenu is set. A prefab never queued yields null.
	/// </summary>
	public DemolishedPropBehavior GetDemolishedPrefab(PropBaseBehavior prefab) {
		if (!Manager<SettingsManager>.Instance.GetGlobalBoolValue("Oct.Settings.Global.Graphics.Destruction")) {
			return null;
		}
		if (demolitionSetupQueue.TryGetValue(prefab, out PropType type)) {
			SetupDemolition(prefab, type);
			demolitionSetupQueue.Remove(prefab);
		}
		if (demolishedPrefabs.TryGetValue(prefab, out DemolishedPropBehavior demPrefab)) {
			return demPrefab;
		}
		return null;
	}

	[OctSaveIgnoreField]
	List<PropAccentType> accentTypes = new List<PropAccentType>();
	public void AddPropAccentType(PropAccentType type) {
		accentTypes.Add(type);
	}

	[field: OctSaveIgnoreField]
	public bool dragging {
		get;
		private set;
	}
	/// <summary>
	/// When true, tiles above layer are hidden; see LayerHidden.
	/// </summary>
	public bool layered {
		get;
		private set;
	}
	/// <summary>
	/// Kept within −16 to 16 by every setter in this file.
	/// </summary>
	public int layer {
		get;
		private set;
	}

	/// <summary>
	/// Actors waiting for a resolvable prefab; Tick resolves up to ten per frame, highest priority
	/// first.
	/// </summary>
	List<PropActor> unresolved = new List<PropActor>();
	public void AddUnresolved(PropActor actor) {
		if (!unresolved.Contains(actor)) {
			unresolved.Add(actor);
		}
	}
	public void RemoveUnresolved(PropActor actor) {
		if (unresolved.Contains(actor)) {
			unresolved.Remove(actor);
		}
	}

	/// <summary>
	/// Keyed by mode.name; the tool methods index it by names such as "Tile", which throws
	/// KeyNotFoundException unless a mode registered that name through AddSelectionMode.
	/// </summary>
	Dictionary<string, PropToolsSelectionMode> selectionModes = new Dictionary<string, PropToolsSelectionMode>();

	/// <summary>
	/// Current selection mode, or null when no tool is active; HandleMouse does nothing
	/// tool-related while it is null.
	/// </summary>
	[OctSaveIgnoreField]
	PropToolsSelectionMode selectionMode;

	public UIVisibilityPopupWindowContents visibilityMenu {
		get;
		private set;
	}

	bool lastRotFwd;

	[OctSaveIgnoreField]
	ZoneType zoneType;
	[OctSaveIgnoreField]
	CommandType commandType;
	TabTool buildTool;
	TabTool workTool;
	TabTool stockpilesTool;

	/// <summary>
	/// Creates the three top-level tabs with sort keys −1000, −900 and −800, so Build, Work and
	/// Stockpiles appear in that order; leaving Work or Stockpiles calls None. Registering
	/// GetPropType lets the save manager resolve PropType references by name.
	/// </summary>
	public PropManager() {
		buildTool = (TabTool)new TabTool(null, "Build", "Oct.Flow.Build", true, -1000).SetActivatedTipAction("Oct.Tips.Building.Activated").SetDeactivatedTipAction("Oct.Tips.Building.Deactivated").SetGlobalKey("Oct.Tools.Build");
		workTool = (TabTool)new TabTool(null, "Work", "Oct.Flow.Work", true, -900).AddDeactivatedCallback(None).SetGlobalKey("Oct.Tools.Work");
		stockpilesTool = (TabTool)new TabTool(null, "Stockpiles", "Oct.Flow.Stockpiles", true, -800).AddDeactivatedCallback(None).SetGlobalKey("Oct.Tools.Stockpiles");
		layer = 0;
		Manager<OctSaveManager>.Instance.AddDataRefLookup(typeof(PropType), GetPropType);
		Shader.SetGlobalTexture("_CrackTex", ManagerBehavior.Instance.CracksTexture);
	}

	/// <summary>
	/// Renders a type preview into a new 128 × 128 texture with a 32-bit depth buffer. If
	/// InstantiateIconPreview returns null, the blank texture is still returned.
	/// </summary>
	public RenderTexture GenerateIcon(PropType type) {
		var propIconCamera = Manager<ItemManager>.Instance.iconCam;
		RenderTexture texture = new RenderTexture(128, 128, 32);
		var behavior = type.InstantiateIconPreview();
		if (behavior != null) {
			behavior.gameObject.SetLayer(11);
			behavior.transform.SetParent(ManagerBehavior.Instance.IconWorkspace, false);
			behavior.UpdatePropMats(type);
			// Bounds come from the preview's prefab renderers; the first renderer seeds them and
			// the rest are encapsulated. With no renderers the bounds stay zero-sized at the
			// origin.
			UnityEngine.Renderer[] renderers = behavior.prefab.renderers;
			Bounds bounds = new Bounds();
			if (renderers.Length != 0) {
				bounds = renderers[0].bounds;
				foreach (UnityEngine.Renderer renderer in renderers) {
					if (renderer != renderers[0]) {
						bounds.Encapsulate(renderer.bounds);
					}
				}
			}
			var center = bounds.center;
			// Shifting by −center puts the bounds' centre at the workspace origin, where the icon
			// camera looks.
			behavior.transform.localPosition = -center;
			var extents = bounds.extents;
			// Orthographic size is half the view height; extents.magnitude is at least every
			// half-extent, so the whole box fits. Example: extents (1, 0.5, 1) give size 1.5.
			ManagerBehavior.Instance.PropIconCamera.orthographicSize = extents.magnitude;
			ManagerBehavior.Instance.PropIconCamera.targetTexture = texture;
			ManagerBehavior.Instance.PropIconCamera.Render();
			// DestroyImmediate removes the preview within this call, so icons for many types can
			// be rendered back to back without leftovers in the workspace.
			UnityEngine.Object.DestroyImmediate(behavior.gameObject);
		}
		return texture;
	}

	/// <summary>
	/// Order matters: selection modes must exist before any tool can run, types are sorted and set
	/// up before icons, icons before category entries that use them, and the demolition breadth is
	/// read last once every type has had a chance to queue prefabs.
	/// </summary>
	public override void BeginInitialization() {
		base.BeginInitialization();
		new TilePropToolsSelectionMode();
		new WallTilePropToolsSelectionMode();
		new QtrTilePropToolsSelectionMode();
		new CornerPropToolsSelectionMode();

		buildTool.SetIcon(PropUIAssets.Instance.buildIcon);
		workTool.SetIcon(PropUIAssets.Instance.mineIcon);
		stockpilesTool.SetIcon(PropUIAssets.Instance.stockpileIcon);

		TabToolEntry conditionEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Props");
		// The caption reflects the static PlaceCompletedStructures at startup;
		// TogglePlaceCompleted keeps it in step afterwards.
		debugPlaceCompleted = new TabToolEntry(Manager<ToolsManager>.Instance.debug, conditionEntry, null, PlaceCompletedStructures ? "Place Complete" : "Place Blueprints").SetModal(false).AddActivatedCallback(TogglePlaceCompleted);
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, conditionEntry, null, "ToggleDebug").SetModal(false).AddActivatedCallback(ToggleDebug);

		// Roofs start hidden and Blueprints shown; "Roofs (Ruler Mode)" is the one
		// RefreshPropBehavior consults while the camera has a third-person target.
		AddVisibileCategory("Roofs", false, RoofsToggled, null, "Oct.Tips.Visibility.Roofs");
		AddVisibileCategory("Roofs (Ruler Mode)", true, RoofsToggled);
		AddVisibileCategory("Blueprints", true, BlueprintsToggled);
		AddVisibileCategory("Blueprints (Combat)", false, BlueprintsToggled);

		// Name order here decides both the order of tool entries and, on equal toolSort, which
		// type becomes a category's icon.
		categories.Sort((cat1, cat2) => cat1.name.CompareTo(cat2.name));
		types.Sort((type1, type2) => type1.name.CompareTo(type2.name));
		foreach (var type in types) {
			if (type.toolName == null) {
				type.toolName = type.name;
			}
			type.Setup();
			// An icon is generated when the first prefab exists, or when there are no prefabs but
			// the first resolvable prefab has one; otherwise iconTexture keeps its prior value.
			if (type.prefabs.Count > 0) {
				if (type.prefabs[0] != null) {
					type.iconTexture = GenerateIcon(type);
				}
			} else if (type.resolvablePrefabs.Count > 0 && type.resolvablePrefabs[0] != null && type.resolvablePrefabs[0].prefab != null) {
				type.iconTexture = GenerateIcon(type);
			}
		}
		// Only root categories start here; AddCategoryToolEntry recurses into children.
		foreach (PropCategory category in categories) {
			if (category.parent == null) {
				AddCategoryToolEntry(category, null);
			}
		}
		foreach (var rend in interactionPointPrefab.GetComponentsInChildren<UnityEngine.Renderer>()) {
			// sharedMaterial is the material asset itself, so the shader swap affects every
			// renderer using those materials, not just this prefab.
			rend.sharedMaterial.shader = ManagerBehavior.Instance.InteractionPointShader;
		}

		new TabToolEntry(stockpilesTool, null, OutlineUIAssets.Instance.add, "Add")
			.AddActivatedCallback(BuildStockpile)
			.SetActivatedTipAction("Oct.Tips.Stockpiles.Mode")
			.SetGlobalKey("Oct.Tools.Stockpiles.Add");
		new TabToolEntry(stockpilesTool, null, OutlineUIAssets.Instance.remove, "Remove").AddActivatedCallback(RemoveStockpile)
			.SetGlobalKey("Oct.Tools.Stockpiles.Remove");

		var farmSection = new TabToolEntry(workTool, null, null, "Farm").SetGlobalKey("Oct.Tools.Work.Farm");
		new TabToolEntry(workTool, farmSection, OutlineUIAssets.Instance.add, "Add").AddActivatedCallback(() => BuildZone(Manager<ZoneManager>.Instance.GetType("Farms")));
		new TabToolEntry(workTool, farmSection, OutlineUIAssets.Instance.remove, "Remove").AddActivatedCallback(() => RemoveZone(Manager<ZoneManager>.Instance.GetType("Farms")));

		// Each foreach iteration has its own type variable in C#, so every entry's callback
		// commands its own type.
		foreach (var type in Manager<CommandManager>.Instance.types) {
			if (type.commands) {
				new TabToolEntry(workTool, null, null, type.name).AddActivatedCallback(() => Command(type));
			}
		}

		// The extra key is passed to this TabToolEntry as a fifth argument; "Oct.Flow.Layers" is
		// the same flow name Tick checks before enabling layer controls.
		digEntry = new TabToolEntry(workTool, null, null, "Dig", "Oct.Flow.Layers").AddActivatedCallback(Dig);

		demolitionSetupQueueBreadth = demolitionSetupQueue.Count;
	}

	TabToolEntry digEntry;

	TabToolEntry debugPlaceCompleted;

	/// <summary>
	/// The icon is the category's own icon or, failing that, the child type with the lowest
	/// toolSort; ties keep the earlier type in name order because the test is strict. Child
	/// categories are added before the category's own types, and the whole scan of categories and
	/// types repeats at each level.
	/// </summary>
	void AddCategoryToolEntry(PropCategory category, TabToolEntry parent) {
		if (category.toolName == null) {
			category.toolName = category.name;
		}
		PropType icon = category.icon;
		if (icon == null) {
			foreach (var type in types) {
				if (type.IsChildOf(category.id)) {
					if (icon == null) {
						icon = type;
					} else {
						if (type.toolSort < icon.toolSort) {
							icon = type;
						}
					}
				}
			}
		}
		category.tool = new TabToolEntry(buildTool, parent, icon != null ? icon.iconTexture : null, category.toolName).SetIconMaterial(ManagerBehavior.Instance.PropCategoryIconMaterial).SetSort(category.toolSort);
		if (category.toolGlobalKey != null) {
			category.tool.SetGlobalKey(category.toolGlobalKey);
		}
		if (category.activatedTipAction != null) {
			category.tool.SetActivatedTipAction(category.activatedTipAction);
		}
		foreach (PropCategory category2 in categories) {
			if (category2.parent == category) {
				AddCategoryToolEntry(category2, category.tool);
			}
		}
		foreach (PropType type in types) {
			if (type.Is(category)) {
				// The lambda captures this iteration's type, so each entry builds its own type;
				// leaving the entry calls None.
				type.tool = new TabToolEntry(buildTool, category.tool, type.iconTexture, type.toolName).SetSort(type.toolSort).AddActivatedCallback(() => Build(type)).AddDeactivatedCallback(None);
				type.tool.SetTooltipProvider(window => UIPropTypeWindowContents.InstanceTooltip(window, type, null, false));
				if (type.toolGlobalKey != null) {
					type.tool.SetGlobalKey(type.toolGlobalKey);
				}
				if (type.activatedTipAction != null) {
					type.tool.SetActivatedTipAction(type.activatedTipAction);
				}
			}
		}
	}

	/// <summary>
	/// Time-sliced fracturing: while setups remain and 0.1 seconds have passed since entry, returns
	/// false to report unfinished work; returns true when the queue is empty, the setting is off or
	/// the main menu is skipped.
	/// </summary>
	public override bool Initialize() {
		float beginningTime = Time.realtimeSinceStartup;
		if (Manager<SettingsManager>.Instance.GetGlobalBoolValue("Oct.Settings.Global.Graphics.Destruction")) {
			if (!ManagerBehavior.SkipMainMenu) {
				while (demolitionSetupQueue.Count > 0) {
					// A dictionary cannot be modified while enumerating, so one entry is taken,
					// removed and the loop broken before the enumerator advances. Which entry
					// comes first is not defined.
					foreach (var kvp in demolitionSetupQueue) {
						SetupDemolition(kvp.Key, kvp.Value);
						demolitionSetupQueue.Remove(kvp.Key);
						break;
					}
					// Example: breadth 40 with 15 left shows "Fracturing Props (25/40)...".
					ManagerBehavior.Instance.SetStatus("Fracturing Props (" + (demolitionSetupQueueBreadth - demolitionSetupQueue.Count) + "/" + demolitionSetupQueueBreadth + ")...");
					if (Time.realtimeSinceStartup - beginningTime >= 0.1f) {
						return false;
					}
				}
			}
		}
		return true;
	}

	/// <summary>
	/// True only for dry tiles whose terrain is Empty or Hollow.
	/// </summary>
	public bool CanBuildAt(TilePos tile) {
		if (Manager<WaterManager>.Instance.WaterAt(tile)) {
			return false;
		}
		if (Manager<TerrainManager>.Instance.TileType(tile) == TerrainTileType.Empty || Manager<TerrainManager>.Instance.TileType(tile) == TerrainTileType.Hollow) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// visibilityMenu is reset only by ClearVisibilityMenu, which is hooked to the window's
	/// onClose, so the toggle follows the window's real lifetime.
	/// </summary>
	public void ToggleVisibilityMenu() {
		if (visibilityMenu == null) {
			ShowVisibilityMenu();
		} else {
			HideVisibilityMenu();
		}
	}

	void ShowVisibilityMenu() {
		UIWindowBehavior behavior = Manager<UIManager>.Instance.AddPopoutWindow(Manager<UIManager>.Instance.trayWindow.visibility);
		this.visibilityMenu = behavior.InstanceContents<UIVisibilityPopupWindowContents>();
		behavior.onClose += ClearVisibilityMenu;
		behavior.AddIgnoreCollapseClick(Manager<UIManager>.Instance.trayWindow.visibility);
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Visibility.Menu");
	}

	void HideVisibilityMenu() {
		if (visibilityMenu != null) {
			UnityEngine.Object.Destroy(visibilityMenu.window.gameObject);
		}
	}

	void ClearVisibilityMenu() {
		visibilityMenu = null;
	}

	/// <summary>
	/// A type with a research entry is usable only when a player kingdom exists and the research is
	/// available to it; types without research and all categories are marked usable.
	/// </summary>
	void UpdateTools() {
		foreach (PropType type in types) {
			if (type.tool != null) {
				if (type.researchEntry != null) {
					if (Manager<KingdomManager>.Instance.playerKingdom != null) {
						type.tool.SetUsable(type.researchEntry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom));
					} else {
						type.tool.SetUsable(false);
					}
				} else {
					type.tool.SetUsable(true);
				}
			}
		}
		foreach (PropCategory category in categories) {
			if (category.tool != null) {
				category.tool.SetUsable(true);
			}
		}
	}

	public override void ResetGame() {
		// Destroy may remove more than one actor, so the index is clamped to the new count.
		// Example: 10 actors, i = 9, the destroy removes 3 → i = Min(8, 6) = 6.
		for (int i = actors.Count - 1; i >= 0; ) {
			actors[i].Destroy();
			i = Mathf.Min(i - 1, actors.Count - 1);
		}
		for (int i = accents.Count - 1; i >= 0; i--) {
			accents[i].Destroy();
		}
		// Clearing the states hides everything without firing callbacks; NewGame or PostLoad
		// reapply visibility afterwards.
		visibleStates.Clear();
		UpdateTools();
		foreach (PropType type in types) {
			type.ResetGame();
		}
		// A fresh index replaces the old one rather than clearing buckets that destroyed actors
		// may still sit in.
		tileActorLists = new Dictionary<TilePos, List<PropActor>>();
		layered = false;
		base.ResetGame();
	}

	public override void NewGame() {
		base.NewGame();
		version = 1;
		foreach (PropType type in types) {
			type.NewGame();
		}
		// Goes through SetVisibleManual so callbacks fire only for categories whose visibility
		// actually changes from the cleared state.
		foreach (var kvp in visibleCategories) {
			SetVisibleManual(kvp.Key, kvp.Value.defaultValue);
		}
	}

	public override void StartPlaying() {
		base.StartPlaying();
		if (Manager<KingdomManager>.Instance.playerKingdom != null) {
			UpdateTools();
		}
	}

	/// <summary>
	/// Types are post-loaded before the index rebuild, then visibility and tools are refreshed last
	/// so RefreshVisible sees the rebuilt state.
	/// </summary>
	public override void PostLoad() {
		base.PostLoad();
		foreach (PropType type in this.types) {
			type.PostLoad();
		}
		// tileActorLists is not saved, so the index is rebuilt from the saved actors list.
		foreach (PropActor actor in actors) {
			if (!tileActorLists.TryGetValue(actor.tilePos, out List<PropActor> actorList)) {
				actorList = new List<PropActor>();
				tileActorLists[actor.tilePos] = actorList;
			}
			actorList.Add(actor);
		}
		// Auto counts come from tool pushes whose list is not saved, so nothing would ever pop
		// them; auto-only entries are removed and manual ones are kept.
		foreach (var kvp in visibleCategories) {
			if (visibleStates.TryGetValue(kvp.Key, out VisibleCategoryState viscatstate)) {
				if (!viscatstate.manual) {
					visibleStates.Remove(kvp.Key);
				}
			}
		}
		RefreshVisible();
		UpdateTools();
	}
	public override void GameLoaded(string filename, string path = null) {
		base.GameLoaded(filename, path);
		version = 1;
	}

	/// <summary>
	/// Clamped to −16 to 16; the level-change broadcast and tray refresh happen only while layered,
	/// as the layer has no visible effect otherwise.
	/// </summary>
	public void SetLevel(int level) {
		layer = Mathf.Clamp(level, -16, 16);
		if (layered) {
			ManagerBehavior.Instance.LevelChanged();
			Manager<UIManager>.Instance.trayWindow.Refresh();
		}
	}

	/// <summary>
	/// Example: layered with layer 2 hides pos.y 3 but not pos.y 2.
	/// </summary>
	public bool LayerHidden(TilePos pos) {
		return layered && pos.y > layer;
	}
	/// <summary>
	/// The clearTip flag lets the scroll-wheel path in Tick enable layers without counting as the
	/// toggle tip action.
	/// </summary>
	public void ToggleLayered(bool clearTip = true) {
		if (clearTip) {
			Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Layers.Toggle");
		}
		layered = !layered;
		ManagerBehavior.Instance.LevelChanged();
		Manager<UIManager>.Instance.trayWindow.Refresh();
	}
	public void UpLevel() {
		layer = Mathf.Min(layer + 1, 16);
		ManagerBehavior.Instance.LevelChanged();
		Manager<UIManager>.Instance.trayWindow.Refresh();
	}
	public void DownLevel() {
		layer = Mathf.Max(layer - 1, -16);
		ManagerBehavior.Instance.LevelChanged();
		Manager<UIManager>.Instance.trayWindow.Refresh();
	}

	public void TogglePlaceCompleted() {
		PlaceCompletedStructures = !PlaceCompletedStructures;
		debugPlaceCompleted.SetCaption(PlaceCompletedStructures? "Place Complete" : "Place Blueprints");
	}

	/// <summary>
	/// Re-evaluates the prefab of every live actor on the tile whose type is in the category and
	/// has resolvable prefabs, so neighbours can pick a new shape after a change.
	/// </summary>
	public void UnresolveResolvables(string categoryId, TilePos tile) {
		if (tileActorLists.TryGetValue(tile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying) {
					if (actor.type.IsChildOf(categoryId)) {
						if (actor.type.resolvablePrefabs.Count > 0) {
							actor.EvaluatePrefab();
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Backward loops keep indices valid if Destroy removes the actor from previewActors. Terrain
	/// is unflattened before positions and replaces are cleared, and the window is blanked rather
	/// than closed.
	/// </summary>
	public void ClearPreview() {
		for (int i = previewActors.Count - 1; i >= 0; i--) {
			previewActors[i].Destroy();
		}
		foreach (OctBehavior behavior in previewBehaviors) {
			UnityEngine.Object.Destroy(behavior.gameObject);
		}
		previewBehaviors.Clear();
		foreach (var point in previewFlattenedPoints) {
			Manager<TerrainManager>.Instance.UnflattenPoint(point);
		}
		previewFlattenedPoints.Clear();
		if (previewContents != null) {
			previewContents.SetTitle(null);
			previewContents.SetSize(null);
			previewContents.SetCost(null);
			previewContents.SetReplaces(null);
			previewContents.SetRotates(false);
		}
		positions.Clear();
		replaces.Clear();
	}
	/// <summary>
	/// Resets every piece of tool state: pops auto visibles, resets the selection mode, clears
	/// previews, closes the preview window and drops the third-person toolbar. The tool methods
	/// call it first so the previous tool's auto visibles are popped before new ones are pushed.
	/// </summary>
	public void None() {
		if (buildingAutoVisibles != null) {
			SetBuildingAutoVisibles(null);
		}
		if (selectionMode != null) {
			selectionMode.Reset();
			selectionMode = null;
		}
		buildMode = BuildingMode.None;
		toPlace = null;
		buildType = null;
		zoneType = null;
		commandType = null;
		ClearPreview();
		dragging = false;
		if (previewContents != null) {
			UnityEngine.Object.Destroy(previewContents.window.gameObject);
			previewContents = null;
		}
		Manager<ToolsManager>.Instance.SetWantThirdPersonToolbar(false);
	}
	/// <summary>
	/// Roof types also auto-show both roof categories so the player can see where roofs go; all
	/// types show both blueprint categories.
	/// </summary>
	public void Build(PropType type) {
		None();
		buildType = type;
		selectionMode = selectionModes[type.selectionMode];
		buildMode = type.buildingMode;
		if (type.IsChildOf("Oct.Props.Categories.Roofs")) {
			SetBuildingAutoVisibles(new string[] { "Roofs", "Roofs (Ruler Mode)", "Blueprints", "Blueprints (Combat)" });
		} else {
			SetBuildingAutoVisibles(new string[] { "Blueprints", "Blueprints (Combat)" });
		}
		Manager<ToolsManager>.Instance.SetWantThirdPersonToolbar(true);
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null) {
			Manager<CameraManager>.Instance.SetThirdPersonCursor(false);
		}
	}
	/// <summary>
	/// Moving an existing prop uses the prop's own type and selection mode but pushes no auto
	/// visibles.
	/// </summary>
	public void Place(PropActor prop) {
		None();
		toPlace = prop;
		buildType = prop.type;
		selectionMode = selectionModes[prop.type.selectionMode];
		buildMode = prop.type.buildingMode;
		Manager<ToolsManager>.Instance.SetWantThirdPersonToolbar(true);
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null) {
			Manager<CameraManager>.Instance.SetThirdPersonCursor(false);
		}
	}
	public void BuildStockpile() {
		None();
		selectionMode = selectionModes["Tile"];
		buildMode = BuildingMode.Stockpile;
		SetBuildingAutoVisibles(new string[] { "Stockpiles" });
	}
	public void RemoveStockpile() {
		None();
		selectionMode = selectionModes["Tile"];
		buildMode = BuildingMode.RemoveStockpile;
		SetBuildingAutoVisibles(new string[] { "Stockpiles" });
	}
	/// <summary>
	/// The zone type's name doubles as a visibility category name; names never registered are
	/// ignored by the push.
	/// </summary>
	public void BuildZone(ZoneType type) {
		None();
		selectionMode = selectionModes["Tile"];
		buildMode = BuildingMode.Zone;
		zoneType = type;
		if (type != null && zoneType != null) {
			SetBuildingAutoVisibles(new string[] { zoneType.name });
		}
	}
	/// <summary>
	/// Removal pushes no visibility category, unlike BuildZone.
	/// </summary>
	public void RemoveZone(ZoneType type) {
		None();
		selectionMode = selectionModes["Tile"];
		buildMode = BuildingMode.RemoveZone;
		zoneType = type;
	}
	public void BuildArea() {
		None();
		selectionMode = selectionModes["Tile"];
		buildMode = BuildingMode.Area;
		SetBuildingAutoVisibles(new string[] { "Areas" });
	}
	public void RemoveArea() {
		None();
		selectionMode = selectionModes["Tile"];
		buildMode = BuildingMode.RemoveArea;
		SetBuildingAutoVisibles(new string[] { "Areas" });
	}
	public void Dig() {
		None();
		selectionMode = selectionModes["Tile"];
		buildMode = BuildingMode.Dig;
	}
	/// <summary>
	/// Commands reuse the Zone build mode with the command's zone type, so HandleMouse commits them
	/// through the same zone path.
	/// </summary>
	public void Command(CommandType type) {
		None();
		selectionMode = selectionModes["Tile"];
		buildMode = BuildingMode.Zone;
		commandType = type;
		zoneType = type.zoneType;
		if (type != null && type.zoneType != null) {
			SetBuildingAutoVisibles(new string[] { type.zoneType.name });
		}
	}
	public void AddSelectionMode(PropToolsSelectionMode mode) {
		selectionModes[mode.name] = mode;
	}

	/// <summary>
	/// Pops the old names before pushing the new ones, so a category in both sets never drops to
	/// zero in between and no hide/show callbacks fire for it. Null only pops. Example: switching
	/// from a roof tool to "Add" stockpiles pops four names and pushes "Stockpiles".
	/// </summary>
	void SetBuildingAutoVisibles(string[] visibiles) {
		if (this.buildingAutoVisibles != null) {
			foreach (string visible in this.buildingAutoVisibles) {
				PopVisibleAuto(visible);
			}
		}
		this.buildingAutoVisibles = visibiles;
		if (buildingAutoVisibles != null) {
			foreach (string visible in this.buildingAutoVisibles) {
				PushVisibleAuto(visible);
			}
		}
	}

	/// <summary>
	/// Roof visibility is decided in RefreshPropBehavior, so every behavior is refreshed, and the
	/// blueprint draws are rebuilt.
	/// </summary>
	public void RoofsToggled() {
		RefreshVisible();
		blueprintsDirty = true;
	}

	public void BlueprintsToggled() {
		blueprintsDirty = true;
	}

	/// <summary>
	/// Layer hiding is also decided in RefreshPropBehavior, so all behaviors and blueprint draws
	/// are refreshed.
	/// </summary>
	public override void LevelChanged() {
		base.LevelChanged();
		RefreshVisible();
		blueprintsDirty = true;
	}

	/// <summary>
	/// Re-setting the position of live surface-snapping actors on the tile lets them settle onto
	/// the changed floor.
	/// </summary>
	public override void FloorShifted(TilePos tilePos) {
		base.FloorShifted(tilePos);
		if (tileActorLists.TryGetValue(tilePos, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying) {
					if (actor.SnapToSurface) {
						actor.SetPos(actor.pos);
					}
				}
			}
		}
	}

	public override void ResearchChanged() {
		base.ResearchChanged();
		UpdateTools();
	}

	/// <summary>
	/// Linear search by name; also serves as the save lookup registered in the constructor. Null
	/// when no type matches.
	/// </summary>
	public PropType GetPropType(string name) {
		foreach (PropType findType in types) {
			if (findType.name == name) {
				return findType;
			}
		}
		return null;
	}

	/// <summary>
	/// Counts any indexed actor, including destroying ones and previews.
	/// </summary>
	public bool PropPresent(TilePos tile) {
		return (tileActorLists.TryGetValue(tile, out List<PropActor> actorList) && actorList.Count > 0);
	}

	/// <summary>
	/// The tilePos check keeps only furniture whose own tile is the queried one, as opposed to
	/// other actors indexed in that bucket.
	/// </summary>
	public FurniturePropActor FurniturePropAt(TilePos tile, PropState state = PropState.Completed, FurniturePropActor ignore = null) {
		if (tileActorLists.TryGetValue(tile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (actor != ignore && !actor.destroying && actor.Included(state)) {
					if (actor is FurniturePropActor furniture && furniture.tilePos == tile) {
						return furniture;
					}
				}
			}
		}
		return null;
	}
	/// <summary>
	/// The filter excludes: an actor for which it returns true is skipped and the search continues.
	/// </summary>
	public TilePropActor TilePropAt(TilePos tile, PropState state = PropState.Completed, PropActor ignore = null, Func<TilePropActor, bool> filter = null) {
		if (tileActorLists.TryGetValue(tile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (actor != ignore && !actor.destroying && actor.Included(state)) {
					if (actor is TilePropActor tileProp) {
						if (filter == null || !filter.Invoke(tileProp)) {
							return tileProp;
						}
					}
				}
			}
		}
		return null;
	}
	/// <summary>
	/// The bucket is found through the quarter's tile, then only an actor on the exact quarter is
	/// returned.
	/// </summary>
	public QtrTilePropActor QtrTilePropAt(QtrTilePos qtrTile, PropState state = PropState.Completed, PropActor ignore = null) {
		if (tileActorLists.TryGetValue(qtrTile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (actor != ignore && !actor.destroying && actor.Included(state)) {
					if (actor is QtrTilePropActor quarterProp && quarterProp.qtrTile == qtrTile) {
						return quarterProp;
					}
				}
			}
		}
		return null;
	}
	public DetailPropActor DetailPropAt(QtrTilePos qtrTile, PropState state = PropState.Completed, PropActor ignore = null) {
		if (tileActorLists.TryGetValue(qtrTile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (actor != ignore && !actor.destroying && actor.Included(state)) {
					if (actor is DetailPropActor detail && !actor.destroying && detail.qtrTile == qtrTile) {
						return detail;
					}
				}
			}
		}
		return null;
	}
	/// <summary>
	/// With a yaw other than Any, actors in the category but facing another way are skipped rather
	/// than ending the search.
	/// </summary>
	public bool PropCategoryPresent(TilePos tile, string categoryId, PropState state = PropState.Completed, PropYaw yaw = PropYaw.Any) {
		if (tileActorLists.TryGetValue(tile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor.Included(state)) {
					if (actor.type.IsChildOf(categoryId)) {
						if (yaw != PropYaw.Any) {
							if (!IsPropYaw((int)actor.rot.iyaw, yaw)) {
								continue;
							}
						}
						return true;
					}
				}
			}
		}
		return false;
	}
	/// <summary>
	/// A wall counts as present under the same type and state rules as WallAt.
	/// </summary>
	public bool WallPresent(WallPos wallPos, WallTypes types = WallTypes.TallAndDoorsAndDoorways, PropState state = PropState.Completed) {
		return WallAt(wallPos, types, state) != null;
	}
	/// <summary>
	/// Walls live in the bucket of wallPos.wallTilePos and must face wallPos.wallYaw. Because
	/// &amp;&amp; binds tighter than ||, a door is skipped when it is short and Short is not
	/// requested, or whenever Door is not requested; doorways follow the same rule with Doorway. A
	/// plain wall is returned when tall, or when Short is requested.
	/// </summary>
	public WallPropActor WallAt(WallPos wallPos, WallTypes types = WallTypes.TallAndDoorsAndDoorways, PropState state = PropState.Completed) {
		if (tileActorLists.TryGetValue(wallPos.wallTilePos, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor.Included(state)) {
					int yaw = actor.rot.iyaw;
					if (IsPropYaw(yaw, wallPos.wallYaw)) {
						if (actor is DoorPropActor door) {
							if (door.IsShortWall() && (types & WallTypes.Short) == WallTypes.None || (types & WallTypes.Door) == WallTypes.None) {
								continue;
							}
							return door;
						} else if (actor is DoorwayPropActor doorway) {
							if (doorway.IsShortWall() && (types & WallTypes.Short) == WallTypes.None || (types & WallTypes.Doorway) == WallTypes.None) {
								continue;
							}
							return doorway;
						} else if (actor is WallPropActor wallBeh) {
							if (!wallBeh.IsShortWall() || (types & WallTypes.Short) != WallTypes.None) {
								return wallBeh;
							}
						}
					}
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Attachments are looked up through wallPos.tilePos, unlike WallAt, and must match the whole
	/// WallPos.
	/// </summary>
	public WallAttachedPropActor WallAttachmentAt(WallPos wallPos, PropState state = PropState.Completed, PropActor ignore = null) {
		if (tileActorLists.TryGetValue(wallPos.tilePos, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (actor != ignore && !actor.destroying && actor.Included(state)) {
					if (actor is WallAttachedPropActor wallProp && wallProp.wallPos == wallPos) {
						return wallProp;
					}
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Returns the first post in the corner's tile bucket, without checking destroying or state.
	/// </summary>
	public WallPostPropActor WallPostAt(CornerPos corner) {
		if (tileActorLists.TryGetValue(corner, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (actor is WallPostPropActor postActor) {
					return postActor;
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Linear scan over every accent in the world.
	/// </summary>
	public WallPostPropAccentActor WallPostAccentAt(CornerPos corner) {
		foreach (PropAccentActor accent in accents) {
			if (accent is WallPostPropAccentActor postAccent && postAccent.cornerPos == corner) {
				return postAccent;
			}
		}
		return null;
	}

	/// <summary>
	/// Each right angle tests its own flag; any other yaw passes only when all the bits of
	/// PropYaw.Any are set in propYaw.
	/// </summary>
	public static bool IsPropYaw(int yaw, PropYaw propYaw) {
		if (yaw == 0) {
			return (propYaw & PropYaw.Zero) == PropYaw.Zero;
		} else if (yaw == 90) {
			return (propYaw & PropYaw.Ninety) == PropYaw.Ninety;
		} else if (yaw == 180) {
			return (propYaw & PropYaw.OneEighty) == PropYaw.OneEighty;
		} else if (yaw == 270) {
			return (propYaw & PropYaw.TwoSeventy) == PropYaw.TwoSeventy;
		} else {
			return (propYaw & PropYaw.Any) == PropYaw.Any;
		}
	}

	/// <summary>
	/// Also skips actors being removed from the world and requires the actor to cover the exact
	/// quarter; the first such actor with storage wins.
	/// </summary>
	public StoragePropFacet StorageAt(QtrTilePos qtr) {
		if (tileActorLists.TryGetValue(qtr, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && !actor.removingFromWorld && actor.Included(PropState.StartedOrCompleted) && actor.Includes(qtr)) {
					if (actor.storage != null) {
						return actor.storage;
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the first live actor in the state, optionally facing one of the yaws in the mask,
	/// skipping ignore.
	/// </summary>
	public PropActor PropAt(TilePos tile, PropState state = PropState.Completed, PropYaw yaw = PropYaw.Any, PropActor ignore = null) {
		if (tileActorLists.TryGetValue(tile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor != ignore && actor.Included(state)) {
					if (yaw != PropYaw.Any) {
						if (!IsPropYaw((int)actor.rot.iyaw, yaw)) {
							continue;
						}
					}
					return actor;
				}
			}
		}
		return null;
	}
	public PropActor PropCategoryAt(TilePos tile, string categoryId, PropState state = PropState.Completed, PropYaw yaw = PropYaw.Any, PropActor ignore = null) {
		if (tileActorLists.TryGetValue(tile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor != ignore && actor.Included(state) && actor.type.IsChildOf(categoryId)) {
					if (yaw != PropYaw.Any) {
						if (!IsPropYaw((int)actor.rot.iyaw, yaw)) {
							continue;
						}
					}
					return actor;
				}
			}
		}
		return null;
	}
	public PropActor PropTypeAt(TilePos tile, PropType type, PropState state = PropState.Completed, PropYaw yaw = PropYaw.Any, PropActor ignore = null) {
		if (tileActorLists.TryGetValue(tile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor != ignore && actor.Included(state) && actor.type == type) {
					if (yaw != PropYaw.Any) {
						if (!IsPropYaw((int)actor.rot.iyaw, yaw)) {
							continue;
						}
					}
					return actor;
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Detail and quarter-tile props must sit on the exact quarter; any other actor indexed in the
	/// tile matches whatever quarter is asked.
	/// </summary>
	public PropActor QtrPropCategoryAt(QtrTilePos qtrTile, string categoryId, PropState state = PropState.Completed, PropYaw yaw = PropYaw.Any, PropActor ignore = null) {
		if (tileActorLists.TryGetValue(qtrTile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor != ignore && actor.Included(state) && actor.type.IsChildOf(categoryId)) {
					if (actor is DetailPropActor detail) {
						if (detail.qtrTile != qtrTile) {
							continue;
						}
					} else if (actor is QtrTilePropActor qtrTileProp) {
						if (qtrTileProp.qtrTile != qtrTile) {
							continue;
						}
					}
					if (yaw != PropYaw.Any) {
						if (!IsPropYaw((int)actor.rot.iyaw, yaw)) {
							continue;
						}
					}
					return actor;
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Same quarter rules as QtrPropCategoryAt, matching the exact placement type instead of a
	/// category.
	/// </summary>
	public PropActor QtrPropTypeAt(QtrTilePos qtrTile, IQtrTilePlacement type, PropState state = PropState.Completed, PropYaw yaw = PropYaw.Any, PropActor ignore = null) {
		if (tileActorLists.TryGetValue(qtrTile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor != ignore && actor.Included(state) && actor.type == type) {
					if (actor is DetailPropActor detail) {
						if (detail.qtrTile != qtrTile) {
							continue;
						}
					} else if (actor is QtrTilePropActor qtrTileProp) {
						if (qtrTileProp.qtrTile != qtrTile) {
							continue;
						}
					}
					if (yaw != PropYaw.Any) {
						if (!IsPropYaw((int)actor.rot.iyaw, yaw)) {
							continue;
						}
					}
					return actor;
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Scans every actor; tile distance is Euclidean and strict. Example: radius 2 and an actor
	/// offset (1, 0, 1) give 1.414 &lt; 2, so true.
	/// </summary>
	public bool PropNearby(TilePos tile, float radius, PropState state = PropState.Completed) {
		foreach (PropActor actor in actors) {
			if (!actor.destroying && actor.Included(state)) {
				if ((tile - actor.tilePos).magnitude < radius) {
					return true;
				}
			}
		}
		return false;
	}
	/// <summary>
	/// The distance test comes before the predicate, so pred runs only for actors nearer than the
	/// best so far; on equal distance the earlier actor stays.
	/// </summary>
	public PropActor ClosestPropByPred(TilePos tile, PropPred pred, PropState state = PropState.Completed) {
		PropActor result = null;
		float dist = float.MaxValue;
		foreach (PropActor actor in actors) {
			if (!actor.destroying && actor.Included(state)) {
				float newDist = (tile - actor.tilePos).magnitude;
				if (newDist < dist) {
					if (pred(actor)) {
						result = actor;
						dist = newDist;
					}
				}
			}
		}
		return result;
	}
	public PropActor HighestScoringPropByPred(PropScorePred pred, PropState state = PropState.Completed) {
		return HighestScoringPropByPred(pred, out float _, state);
	}
	/// <summary>
	/// bestScore starts at 0, so only positive scores can win and the result is null when every
	/// score is zero or below; the profiler marker times the whole scan.
	/// </summary>
	public PropActor HighestScoringPropByPred(PropScorePred pred, out float bestScore, PropState state = PropState.Completed) {
		PropActor result = null;
		using (var profile = new ProfilerMarker("HighestScoringPropByPred").Auto()) {
			bestScore = 0;
			foreach (PropActor actor in actors) {
				if (!actor.destroying && actor.Included(state)) {
					float score = pred(actor);
					if (score > bestScore) {
						result = actor;
						bestScore = score;
					}
				}
			}
		}
		return result;
	}
	public PropActor PropByPred(PropPred pred, PropState state = PropState.Completed) {
		foreach (var actor in actors) {
			if (!actor.destroying && actor.Included(state) && pred(actor)) {
				return actor;
			}
		}
		return null;
	}
	/// <summary>
	/// Sums in-progress counts for the command over live, fully built production props.
	/// </summary>
	public int ProductionInProgress(ProductionCommand command) {
		int result = 0;
		foreach (var actor in actors) {
			if (!actor.destroying && actor.buildComplete) {
				if (actor is ProductionPropActor propActor) {
					result += propActor.InProgress(command);
				}
			}
		}
		return result;
	}
	/// <summary>
	/// Picks a strategic target and a firing spot, then spawns and places a catapult aimed at it.
	/// Returns null when no target qualifies or no hostile owner can be spawned.
	/// </summary>
	public PropActor PlaceCatapult(Party party, TilePos? at = null) {
		Vector3 spawnAt = Vector3.negativeInfinity;
		var catapultType = Manager<PropManager>.Instance.GetPropType("Catapult") as CatapultPropType;
		// Moves pos onto the floor, requires a clear, walkable, zero-strategy-value, empty 3 × 3
		// footprint, then traces a shot and accepts it if it lands on the address or hits a prop
		// while falling.
		bool CanFireFrom(ref Vector3 pos, Vector3 floor, StrategicAddress address) {
			TilePos tile = (TilePos)pos;
			if (!tile.IsInBounds()) {
				return false;
			}
			// The floor is found by dropping from y = 33; results at or below −16 are rejected.
			pos.y = 33f;
			pos.y = Manager<PathingManager>.Instance.GetFloorBelow(null, pos, BlockingQuery.Pathing, out BlockingResult _);
			if (pos.y <= -16f) {
				return false;
			}
			if (!catapultType.CanPlace((TilePos)pos, 0)) {
				return false;
			}
			tile = (TilePos)pos;
			for (int x = -1; x <= 1; x++) {
				for (int z = -1; z <= 1; z++) {
					TilePos neighbor = tile + new TilePos(x, 0, z);
					if (!neighbor.IsInBounds()) {
						return false;
					}
					if (Manager<StrategyManager>.Instance.GetValue(neighbor) > 0f) {
						return false;
					}
					if (!Manager<PathingManager>.Instance.IsWalkableAndReachable(null, neighbor)) {
						return false;
					}
					if (Manager<TerrainManager>.Instance.TileType(neighbor) != TerrainTileType.Empty) {
						return false;
					}
				}
			}
			Vector3 origin = pos + Vector3.up * 1.75f;
			Vector3 delta = floor - origin;
			float distance = delta.magnitude;
			float speed = 12.5f;
			float flightTime = distance / speed;
			// Solves x = v·t + ½·g·t² for v: delta.normalized × speed equals delta / t, and
			// subtracting ½·g·t adds the lift gravity will take back over the flight. Example: a
			// 25-unit shot at speed 12.5 takes t = 2 seconds.
			Vector3 velocity = delta.normalized * speed - 0.5f * (ProjectileManager.ProjectileGravity * catapultType.projectile.gravity * flightTime);
			ProjectileHitResult hit = Manager<ProjectileManager>.Instance.Trace(catapultType.projectile, origin, velocity, null);
			if ((int)(StrategicAddress)hit.at == (int)address) {
				return true;
			}
			if (hit.actor is PropActor && hit.dir.y < 0f) {
				return true;
			}
			return false;
		}
		StrategicAddress target = Manager<StrategyManager>.Instance.PickTarget((StrategicAddress address) => {
			Vector3 floor = (Vector3)address;
			floor.y = 33f;
			// A target is rejected when its floor, found dropping from y = 33, maps back to a
			// different address.
			floor.y = Manager<PathingManager>.Instance.GetFloorBelow(null, floor, BlockingQuery.Movement, out BlockingResult _);
			if ((int)(StrategicAddress)floor != (int)address) {
				return false;
			}
			if (at.HasValue) {
				Vector3 pos = (Vector3)at.Value;
				if (CanFireFrom(ref pos, floor, address)) {
					spawnAt = pos;
					return true;
				}
			} else {
				for (int attempt = 0; attempt < 5; attempt++) {
					float angle = UnityEngine.Random.value * 360f;
					// The Clamp calls return 16 and 64 unchanged, so the spot lies between 16 and
					// 64 units away in five random tries.
					float distance = OctoberMath.DistributedRandom(Mathf.Clamp(16f, 4f, 48f), Mathf.Clamp(64f, 32f, 96f), 2f);
					Vector3 pos = floor + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
					if (CanFireFrom(ref pos, floor, address)) {
						spawnAt = pos;
						return true;
					}
				}
			}
			return false;
		});
		// spawnAt holds the ref-adjusted floor position from the accepted CanFireFrom and is only
		// meaningful once a valid target was found.
		if ((int)target == (int)StrategicAddress.Invalid) {
			return null;
		}
		Vector3 facing = (Vector3)target - spawnAt;
		facing.y = 0f;
		if (party == null) {
			// Without a party, a hostile human is debug-spawned at the site and its party owns the
			// catapult.
			Character character = Manager<CharacterManager>.Instance.DebugSpawn(Manager<CharacterManager>.Instance.GetTypeByName("Human"), "Hostile", spawnAt);
			if (character != null) {
				party = character.pawn.party;
			} else {
				return null;
			}
		}
		// The yaw comes from LookRotation of the horizontal facing, rounded to whole degrees.
		CatapultPropActor catapult = new CatapultPropActor(catapultType, 0, spawnAt, Mathf.RoundToInt(Quaternion.LookRotation(facing, Vector3.up).eulerAngles.y), party.faction);
		catapult.SetTarget(target);
		catapult.Place();
		catapult.SetParty(party);
		return catapult;
	}
	/// <summary>
	/// A detail prop blocks items on its own quarter, a quarter-tile prop blocks its quarter when
	/// its type forbids items, and a tile prop decides per quarter; other actors never block.
	/// </summary>
	public bool ItemAllowedAt(QtrTilePos qtr) {
		if (tileActorLists.TryGetValue(qtr, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor.Included(PropState.PlacedStartedOrCompleted)) {
					if (actor is DetailPropActor detail) {
						if (detail.qtrTile == qtr) {
							return false;
						}
					} else if (actor is QtrTilePropActor qtrTileProp) {
						if (qtrTileProp.qtrTile == qtr && !qtrTileProp.qtrType.itemsAllowed) {
							return false;
						}
					} else if (actor is TilePropActor tileProp && !tileProp.ItemAllowed(qtr)) {
						return false;
					}
				}
			}
		}
		return true;
	}
	/// <summary>
	/// Like ItemAllowedAt, but existing detail props do not block further detail props here.
	/// </summary>
	public bool DetailPropAllowedAt(QtrTilePos qtr) {
		if (tileActorLists.TryGetValue(qtr, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor.Included(PropState.PlacedStartedOrCompleted)) {
					if (actor is QtrTilePropActor qtrTileProp) {
						if (qtrTileProp.qtrTile == qtr && !qtrTileProp.qtrType.detailPropsAllowed) {
							return false;
						}
					} else if (actor is TilePropActor tileProp && !tileProp.DetailPropAllowed(qtr)) {
						return false;
					}
				}
			}
		}
		return true;
	}
	public void VisitPropsAt(PropVisitor visitor, TilePos tile, PropState state = PropState.Completed) {
		if (tileActorLists.TryGetValue(tile, out List<PropActor> actorList)) {
			foreach (PropActor actor in actorList) {
				if (!actor.destroying && actor.Included(state)) {
					visitor(actor);
				}
			}
		}
	}
	/// <summary>
	/// Visits every live actor in the state, in list order.
	/// </summary>
	public void VisitProps(PropVisitor visitor, PropState state = PropState.Completed) {
		foreach (PropActor actor in actors) {
			if (!actor.destroying && actor.Included(state)) {
				visitor(actor);
			}
		}
	}
	/// <summary>
	/// Scans every actor rather than the tile index. Walls count for the tile on either side (x − 1
	/// for OnX walls, z − 1 otherwise), roofs count for the tile below, and everything else for its
	/// own tile.
	/// </summary>
	public void VisitPropsIn(HashSet<TilePos> tiles, PropVisitor visitor, PropState state = PropState.Completed) {
		foreach (PropActor actor in actors) {
			if (!actor.destroying && actor.Included(state)) {
				if (actor is WallPropActor wall) {
					if (WallPropActor.OnX(wall.rot.iyaw)) {
						if (tiles.Contains(actor.tilePos)) {
							visitor(actor);
						} else if (tiles.Contains(actor.tilePos + TilePos.StepXNeg)) {
							visitor(actor);
						}
					} else if (tiles.Contains(actor.tilePos)) {
						visitor(actor);
					} else if (tiles.Contains(actor.tilePos + TilePos.StepZNeg)) {
						visitor(actor);
					}
				} else if (actor is RoofPropActor roof) {
					if (tiles.Contains(roof.tilePos + TilePos.StepYNeg)) {
						visitor(actor);
					}
				} else if (actor is FloorPropActor) {
					if (tiles.Contains(actor.tilePos)) {
						visitor(actor);
					}
				} else if (tiles.Contains(actor.tilePos)) {
					visitor(actor);
				}
			}
		}
	}
	/// <summary>
	/// Finds a non-lighting fuel burner of the faction in the same room (or outdoors with no room)
	/// within range. A free burner scores 2; one reserved by another actor is skipped when
	/// reservable, else scores 1. Strict comparison keeps the first burner of the best score.
	/// </summary>
	public FuelBurnerPropFacet CastHeatSource(TilePos near, Faction faction, int indoorsRange = int.MaxValue, int outdoorsRange = 3, Actor reservedBy = null, bool reservable = true) {
		var room = Manager<RoomManager>.Instance.GetRoomAt(near);
		FuelBurnerPropFacet bestBurner = null;
		float bestScore = 0;
		void consider(PropActor potProp) {
			if (faction != null) {
				if (potProp.faction != faction) {
					return;
				}
			}
			if (Manager<RoomManager>.Instance.GetRoomAt(potProp.tilePos) != room) {
				return;
			}
			if (room != null) {
				if ((potProp.tilePos - near).magnitude > indoorsRange) {
					return;
				}
			} else {
				if ((potProp.tilePos - near).magnitude > outdoorsRange) {
					return;
				}
			}
			if (potProp.GetFacet<FuelBurnerPropFacet>() is FuelBurnerPropFacet burner) {
				// Burners in the "Never" mode are skipped.
				if (burner.mode == "Never") {
					return;
				}
				if (burner.fuelBurnerType.forLighting) {
					return;
				}
				float score = 2f;
				if (potProp.reservedBy != null && potProp.reservedBy != reservedBy) {
					if (reservable) {
						return;
					} else {
						score = 1f;
					}
				}
				if (score > bestScore) {
					bestBurner = burner;
					bestScore = score;
				}
			}
		}
		if (room != null) {
			Manager<PropManager>.Instance.VisitPropsIn(room.tileIndex, new PropVisitor(consider), PropState.Completed);
		} else {
			for (int x = -outdoorsRange; x <= outdoorsRange; x++) {
				for (int y = -outdoorsRange; y <= outdoorsRange; y++) {
					for (int z = -outdoorsRange; z <= outdoorsRange; z++) {
						TilePos partner = near.ClampedAdd(new TilePos(x, y, z));
						Manager<PropManager>.Instance.VisitPropsAt(new PropVisitor(consider), partner, PropState.Completed);
					}
				}
			}
		}
		return bestBurner;
	}

	/// <summary>
	/// Flood-fills floor regions and returns the one with the best PropStructure.score; a region
	/// must be at least dimensions wide in both axes of its bounding box and hold at least
	/// dimensions² tiles. Example: dimensions 3 accepts a 3 × 4 block but rejects a 2 × 6 strip.
	/// </summary>
	public PropStructure CastStructure(int dimensions) {
		structureProcessed.Clear();
		PropStructure fullest = new PropStructure();
		PropStructure current;
		// An edge is closed by a floor of the same region or by any placed wall; a door also sets
		// current.door and other walls set current.walls.
		bool Enclosed(TilePos pos, TilePos delta) {
			if (structureFloors.Contains(pos + delta)) {
				return true;
			}
			var wallPos = new WallPos(pos, WallPos.TilePosDeltaToSlot(delta));
			var wall = Manager<PropManager>.Instance.WallAt(wallPos, WallTypes.TallAndDoorsAndDoorways, PropState.PlacedStartedOrCompleted);
			if (wall is DoorPropActor) {
				current.door = true;
				return true;
			} else if (wall != null) {
				current.walls = true;
				return true;
			}
			return false;
		}
		// A tile counts as roofed when it is Hollow, when the tile above is solid terrain, or when
		// a floor or roof prop sits above.
		bool Roofed(TilePos pos) {
			if (Manager<TerrainManager>.Instance.TileType(pos) == TerrainTileType.Hollow) {
				return true;
			}
			var roofPos = pos + TilePos.StepYPos;
			if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow(roofPos)) {
				return true;
			}
			if (Manager<PropManager>.Instance.PropCategoryAt(roofPos, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted, PropYaw.Any) != null) {
				return true;
			}
			if (Manager<PropManager>.Instance.PropCategoryAt(roofPos, "Oct.Props.Categories.Roofs", PropState.PlacedStartedOrCompleted, PropYaw.Any) != null) {
				return true;
			}
			return false;
		}
		current = new PropStructure();
		foreach (var actor in actors) {
			if (actor is FloorPropActor floor && !structureProcessed.Contains(actor.tilePos)) {
				BuildingActor building = null;
				// Recursive four-neighbour fill on one level. While building is null every floor
				// tile joins and adopts its own building; after that only tiles of the same
				// building join. Recursion depth grows with region size.
				void IncludeNeighbors(TilePos tile) {
					if (structureProcessed.Contains(tile)) {
						return;
					}
					structureProcessed.Add(tile);
					if (PropCategoryAt(tile, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted, PropYaw.Any) != null) {
						var tileBuilding = Manager<BuildingManager>.Instance.GetBuildingAt(tile);
						bool include = false;
						if (building == null) {
							include = true;
						} else if (tileBuilding == building) {
							include = true;
						}
						if (include) {
							building = tileBuilding;
							structureFloors.Add(tile);
							IncludeNeighbors(tile + TilePos.StepXNeg);
							IncludeNeighbors(tile + TilePos.StepXPos);
							IncludeNeighbors(tile + TilePos.StepZNeg);
							IncludeNeighbors(tile + TilePos.StepZPos);
						}
					}
				}
				structureFloors.Clear();
				current = new PropStructure();
				IncludeNeighbors(floor.tilePos);
				TilePos min = floor.tilePos;
				TilePos max = floor.tilePos;
				foreach (var pos in structureFloors) {
					if (pos.x < min.x) {
						min.x = pos.x;
					}
					if (pos.x > max.x) {
						max.x = pos.x;
					}
					if (pos.z < min.z) {
						min.z = pos.z;
					}
					if (pos.z > max.z) {
						max.z = pos.z;
					}
				}
				// Width and depth of the bounding box in tiles; the +1 counts both edges. Example:
				// x from 2 to 4 gives 3.
				var minDim = Mathf.Min(max.x - min.x + 1, max.z - min.z + 1);
				current.floors = minDim >= dimensions && structureFloors.Count >= dimensions * dimensions;
				if (current.floors) {
					current.enclosed = true;
					current.walls = false;
					current.door = false;
					foreach (TilePos pos in structureFloors) {
						// &= keeps every Enclosed call running, so walls and door are recorded for
						// every edge even after enclosed turns false.
						current.enclosed &= Enclosed(pos, TilePos.StepXNeg);
						current.enclosed &= Enclosed(pos, TilePos.StepXPos);
						current.enclosed &= Enclosed(pos, TilePos.StepZNeg);
						current.enclosed &= Enclosed(pos, TilePos.StepZPos);
					}
					current.roof = true;
					foreach (TilePos pos in structureFloors) {
						if (!Roofed(pos)) {
							current.roof = false;
							break;
						}
					}
					if (current.score > fullest.score) {
						fullest = current;
					}
				}
			}
		}
		return fullest;
	}
	/// <summary>
	/// In third-person mode without a free cursor, the screen centre stands in for the mouse.
	/// </summary>
	public UnityEngine.Vector2 CursorPos() {
		var pos = Input.mousePosition;
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null) {
			if (!Manager<CameraManager>.Instance.thirdPersonCursor) {
				pos = new Vector3(Screen.width / 2, Screen.height / 2);
			}
		}
		return pos;
	}
	/// <summary>
	/// Right-click cancels a drag, or outside UI ends the tool. Over UI without a drag the preview
	/// is cleared. Otherwise the mode updates, a left press starts a drag only on a valid
	/// selection, and a left release commits for the mode's build kind.
	/// </summary>
	public void HandleMouse() {
		if (Input.GetMouseButtonDown(1)) {
			if (dragging) {
				if (selectionMode != null) {
					selectionMode.Reset();
					RefreshPreview();
				}
			} else {
				if (!Manager<SelectionManager>.Instance.overUI) {
					None();
					Manager<ToolsManager>.Instance.DeactivateAll();
				}
			}
		}
		if (Manager<SelectionManager>.Instance.overUI && !dragging && selectionMode != null) {
			selectionMode.Reset();
			ClearPreview();
			if (previewContents != null) {
				previewContents.SetTitle(null);
				previewContents.SetSize(null);
				previewContents.SetCost(null);
				previewContents.SetReplaces(null);
			}
			return;
		}
		if (selectionMode != null) {
			bool renderPreview = false;
			if (dragging) {
				renderPreview = true;
			} else {
				if (!Manager<SelectionManager>.Instance.MouseOverBlockingUI()) {
					renderPreview = true;
				}
			}
			if (renderPreview) {
				selectionMode.Update();
				if (Input.GetMouseButtonDown(0)) {
					dragging = selectionMode.IsValid();
				} else if (Input.GetMouseButtonUp(0)) {
					if (dragging && selectionMode.IsValid()) {
						if (selectionMode is TilePropToolsSelectionMode tileSelectionMode) {
							if (buildMode == BuildingMode.Dig) {
								// Tiles holding graves are skipped. The dig hits the tile below
								// the selection; when layered and that tile is full at the current
								// layer it is hollowed instead. Example: layer 2, selection y 3 →
								// tile y 2 full → Hollow.
								tileSelectionMode.VisitTiles((TilePos tile) => {
									if (Manager<PropManager>.Instance.PropCategoryPresent(tile, "Oct.Props.Categories.Graves", PropState.All, PropYaw.Any)) {
										return;
									}
									tile.y--;
									bool down = true;
									if (Manager<TerrainManager>.Instance.TileType(tile) == TerrainTileType.Full && layered && tile.y == layer) {
										down = false;
									}
									Manager<TerrainManager>.Instance.QueueDig(tile, down ? TerrainTileType.Empty : TerrainTileType.Hollow);
								});
							} else if (buildMode == BuildingMode.Stockpile) {
								StockpileActor stockpile = null;
								// The first pass looks for an existing stockpile in the selection
								// so new tiles join it instead of founding another.
								tileSelectionMode.VisitTiles((TilePos tile) => {
									stockpile = Manager<StockpileManager>.Instance.GetStockpileAt(tile);
								}, ()=> (stockpile == null));
								tileSelectionMode.VisitTiles((TilePos tile) => {
									if (!CanBuildAt(tile)) {
										return;
									}
									if (Manager<StockpileManager>.Instance.GetStockpileAt(tile) != null) {
										return;
									}
									if (TilePropAt(tile, PropState.PlacedStartedOrCompleted) != null) {
										return;
									}
									if (QtrTilePropAt(tile, PropState.PlacedStartedOrCompleted) != null) {
										return;
									}
									var terrain = Manager<TerrainManager>.Instance.TileType(tile);
									// Only Empty or Hollow tiles can take a stockpile, and then
									// only on a floor prop or above a Full or Hollow tile; other
									// terrain types fall out of the switch untouched.
									switch (terrain) {
										case TerrainTileType.Full:
											return;
										case TerrainTileType.Empty:
										case TerrainTileType.Hollow:
											if (!Manager<PropManager>.Instance.PropCategoryPresent(tile, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted, PropYaw.Any)) {
												TilePos below = tile + TilePos.StepYNeg;
												terrain = Manager<TerrainManager>.Instance.TileType(below);
												switch (terrain) {
													case TerrainTileType.Full:
													case TerrainTileType.Hollow:
														break;
													default:
														return;
												}
											}
											if (stockpile == null) {
												stockpile = new StockpileActor(tile);
												Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("Oct.Tips.Stockpiles.Placed"));
											} else {
												stockpile.AddTile(tile);
												Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("Oct.Tips.Stockpiles.Placed"));
												var foliage = Manager<FoliageManager>.Instance.FoliageAt(tile);
												if (foliage != null) {
													foliage.GetOrIssueCutCommand();
												}
												var gatherable = Manager<TerrainManager>.Instance.GatherableAt(tile);
												if (gatherable != null) {
													gatherable.GetOrIssueGatherCommand();
												}
												ExpandHomeZone(tile, tile);
											}
											return;
									}
								});
								Manager<StockpileManager>.Instance.RefreshVisible();
							} else if (buildMode == BuildingMode.RemoveStockpile) {
								tileSelectionMode.VisitTiles((TilePos tile) => {
									var stockpile = Manager<StockpileManager>.Instance.GetStockpileAt(tile);
									if (stockpile != null) {
										stockpile.RemoveTile(tile);
									}
								});
								Manager<StockpileManager>.Instance.RefreshVisible();
							} else if (buildMode == BuildingMode.Area) {
								AreaActor parent = null;
								tileSelectionMode.VisitTiles((TilePos tile) => {
									parent = Manager<AreaManager>.Instance.GetAreaAt(tile);
								}, () => (parent == null));
								tileSelectionMode.VisitTiles((TilePos tile) => {
									if (Manager<AreaManager>.Instance.GetAreaAt(tile) != null) {
										return;
									}
									if (parent == null) {
										parent = new AreaActor(tile);
									} else {
										parent.AddTile(tile);
									}
								});
								Manager<AreaManager>.Instance.RefreshVisible();
							} else if (buildMode == BuildingMode.RemoveArea) {
								tileSelectionMode.VisitTiles((TilePos tile) => {
									var area = Manager<AreaManager>.Instance.GetAreaAt(tile);
									if (area != null) {
										area.RemoveTile(tile);
									}
								});
								Manager<AreaManager>.Instance.RefreshVisible();
							} else if (buildMode == BuildingMode.Zone) {
								// With zones following ramps, each column is dropped from the top
								// layer (layer when layered, else 15) to its floor.
								int top = layered ? layer : 15;
								Zone parent = null;
								tileSelectionMode.VisitTiles((TilePos tile) => {
									if (zoneType.followRamps) {
										tile = Manager<TerrainManager>.Instance.FloorBelow(new TilePos(tile.x, top, tile.z));
									}
									if (zoneType.Compatible(tile)) {
										parent = Manager<ZoneManager>.Instance.GetZone(tile, zoneType);
									}
								}, () => (parent == null));
								tileSelectionMode.VisitTiles((TilePos tile) => {
									if (zoneType.followRamps) {
										tile = Manager<TerrainManager>.Instance.FloorBelow(new TilePos(tile.x, top, tile.z));
									}
									if (!zoneType.Compatible(tile)) {
										return;
									}
									if (Manager<ZoneManager>.Instance.GetZone(tile, zoneType) != null) {
										return;
									}
									if (parent == null) {
										// New zones are built by reflection from the zone type's
										// zoneClass, passing the type to the constructor.
										parent = (Zone)Activator.CreateInstance(zoneType.zoneClass, zoneType);
										if (parent != null) {
											parent.AddTile(tile);
										}
									} else {
										parent.AddTile(tile);
									}
								});
								if (zoneType.expandHome) {
									ExpandHomeZone(tileSelectionMode.from, tileSelectionMode.to);
								}
								Manager<ZoneManager>.Instance.RefreshVisible();
							} else if (buildMode == BuildingMode.RemoveZone) {
								// Removal walks the from/to rectangle directly at from.y, without
								// ramp following.
								for (int x = tileSelectionMode.from.x; x <= tileSelectionMode.to.x; x++) {
									for (int z = tileSelectionMode.from.z; z <= tileSelectionMode.to.z; z++) {
										TilePos tile = new TilePos(x, tileSelectionMode.from.y, z);
										if (Manager<ZoneManager>.Instance.GetZone(tile, zoneType) is Zone zone) {
											zone.RemoveTile(tile);
										}
									}
								}
								Manager<AreaManager>.Instance.RefreshVisible();
							} else if (buildMode == BuildingMode.Props) {
								// Backward because placing may drop the actor from previewActors.
								// Non-floor props take their tile out of any stockpile beneath.
								for (int p = previewActors.Count - 1; p >= 0; p--) {
									PropActor actor = previewActors[p];
									if (actor != null) {
										if (! (buildType is FloorPropType)) {
											var stockpile = Manager<StockpileManager>.Instance.GetStockpileAt(actor.tilePos);
											if (stockpile != null) {
												stockpile.RemoveTile(actor.tilePos);
											}
										}
										actor.Place();
									}
								}
								ExpandHomeZone(tileSelectionMode.from, tileSelectionMode.to);
							}
						} else if (selectionMode is CornerPropToolsSelectionMode cornerMode) {
							if (buildMode == BuildingMode.Walls) {
								for (int i = previewActors.Count - 1; i >= 0; i--) {
									if (previewActors[i] is WallPropActor wall) {
										wall.Place();
									}
								}
								// A line is along z when its z extent is at least its x extent,
								// matching RefreshPreview's wall orientation; floors along it are
								// re-snapped.
								if (cornerMode.to.z - cornerMode.from.z >= cornerMode.to.x - cornerMode.from.x) {
									for (int z = cornerMode.from.z; z <= cornerMode.to.z; z++) {
										ManagerBehavior.Instance.FloorShifted(new TilePos(cornerMode.anchor.x, cornerMode.anchor.y, z));
									}
									ExpandHomeZone(new TilePos(cornerMode.anchor.x, cornerMode.anchor.y, cornerMode.from.z), new TilePos(cornerMode.anchor.x, cornerMode.anchor.y, cornerMode.to.z));
								} else {
									for (int x = cornerMode.from.x; x <= cornerMode.to.x; x++) {
										ManagerBehavior.Instance.FloorShifted(new TilePos(x, cornerMode.anchor.y, cornerMode.anchor.z));
									}
									ExpandHomeZone(new TilePos(cornerMode.from.x, cornerMode.anchor.y, cornerMode.anchor.z), new TilePos(cornerMode.to.x, cornerMode.anchor.y, cornerMode.anchor.z));
								}
							} else if (buildMode == BuildingMode.Props) {
								for (int i = previewActors.Count - 1; i >= 0; i--) {
									if (previewActors[i] is CornerPropActor cornerProp) {
										cornerProp.Place();
										ExpandHomeZone(cornerProp.tilePos, cornerProp.tilePos);
									}
								}
							}
						} else if (selectionMode is WallTilePropToolsSelectionMode) {
							if (buildMode == BuildingMode.WallAttached) {
								for (int p = previewActors.Count - 1; p >= 0; p--) {
									if (previewActors[p] is WallAttachedPropActor wallAttached) {
										wallAttached.Place();
									}
								}
							} else if (buildMode == BuildingMode.WallReplacement) {
								for (int p = previewActors.Count - 1; p >= 0; p--) {
									PropActor actor = previewActors[p];
									if (actor != null) {
										PropActor replaced;
										// Each replaced placed prop is destroyed until
										// FirstReplaces finds none left, then the replacement is
										// placed.
										while ((replaced = actor.FirstReplaces(PropState.Placed)) != null) {
											replaced.Destroy();
										}
										actor.Place();
									}
								}
							}
						} else if (selectionMode is QtrTilePropToolsSelectionMode) {
							if (buildMode == BuildingMode.QtrTileProps) {
								for (int p = previewActors.Count - 1; p >= 0; p--) {
									PropActor actor = previewActors[p];
									actor.Place();
									var stockpile = Manager<StockpileManager>.Instance.GetStockpileAt(actor.tilePos);
									if (stockpile != null) {
										stockpile.RemoveTile(actor.tilePos);
									}
									ExpandHomeZone(actor.tilePos, actor.tilePos);
								}
							}
						}
						// A moved prop is committed once, so the move tool ends right after.
						if (toPlace != null) {
							None();
						}
					}
					// Preview, drag and selection are reset after every release while a tool stays
					// active, whether or not anything was committed.
					if (buildMode != BuildingMode.None) {
						ClearPreview();
						dragging = false;
						selectionMode.Reset();
					}
				}
			} else {
				ClearPreview();
			}
		}
	}
	/// <summary>
	/// Collects every tile in the from/to box, then adds each tile VisitNeighbors reports with a
	/// range of 3 to the home zone, skipping positions whose GetRamp value is 128.
	/// </summary>
	void ExpandHomeZone(TilePos from, TilePos to) {
		var initialPositions = new List<TilePos>();
		for (int x = from.x; x <= to.x; x++) {
			for (int y = from.y; y <= to.y; y++) {
				for (int z = from.z; z <= to.z; z++) {
					initialPositions.Add(new TilePos(x, y, z));
				}
			}
		}
		Manager<PathingManager>.Instance.VisitNeighbors(initialPositions, 3, (TilePos pos) => {
			if (Manager<PathingManager>.Instance.GetRamp(pos) != 128) {
				Manager<ZoneManager>.Instance.home.AddTile(pos);
			}
		});
		Manager<ZoneManager>.Instance.RefreshVisible();
	}

	/// <summary>
	/// Rebuilds previews for the current mode and selection, then fills the window's title, size,
	/// cost, replaces and rotation hint. Titles use the bad UI colour when nothing can be built.
	/// Several modes reuse a single preview actor by sliding it, so hovering animates instead of
	/// respawning.
	/// </summary>
	public void RefreshPreview() {
		string title = null;
		string size = null;
		string cost = null;
		bool rotates = false;
		if (selectionMode is WallTilePropToolsSelectionMode wallSelection) {
			if (buildMode == BuildingMode.WallAttached) {
				ClearPreview();
				if (selectionMode.IsValid()) {
					bool allowed = true;
					// An attachment is refused on a wall that exists but is not one of the type's
					// accepted wall types; with no wall at all it is allowed.
					if (buildType is WallAttachedPropType attachedType && WallAt(wallSelection.wall, WallTypes.All, PropState.All) != null && WallAt(wallSelection.wall, attachedType.wallTypes, PropState.All) == null) {
						allowed = false;
					}
					if (allowed) {
						WallAttachedPropActor existing = WallAttachmentAt(wallSelection.wall, PropState.PlacedStartedOrCompleted);
						// No preview when an attachment of the same type already hangs there.
						if (existing == null || existing.type != buildType) {
							var actor = (WallAttachedPropActor)Activator.CreateInstance(buildType.actorType, buildType, -1, wallSelection.wall, Manager<FactionManager>.Instance.playerFaction);
							if (toPlace != null) {
								actor.SetNewPlacementFor(toPlace);
							}
							title = buildType.name;
							if (buildType.buildItemCount > 0 && buildType.buildItemFilter != null) {
								cost = buildType.buildItemCount + " " + buildType.buildItemFilter.GetName();
							}
						}
					}
				}
				if (previewActors.Count == 0) {
					title = UIManager.ColorText(buildType.name, ManagerBehavior.Instance.badUIColor);
				}
			} else if (buildMode == BuildingMode.WallReplacement) {
				bool canSlide = false;
				// Sliding reuses the one preview actor: only when the selection is valid, not
				// dragging, and exactly one preview exists. Otherwise previews are rebuilt from
				// scratch.
				if (selectionMode.IsValid() && !dragging && previewActors.Count == 1) {
					canSlide = true;
				}
				if (!canSlide) {
					ClearPreview();
				}
				bool reused = false;
				if (selectionMode.IsValid() && wallSelection.wall.tilePos.IsInBounds() && CanBuildAt(wallSelection.wall.tilePos)) {
					bool place = true;
					WallPropActor existing = WallAt(wallSelection.wall, WallTypes.All, PropState.All);
					// An existing wall of the same type needs no replacement, so no preview is
					// made.
					if (existing != null && existing.type == buildType) {
						place = false;
					}
					if (place) {
						Vector3 to = wallSelection.wall.wallPos;
						propRot = wallSelection.wall.wallRot;
						if (canSlide) {
							if (previewActors[0].pos != to) {
								var from = previewActors[0].pos;
								previewActors[0].SetPos(to);
								if (previewActors[0].propBeh != null) {
									previewActors[0].propBeh.SlidePos(from, previewActors[0].pos);
								}
							}
							if (previewActors[0].rot.iyaw != propRot) {
								var from = previewActors[0].rot.iyaw;
								previewActors[0].SetRot(previewActors[0].rot.WithYaw(propRot));
								if (previewActors[0].propBeh != null) {
									previewActors[0].propBeh.SlideYaw(from, propRot);
								}
							}
							// When a slide or turn is under way, the animation is restarted with a
							// small jostle so the move reads as a nudge.
							if (previewActors[0].behavior != null) {
								if (previewActors[0].propBeh.slidingPos || previewActors[0].propBeh.slidingYaw) {
									previewActors[0].propBeh.StopAnimations();
									previewActors[0].propBeh.Jostle(0.25f);
								}
							}
							reused = true;
						} else {
							Activator.CreateInstance(buildType.actorType, buildType, -1, to, wallSelection.wall.wallRot, Manager<FactionManager>.Instance.playerFaction);
						}
					}
				}
				// Sliding was possible but the new spot was rejected, so the stale preview is
				// removed.
				if (canSlide && !reused) {
					ClearPreview();
				}
				if (previewActors.Count > 0) {
					title = buildType.name;
					if (buildType.buildItemCount > 0 && buildType.buildItemFilter != null) {
						cost = buildType.buildItemCount + " " + buildType.buildItemFilter.GetName();
					}
				} else {
					title = UIManager.ColorText(buildType.name, ManagerBehavior.Instance.badUIColor);
				}
			}
		} else if (selectionMode is TilePropToolsSelectionMode tileSelection) {
			if (buildMode == BuildingMode.Dig) {
				ClearPreview();
				bool down = true;
				if (selectionMode.IsValid()) {
					GameObject prefab = Manager<TerrainManager>.Instance.GetMiningPrefab("FullCell");
					tileSelection.VisitTiles((TilePos tile) => {
						if (Manager<PropManager>.Instance.PropCategoryPresent(tile, "Oct.Props.Categories.Graves", PropState.All, PropYaw.Any)) {
							return;
						}
						// Markers go on the tile below the selection, matching the dig commit, and
						// only where terrain is not empty and no dig command exists yet.
						tile.y--;
						if (Manager<TerrainManager>.Instance.TileType(tile) != TerrainTileType.Empty && Manager<TerrainManager>.Instance.GetDigCommand(tile) == null) {
							if (Manager<TerrainManager>.Instance.TileType(tile) == TerrainTileType.Full && layered && tile.y == layer) {
								down = false;
							}
							GameObject marker = UnityEngine.Object.Instantiate(prefab);
							marker.transform.position = new Vector3(tile.x + 0.5f, tile.y + 0.5f, tile.z + 0.5f);
							marker.transform.parent = ManagerBehavior.Instance.transform;
							previewBehaviors.Add(marker.AddComponent<OctBehavior>());
						}
					});
				}
				if (previewBehaviors.Count > 0) {
					title = "Dig " + (down ? "Down" : "In");
					// Example: from x 2, z 3 to x 5, z 4 with 6 markers gives "4x2 - 6 New".
					size = (tileSelection.to.x - tileSelection.from.x + 1) + "x" + (tileSelection.to.z - tileSelection.from.z + 1) + " - " + previewBehaviors.Count + " New";
				} else {
					title = UIManager.ColorText("Dig", ManagerBehavior.Instance.badUIColor);
				}
			} else if (buildMode == BuildingMode.Stockpile) {
				ClearPreview();
				int existingCount = 0;
				if (selectionMode.IsValid()) {
					StockpileActor existing = null;
					tileSelection.VisitTiles((TilePos tile) => {
						existing = Manager<StockpileManager>.Instance.GetStockpileAt(tile);
					}, () => (existing == null));
					// The existing stockpile's tiles are added so the outline shows the merged
					// shape; existingCount is then subtracted so only new tiles count as "New".
					if (existing != null) {
						foreach (TilePos pos in existing.tileIndex) {
							positions.Add(pos);
							existingCount++;
						}
					}
					tileSelection.VisitTiles((TilePos tile) => {
						if (!CanBuildAt(tile)) {
							return;
						}
						if (!PropCategoryPresent(tile, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted, PropYaw.Any)) {
							TilePos below = tile + TilePos.StepYNeg;
							switch (Manager<TerrainManager>.Instance.TileType(below)) {
								case TerrainTileType.Full:
								case TerrainTileType.Hollow:
									break;
								default:
									return;
							}
						}
						if (Manager<StockpileManager>.Instance.GetStockpileAt(tile) != null) {
							return;
						}
						if (TilePropAt(tile, PropState.PlacedStartedOrCompleted) != null) {
							return;
						}
						if (QtrTilePropAt(tile, PropState.PlacedStartedOrCompleted) != null) {
							return;
						}
						positions.Add(tile);
					});
				}
				if (positions.Count > 0) {
					GameObject outline = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[14]);
					outline.transform.parent = ManagerBehavior.Instance.transform;
					OutlineBehavior outlineBehavior = Manager<StockpileManager>.Instance.InstanceBehavior(outline);
					outlineBehavior.SetManager(Manager<StockpileManager>.Instance);
					outlineBehavior.SetPositions(positions);
					outlineBehavior.UpdateMesh();
					outline.GetComponentInChildren<UnityEngine.Renderer>().material.color = ManagerBehavior.Instance.stockpileColor;
					previewBehaviors.Add(outline.AddComponent<StockpileBehavior>());
					title = "Add Stockpile";
					size = (tileSelection.to.x - tileSelection.from.x + 1) + "x" + (tileSelection.to.z - tileSelection.from.z + 1) + " - " + (positions.Count - existingCount) + " New";
				} else {
					title = UIManager.ColorText("Add Stockpile", ManagerBehavior.Instance.badUIColor);
				}
			} else if (buildMode == BuildingMode.RemoveStockpile) {
				ClearPreview();
				if (selectionMode.IsValid()) {
					tileSelection.VisitTiles((TilePos tile) => {
						if (Manager<StockpileManager>.Instance.GetStockpileAt(tile) != null) {
							GameObject marker = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[2]);
							marker.transform.parent = ManagerBehavior.Instance.transform;
							marker.transform.position = (Vector3)tile + Vector3.up * 0.125f;
							var rend = marker.GetComponentInChildren<UnityEngine.Renderer>();
							rend.material.color = ManagerBehavior.Instance.badUIColor;
							rend.material.mainTexture = OutlineUIAssets.Instance.destroy;
							previewBehaviors.Add(marker.AddComponent<OctBehavior>());
						}
					});
				}
				if (previewBehaviors.Count > 0) {
					title = "Remove Stockpile";
					size = (tileSelection.to.x - tileSelection.from.x + 1) + "x" + (tileSelection.to.z - tileSelection.from.z + 1) + " - Remove " + previewBehaviors.Count;
				} else {
					title = UIManager.ColorText("Remove Stockpile", ManagerBehavior.Instance.badUIColor);
				}
			} else if (buildMode == BuildingMode.Area) {
				ClearPreview();
				if (selectionMode.IsValid()) {
					tileSelection.VisitTiles((TilePos tile) => {
						positions.Add(tile);
					});
				}
				if (positions.Count > 0) {
					GameObject outline = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[14]);
					outline.transform.position = Vector3.up * 0.2f;
					outline.transform.parent = ManagerBehavior.Instance.transform;
					OutlineBehavior outlineBehavior = Manager<AreaManager>.Instance.InstanceBehavior(outline);
					outlineBehavior.SetManager(Manager<AreaManager>.Instance);
					outlineBehavior.SetPositions(positions);
					outlineBehavior.UpdateMesh();
					outline.GetComponentInChildren<UnityEngine.Renderer>().material.color = ManagerBehavior.Instance.areaColor;
					previewBehaviors.Add(outline.AddComponent<AreaBehavior>());
					title = "Add Area";
					size = (tileSelection.to.x - tileSelection.from.x + 1) + "x" + (tileSelection.to.z - tileSelection.from.z + 1) + " - " + positions.Count + " New";
				} else {
					title = UIManager.ColorText("Add Area", ManagerBehavior.Instance.badUIColor);
				}
			} else if (buildMode == BuildingMode.RemoveArea) {
				ClearPreview();
				if (selectionMode.IsValid()) {
					tileSelection.VisitTiles((TilePos tile) => {
						GameObject marker = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[42]);
						marker.transform.position = new Vector3(tile.x + 0.5f, tile.y + 0.25f, tile.z + 0.5f);
						marker.transform.parent = ManagerBehavior.Instance.transform;
						marker.GetComponentInChildren<UnityEngine.Renderer>().material.mainTexture = ManagerBehavior.Instance.BorderRemove;
						previewBehaviors.Add(marker.AddComponent<AreaBehavior>());
					});
				}
			} else if (buildMode == BuildingMode.Zone) {
				ClearPreview();
				if (selectionMode.IsValid()) {
					// Zone previews drop ramp-following columns from layer − 1 when layered, else
					// from 15.
					int top = layered ? layer - 1 : 15;
					tileSelection.VisitTiles((TilePos tile) => {
						if (zoneType.followRamps) {
							tile = Manager<TerrainManager>.Instance.FloorBelow(new TilePos(tile.x, top, tile.z));
						}
						if (tile.IsInBounds() && zoneType.Compatible(tile)) {
							positions.Add(tile);
						}
					});
				}
				if (positions.Count > 0) {
					GameObject outline = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[14]);
					outline.transform.position = Vector3.up * 0.1f;
					outline.transform.parent = ManagerBehavior.Instance.transform;
					ZoneBehavior zoneBehavior = zoneType.InstanceBehavior(outline);
					zoneBehavior.SetZoneType(zoneType);
					zoneBehavior.SetPositions(positions);
					zoneBehavior.UpdateMesh();
					previewBehaviors.Add(outline.AddComponent<CommandBehavior>());
					title = "Add " + zoneType.name;
					size = (tileSelection.to.x - tileSelection.from.x + 1) + "x" + (tileSelection.to.z - tileSelection.from.z + 1) + " - " + positions.Count + " New";
				} else {
					title = UIManager.ColorText("Add " + zoneType.name, ManagerBehavior.Instance.badUIColor);
				}
			} else if (buildMode == BuildingMode.RemoveZone) {
				ClearPreview();
				if (selectionMode.IsValid()) {
					tileSelection.VisitTiles((TilePos tile) => {
						if (Manager<ZoneManager>.Instance.GetZone(tile, zoneType) != null) {
							GameObject marker = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[2]);
							marker.transform.parent = ManagerBehavior.Instance.transform;
							marker.transform.position = (Vector3)tile + Vector3.up * 0.125f;
							var rend = marker.GetComponentInChildren<UnityEngine.Renderer>();
							rend.material.color = ManagerBehavior.Instance.badUIColor;
							rend.material.mainTexture = OutlineUIAssets.Instance.destroy;
							previewBehaviors.Add(marker.AddComponent<OctBehavior>());
						}
					});
				}
				if (previewBehaviors.Count > 0) {
					title = "Remove " + zoneType.name;
					size = (tileSelection.to.x - tileSelection.from.x + 1) + "x" + (tileSelection.to.z - tileSelection.from.z + 1) + " - Remove " + previewBehaviors.Count;
				} else {
					title = UIManager.ColorText("Remove " + zoneType.name, ManagerBehavior.Instance.badUIColor);
				}
			} else if (buildMode == BuildingMode.Props) {
				bool canSlide = false;
				// Sliding needs a single-tile selection in addition to the conditions for walls.
				if (selectionMode.IsValid() && !dragging && previewActors.Count == 1 && tileSelection.from == tileSelection.to) {
					canSlide = true;
				}
				if (!canSlide) {
					// Previews outside the selection are destroyed while those inside stay, so
					// extending a drag spawns only the new tiles.
					for (int i = previewActors.Count - 1; i >= 0; i--) {
						PropActor actor = previewActors[i];
						if (!tileSelection.Includes(actor.tilePos)) {
							actor.Destroy();
						}
					}
				}
				bool reused = false;
				void SpawnTilePreview(TilePos tile) {
					if (!tile.IsInBounds()) {
						return;
					}
					if (!CanBuildAt(tile)) {
						return;
					}
					// Non-rotating types skip tiles already holding the type; the Preview check
					// stops a second preview on a tile already previewed.
					if (PropTypeAt(tile, buildType, PropState.PlacedStartedOrCompleted, PropYaw.Any) != null && buildType.rotation == "none") {
						return;
					}
					if (!canSlide && PropTypeAt(tile, buildType, PropState.Preview, PropYaw.Any) != null) {
						return;
					}
					// "none" forces 0; "random" keeps the sliding actor's yaw or picks 0, 90, 180
					// or 270; other modes keep propRot as the player set it.
					if (buildType.rotation == "none") {
						propRot = 0;
					} else if (buildType.rotation == "random") {
						if (canSlide) {
							propRot = previewActors[0].rot.iyaw;
						} else {
							propRot = (UnityEngine.Random.Range(0, 4) * 90);
						}
					}
					if (buildType is TilePropType tileType) {
						bool placeable = false;
						// Tries up to four rotations in the last rotation direction until the type
						// fits; a non-rotating type or a tile already holding the type stops after
						// the first try.
						for (int r = 0; r < 4; r++) {
							if (tileType.CanPlace(tile, propRot)) {
								placeable = true;
								break;
							}
							if (buildType.rotation == "none" || Manager<PropManager>.Instance.PropTypeAt(tile, tileType, PropState.PlacedStartedOrCompleted, PropYaw.Any) != null) {
								break;
							}
							if (lastRotFwd) {
								RotateFwd();
							} else {
								RotateRev();
							}
						}
						if (!placeable) {
							return;
						}
					} else {
						return;
					}
					Vector3 to = (Vector3)tile;
					if (canSlide) {
						if (previewActors[0].pos != to) {
							var from = previewActors[0].pos;
							previewActors[0].SetPos(to);
							if (previewActors[0].propBeh != null) {
								previewActors[0].propBeh.SlidePos(from, previewActors[0].pos);
							}
						}
						if (previewActors[0].rot.iyaw != propRot) {
							var from = previewActors[0].rot.iyaw;
							previewActors[0].SetRot(previewActors[0].rot.WithYaw(propRot));
							if (previewActors[0].propBeh != null) {
								previewActors[0].propBeh.SlideYaw(from, propRot);
							}
						}
						if (previewActors[0].behavior != null) {
							if (previewActors[0].propBeh.slidingPos || previewActors[0].propBeh.slidingYaw) {
								previewActors[0].propBeh.StopAnimations();
								previewActors[0].propBeh.Jostle(0.25f);
							}
						}
						reused = true;
					} else {
						var actor = System.Activator.CreateInstance(buildType.actorType, buildType, -1, to, propRot, Manager<FactionManager>.Instance.playerFaction) as PropActor;
						if (toPlace != null) {
							actor.SetNewPlacementFor(toPlace);
						}
					}
				}
				if (selectionMode.IsValid()) {
					if (buildType.area) {
						tileSelection.VisitTiles(SpawnTilePreview);
					} else {
						SpawnTilePreview(tileSelection.anchor);
					}
				}
				if (canSlide && !reused) {
					ClearPreview();
				}
				if (previewActors.Count > 0) {
					title = buildType.name;
					if (buildType.rotation == "choose") {
						rotates = true;
					}
					if (buildType.area) {
						size = (tileSelection.to.x - tileSelection.from.x + 1) + "x" + (tileSelection.to.z - tileSelection.from.z + 1) + " - " + previewActors.Count + " New";
					} else if (previewActors.Count == 1) {
						size = "1 New";
					}
					if (buildType.buildItemCount > 0 && buildType.buildItemFilter != null) {
						// Example: 3 items each over 5 previews gives a cost of 15 followed by the
						// filter's name.
						cost = (buildType.buildItemCount * previewActors.Count) + " " + buildType.buildItemFilter.GetName();
					}
				} else {
					title = UIManager.ColorText(buildType.name, ManagerBehavior.Instance.badUIColor);
				}
			}
		} else if (selectionMode is QtrTilePropToolsSelectionMode qtrSelection) {
			if (buildMode == BuildingMode.QtrTileProps) {
				bool canSlide = false;
				if (selectionMode.IsValid() && !dragging && previewActors.Count == 1 && qtrSelection.from == qtrSelection.to) {
					canSlide = true;
				}
				if (!canSlide) {
					for (int i = previewActors.Count - 1; i >= 0; i--) {
						PropActor actor = previewActors[i];
						// Previews are matched to the selection by their quarter position.
						if (!qtrSelection.Includes((QtrTilePos)actor.pos)) {
							actor.Destroy();
						}
					}
				}
				bool reused = false;
				void SpawnQtrPreview(QtrTilePos qtr) {
					var placement = buildType as IQtrTilePlacement;
					if (placement == null) {
						return;
					}
					if (!qtr.IsInBounds()) {
						return;
					}
					if (!CanBuildAt((TilePos)qtr)) {
						return;
					}
					if (QtrPropTypeAt(qtr, placement, PropState.PlacedStartedOrCompleted, PropYaw.Any) != null && buildType.rotation == "none") {
						return;
					}
					if (!canSlide && QtrPropTypeAt(qtr, placement, PropState.Preview, PropYaw.Any) != null) {
						return;
					}
					if (buildType.rotation == "none") {
						propRot = 0;
					} else if (buildType.rotation == "random") {
						if (canSlide) {
							propRot = previewActors[0].rot.iyaw;
						} else {
							propRot = (UnityEngine.Random.Range(0, 4) * 90);
						}
					}
					Vector3 to = (Vector3)qtr;
					bool placeable = false;
					for (int r = 0; r < 4; r++) {
						if (placement.CanPlace(qtr, propRot)) {
							placeable = true;
							break;
						}
						if (buildType.rotation == "none" || Manager<PropManager>.Instance.QtrPropTypeAt(qtr, placement, PropState.PlacedStartedOrCompleted, PropYaw.Any) != null) {
							break;
						}
						if (lastRotFwd) {
							RotateFwd();
						} else {
							RotateRev();
						}
					}
					if (!placeable) {
						return;
					}
					var newRot = propRot;
					if (placement.positionVariation > 0f) {
						// Jitter: up to ±0.05 tiles scaled by positionVariation on x and z; the
						// yaw gains up to ±15 degrees scaled by rotationVariation, rounded.
						// Example: a draw of 7.6 with variation 1 adds 8 degrees.
						to += new Vector3(OctoberMath.DistributedRandom(-0.05f, 0.05f, 2f) * placement.positionVariation, 0f, OctoberMath.DistributedRandom(-0.05f, 0.05f, 2f) * placement.positionVariation);
					}
					if (placement.rotationVariation > 0f) {
						newRot += Mathf.RoundToInt(OctoberMath.DistributedRandom(-15f, 15f, 2f) * placement.rotationVariation);
					}
					if (canSlide) {
						if (previewActors[0].pos != to) {
							var from = previewActors[0].pos;
							previewActors[0].SetPos(to);
							if (previewActors[0].propBeh != null) {
								previewActors[0].propBeh.SlidePos(from, previewActors[0].pos);
							}
						}
						if (previewActors[0].rot.iyaw != propRot) {
							var from = previewActors[0].rot.iyaw;
							previewActors[0].SetRot(previewActors[0].rot.WithYaw(newRot));
							if (previewActors[0].propBeh != null) {
								previewActors[0].propBeh.SlideYaw(from, newRot);
							}
						}
						if (previewActors[0].behavior != null) {
							if (previewActors[0].propBeh.slidingPos || previewActors[0].propBeh.slidingYaw) {
								previewActors[0].propBeh.StopAnimations();
								previewActors[0].propBeh.Jostle(0.25f);
							}
						}
						reused = true;
					} else {
						var actor = System.Activator.CreateInstance(buildType.actorType, buildType, -1, to, newRot, Manager<FactionManager>.Instance.playerFaction) as PropActor;
						if (toPlace != null) {
							actor.SetNewPlacementFor(toPlace);
						}
					}
				}
				if (selectionMode.IsValid()) {
					if (buildType.area) {
						qtrSelection.VisitQtrTiles(SpawnQtrPreview);
					} else {
						SpawnQtrPreview(qtrSelection.anchor);
					}
				}
				if (canSlide && !reused) {
					ClearPreview();
				}
				if (previewActors.Count > 0) {
					title = buildType.name;
					if (buildType.rotation == "choose") {
						rotates = true;
					}
					if (buildType.area) {
						size = (qtrSelection.to.qx - qtrSelection.from.qx + 1) + "x" + (qtrSelection.to.qz - qtrSelection.from.qz + 1) + " - " + previewActors.Count + " New";
					} else if (previewActors.Count == 1) {
						size = "1 New";
					}
					if (buildType.buildItemCount > 0 && buildType.buildItemFilter != null) {
						cost = (buildType.buildItemCount * previewActors.Count) + " " + buildType.buildItemFilter.GetName();
					}
				} else {
					title = UIManager.ColorText(buildType.name, ManagerBehavior.Instance.badUIColor);
				}
			}
		} else if (selectionMode is CornerPropToolsSelectionMode cornerSelection) {
			if (buildMode == BuildingMode.Walls) {
				if (selectionMode.IsValid()) {
					// A drag with length shows wall segments; a single corner shows a post marker
					// instead.
					if (cornerSelection.to.z != cornerSelection.from.z || cornerSelection.to.x != cornerSelection.from.x) {
						if (previewBehaviors.Count > 0) {
							ClearPreview();
						}
						// Walls run along z with yaw 90 when the z extent is at least the x
						// extent, else along x with yaw 0; previews of the other orientation are
						// cleared and those off the new segment destroyed.
						if (cornerSelection.to.z - cornerSelection.from.z >= cornerSelection.to.x - cornerSelection.from.x) {
							if (previewActors.Count > 0) {
								if (!WallPropActor.OnX((int)previewActors[0].rot.iyaw)) {
									ClearPreview();
								}
								for (int i = previewActors.Count - 1; i >= 0; i--) {
									PropActor actor = previewActors[i];
									if (actor.tilePos.x != cornerSelection.anchor.x) {
										actor.Destroy();
									} else if (actor.tilePos.y != cornerSelection.anchor.y) {
										actor.Destroy();
									} else if (actor.tilePos.z < cornerSelection.from.z) {
										actor.Destroy();
									} else if (actor.tilePos.z >= cornerSelection.to.z) {
										actor.Destroy();
									}
								}
							}
							for (int z = cornerSelection.from.z; z < cornerSelection.to.z; z++) {
								TilePos pos = new TilePos(cornerSelection.anchor.x, cornerSelection.anchor.y, z);
								TilePos back = new TilePos(cornerSelection.anchor.x - 1, cornerSelection.anchor.y, z);
								// A segment is skipped where the tile and the one behind it are
								// both among the listed solid or sloped types, so no wall goes
								// between two such faces.
								switch (Manager<TerrainManager>.Instance.TileType(pos)) {
									case TerrainTileType.Full:
									case TerrainTileType.RampW:
									case TerrainTileType.NookSW:
									case TerrainTileType.NookNW:
										switch (Manager<TerrainManager>.Instance.TileType(back)) {
											case TerrainTileType.Full:
											case TerrainTileType.RampE:
											case TerrainTileType.NookNE:
											case TerrainTileType.NookSE:
												continue;
										}
										break;
								}
								if (Manager<WaterManager>.Instance.WaterAt(pos) || Manager<PropManager>.Instance.PropTypeAt(pos, buildType, PropState.All, PropYaw.NinetyOrTwoSeventy) != null) {
									continue;
								}
								// Segment walls sit half a tile along the line from the segment's
								// start corner.
								Activator.CreateInstance(buildType.actorType, buildType, -1, new Vector3(cornerSelection.anchor.x, cornerSelection.anchor.y, z + 0.5f), 90, Manager<FactionManager>.Instance.playerFaction);
							}
						} else {
							if (previewActors.Count > 0) {
								if (WallPropActor.OnX((int)previewActors[0].rot.iyaw)) {
									ClearPreview();
								}
								for (int i = previewActors.Count - 1; i >= 0; i--) {
									PropActor actor = previewActors[i];
									if (actor.tilePos.x < cornerSelection.from.x) {
										actor.Destroy();
									} else if (actor.tilePos.x >= cornerSelection.to.x) {
										actor.Destroy();
									} else if (actor.tilePos.y != cornerSelection.anchor.y) {
										actor.Destroy();
									} else if (actor.tilePos.z != cornerSelection.anchor.z) {
										actor.Destroy();
									}
								}
							}
							for (int x = cornerSelection.from.x; x < cornerSelection.to.x; x++) {
								TilePos pos = (TilePos)new Vector3(x, cornerSelection.anchor.y, cornerSelection.anchor.z);
								TilePos back = new TilePos(x, cornerSelection.anchor.y, cornerSelection.anchor.z - 1);
								switch (Manager<TerrainManager>.Instance.TileType(pos)) {
									case TerrainTileType.Full:
									case TerrainTileType.RampS:
									case TerrainTileType.NookSE:
									case TerrainTileType.NookSW:
										switch (Manager<TerrainManager>.Instance.TileType(back)) {
											case TerrainTileType.Full:
											case TerrainTileType.RampN:
											case TerrainTileType.NookNW:
											case TerrainTileType.NookNE:
												continue;
										}
										break;
								}
								if (Manager<WaterManager>.Instance.WaterAt(pos) || Manager<PropManager>.Instance.PropTypeAt(pos, buildType, PropState.All, PropYaw.ZeroOrOneEighty) != null) {
									continue;
								}
								Activator.CreateInstance(buildType.actorType, buildType, -1, new Vector3(x + 0.5f, cornerSelection.anchor.y, cornerSelection.anchor.z), 0, Manager<FactionManager>.Instance.playerFaction);
							}
						}
						if (previewActors.Count > 0) {
							title = buildType.name;
							// max is the segment count. Example: z from 2 to 6 gives 4 segments;
							// with 3 previews the size reads "4 - 3 New".
							int max = Mathf.Max(cornerSelection.to.z - cornerSelection.from.z, cornerSelection.to.x - cornerSelection.from.x);
							if (max != previewActors.Count) {
								size = max + " - " + previewActors.Count + " New";
							} else {
								size = previewActors.Count + " New";
							}
							if (buildType.buildItemCount > 0) {
								if (buildType.buildItemFilter != null) {
									cost = (buildType.buildItemCount * previewActors.Count) + " " + buildType.buildItemFilter.GetName();
								}
							}
						} else {
							title = UIManager.ColorText(buildType.name, ManagerBehavior.Instance.badUIColor);
						}
					} else {
						bool destroyAfter = false;
						PropBehavior behavior = null;
						if (previewBehaviors.Count == 1) {
							if (previewBehaviors[0] is PropBehavior propBeh) {
								behavior = propBeh;
								destroyAfter = true;
							}
						}
						if (!destroyAfter) {
							ClearPreview();
						}
						bool reused = false;
						var to = (Vector3)cornerSelection.anchor;
						// A single existing post marker is slid to the new corner rather than
						// rebuilt.
						if (destroyAfter) {
							if (behavior.transform.position != to) {
								behavior.SlidePos(behavior.transform.position, to);
							}
							if (behavior.slidingPos) {
								behavior.StopAnimations();
								behavior.Jostle(0.25f);
							}
							reused = true;
						} else {
							behavior = OctBehavior.InstantiatePrefab<PropBehavior>(ManagerBehavior.Instance.prefabs[3].GetComponent<PropBehavior>());
							if (behavior != null) {
								WallPropType wallType = buildType as WallPropType;
								behavior.transform.position = new Vector3(cornerSelection.anchor.x, cornerSelection.anchor.y, cornerSelection.anchor.z);
								if (wallType != null) {
									// Short walls halve the marker's first child in height and
									// position so the post matches the wall.
									if (wallType.shortWall) {
										var half = behavior.transform.GetChild(0).transform;
										half.localPosition = new Vector3(half.localPosition.x, half.localPosition.y * 0.5f, half.localPosition.z);
										half.localScale = new Vector3(half.localScale.x, half.localScale.y * 0.5f, half.localScale.z);
									}
								}
								behavior.UpdatePropMats(wallType);
								previewBehaviors.Add(behavior);
								var tilePos = (TilePos)cornerSelection.anchor;
								// The corner and the point above are flattened for the marker and
								// recorded so ClearPreview can restore them.
								Manager<TerrainManager>.Instance.FlattenPoint(tilePos);
								Manager<TerrainManager>.Instance.FlattenPoint(tilePos.ClampedAdd(TilePos.StepYPos));
								previewFlattenedPoints.Add(tilePos);
								previewFlattenedPoints.Add(tilePos.ClampedAdd(TilePos.StepYPos));
							}
						}
						if (destroyAfter && !reused) {
							ClearPreview();
						}
						title = buildType.name;
					}
				} else {
					ClearPreview();
					title = UIManager.ColorText(buildType.name, ManagerBehavior.Instance.badUIColor);
				}
			} else if (buildMode == BuildingMode.Props) {
				bool canSlide = false;
				if (selectionMode.IsValid() && !dragging && previewActors.Count == 1) {
					canSlide = true;
				}
				if (!canSlide) {
					ClearPreview();
				}
				if (selectionMode.IsValid()) {
					bool reused = false;
					void SpawnPreview(CornerPos corner) {
						if (!CanBuildAt(corner)) {
							return;
						}
						if (buildType.rotation == "none") {
							propRot = 0;
						} else if (buildType.rotation == "random") {
							if (canSlide) {
								propRot = previewActors[0].rot.iyaw;
							} else {
								propRot = (UnityEngine.Random.Range(0, 4) * 90);
							}
						}
						var newRot = propRot;
						Vector3 to = corner;
						if (buildType is CornerPropType cornerProp) {
							if (!cornerProp.CanPlace(corner)) {
								return;
							}
						} else {
							return;
						}
						if (canSlide) {
							if (previewActors[0].pos != to) {
								var from = previewActors[0].pos;
								previewActors[0].SetPos(to);
								if (previewActors[0].behavior != null) {
									previewActors[0].propBeh.SlidePos(from, previewActors[0].pos);
								}
							}
							if (previewActors[0].rot.iyaw != propRot) {
								var from = previewActors[0].rot.iyaw;
								previewActors[0].SetRot(previewActors[0].rot.WithYaw(newRot));
								if (previewActors[0].behavior != null) {
									previewActors[0].propBeh.SlideYaw(from, propRot);
								}
							}
							if (previewActors[0].behavior != null) {
								if (previewActors[0].propBeh.slidingPos || previewActors[0].propBeh.slidingYaw) {
									previewActors[0].propBeh.StopAnimations();
									previewActors[0].propBeh.Jostle(0.25f);
								}
							}
							reused = true;
						} else {
							var actor = System.Activator.CreateInstance(buildType.actorType, buildType, -1, corner, Manager<FactionManager>.Instance.playerFaction) as PropActor;
							if (toPlace != null) {
								actor.SetNewPlacementFor(toPlace);
							}
						}
					}
					SpawnPreview(cornerSelection.anchor);
					if (canSlide && !reused) {
						ClearPreview();
					}
				}
				if (previewActors.Count > 0) {
					if (buildType.rotation == "choose") {
						rotates = true;
					}
					title = buildType.name;
					size = "1 New";
					if (buildType.buildItemCount > 0) {
						if (buildType.buildItemFilter != null) {
							cost = (buildType.buildItemCount * previewActors.Count) + " " + buildType.buildItemFilter.GetName();
						}
					}
				} else {
					title = UIManager.ColorText(buildType.name, ManagerBehavior.Instance.badUIColor);
				}
			}
		}
		// Counts replaced props per type across all previews. Example: two previews each replacing
		// one prop of the same type give "Replaces" plus the plural name and "x2". Dictionary
		// order decides the listing order.
		replaces.Clear();
		string replacesString = null;
		if (previewActors.Count > 0) {
			foreach (PropActor actor in previewActors) {
				if (actor is PropActor propActor) {
					propActor.VisitReplaces((PropActor replacesProp) => {
						replaces.TryGetValue(replacesProp.type, out int num);
						replaces[replacesProp.type] = ++num;
					}, PropState.All);
				}
			}
			if (replaces.Count > 0) {
				foreach (KeyValuePair<PropType, int> kvp in replaces) {
					if (replacesString != null) {
						replacesString += ", ";
					}
					if (kvp.Value > 1) {
						replacesString += kvp.Key.PluralName() + " x" + kvp.Value;
					} else {
						replacesString += kvp.Key.name;
					}
				}
				replacesString = "Replaces " + replacesString;
			}
		}
		if (previewContents == null) {
			// The window follows the mouse at an offset of (96, −32) and sorts at −100000; it is
			// created once and reused until None destroys it.
			UIWindowBehavior behavior = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.inWorld).SetFollowMouse(true, new Vector3(96, -32));
			behavior.AddFitter();
			behavior.SetSortKey(-100000);
			previewContents = behavior.InstanceContents<UIPropPreviewWindowContents>();
		}
		previewContents.SetTitle(title);
		previewContents.SetSize(size);
		previewContents.SetCost(cost);
		previewContents.SetReplaces(replacesString);
		previewContents.SetRotates(rotates);
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		// Backward so entries can leave the list during UpdateSliding.
		for (int i = slidingBehaviors.Count - 1; i >= 0; i--) {
			slidingBehaviors[i].UpdateSliding();
		}
		{
			// Up to 100 random picks per tick, with replacement, so a fragment can be checked more
			// than once in a tick.
			int count = Mathf.Min(100, demolishedFragments.Count);
			for (int i = 0; i < count; i++) {
				demolishedFragments[UnityEngine.Random.Range(0, demolishedFragments.Count)].CheckSleeping();
			}
		}

		// Up to ten rounds per tick; each round evaluates ResolvePrefab for every unresolved actor
		// and resolves the highest priority. A round where nothing beats
		// default(ResolvablePropPrefabYaw).priority ends the loop.
		for (int i = 0; unresolved.Count > 0 && i < 10; i++) {
			PropActor bestActor = null;
			ResolvablePropPrefabYaw bestRPPY = default;
			foreach (PropActor actor in unresolved) {
				var rppy = actor.type.ResolvePrefab(actor);
				if (rppy.priority > bestRPPY.priority) {
					bestActor = actor;
					bestRPPY = rppy;
				}
			}
			if (bestActor == null) {
				break;
			}
			bestActor.Resolve(bestRPPY);
		}
		// The entry is removed before Clean, and the loop runs downward, so actors re-added during
		// Clean land at the end and wait for the next tick.
		for (int i = dirtyActors.Count - 1; i >= 0; i--) {
			PropActor dirty = dirtyActors[i];
			dirtyActors.RemoveAt(i);
			dirty.Clean();
			RefreshPropBehavior(dirty);
		}
		// Enumerated with foreach, so adding corners during UpdatePost would throw
		// InvalidOperationException; the list is cleared afterwards.
		foreach (var point in dirtyPostCorners) {
			UpdatePost(point);
		}
		dirtyPostCorners.Clear();
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Layers") && Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Layers.Layered")) {
			ToggleLayered();
		}
		// Rotation keys act only for prop and quarter-tile tools whose type lets the player choose
		// rotation, and each press refreshes the preview.
		if (buildMode == BuildingMode.Props || buildMode == BuildingMode.QtrTileProps) {
			if (buildType.rotation == "choose") {
				if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Building.RotatePropLeft")) {
					RotateRev();
					Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Beds.Bed.Rotate");
					RefreshPreview();
				} else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Building.RotatePropRight")) {
					RotateFwd();
					Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Beds.Bed.Rotate");
					RefreshPreview();
				}
			}
		}
		priorityTickerCache.Clear();
		priorityTickerCache.AddRange(priorityTickers);
		foreach (var actor in priorityTickerCache) {
			// Decay and tick both use the time since the actor's own last tick; Tick is skipped if
			// decay destroyed the actor, and lastTick advances either way.
			actor.TickDecay((float)(Manager<TimeManager>.Instance.seconds - actor.lastTick));
			if (!actor.destroyed) {
				actor.Tick((float)(Manager<TimeManager>.Instance.seconds - actor.lastTick));
			}
			actor.SetLastTick(Manager<TimeManager>.Instance.seconds);
		}
		// Round-robin over actors, walking backward from propTickIter and wrapping to the end. The
		// cursor is re-clamped after each tick because ticks may remove actors. Example: 250
		// actors with TicksPerFrame 100 tick 249–150, then 149–50, then 49–0 and 249–200.
		propTickIter = Mathf.Min(propTickIter, Mathf.Max(actors.Count - 1, 0));
		for (int i = 0; i < Mathf.Min(TicksPerFrame, actors.Count); i++) {
			var actor = actors[propTickIter];
			actor.TickDecay((float)(Manager<TimeManager>.Instance.seconds - actor.lastTick));
			if (!actor.destroyed) {
				actor.Tick((float)(Manager<TimeManager>.Instance.seconds - actor.lastTick));
			}
			actor.SetLastTick(Manager<TimeManager>.Instance.seconds);
			propTickIter = Mathf.Min(propTickIter - 1, actors.Count - 1);
			if (propTickIter < 0) {
				if (actors.Count == 0) {
					propTickIter = 0;
					break;
				} else {
					propTickIter = actors.Count - 1;
				}
			}
		}

		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Layers") && Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Layers.Navigate") && Input.mouseScrollDelta.y != 0) {
			if (!layered) {
				ToggleLayered(false);
			}
			Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Layers.Navigate");
			// Scrolling up (positive delta) lowers the layer: delta 1 at layer 3 gives layer 2,
			// clamped to −16..16; navigating turns layering on without counting as the toggle tip.
			layer = Mathf.Clamp(layer - Mathf.RoundToInt(Input.mouseScrollDelta.y), -16, 16);
			ManagerBehavior.Instance.LevelChanged();
			Manager<UIManager>.Instance.trayWindow.Refresh();
		}

		if (demolitionQueue.Count > 0) {
			bool fired = false;
			// Scanning from the end, only the first actor without a demolished state is demolished
			// this tick; actors past the grace period that are not instanced blueprints get their
			// build progress applied and every accent refreshes its key prop. Afterwards one
			// randomly chosen queued actor has Demolish called as well.
			for (int i = demolitionQueue.Count - 1; i >= 0; i--) {
				if (demolitionQueue[i].demolished == null) {
					if (!fired) {
						demolitionQueue[i].Demolish();
						fired = true;
					}
				} else if (
					Manager<TimeManager>.Instance.seconds >= demolitionQueue[i].demolished.demolishedAt + DemolishedGracePeriod
					&& !instancedBlueprints.Contains(demolitionQueue[i])
				) {
					demolitionQueue[i].ApplyBuildProgress();
					if (accents != null) {
						foreach (var accent in accents) {
							accent.UpdateKeyProp();
						}
					}
				}
			}
			demolitionQueue[UnityEngine.Random.Range(0, demolitionQueue.Count)].Demolish();
		}

		if (blueprintsDirty) {
			blueprintsDirty = false;
			if (blueprintDepthMat == null) {
				blueprintDepthMat = new Material(ManagerBehavior.Instance.PropBlueprintDepthShader);
				blueprintDepthMat.enableInstancing = true;
				blueprintDepthBuffer = new CommandBuffer();
				CameraController.Instance.camera.AddCommandBuffer(CameraEvent.AfterSkybox, blueprintDepthBuffer);
				blueprintCommandBuffer = new CommandBuffer();
				CameraController.Instance.camera.AddCommandBuffer(CameraEvent.AfterSkybox, blueprintCommandBuffer);
			} else {
				blueprintDepthBuffer.Clear();
				blueprintCommandBuffer.Clear();
			}
			// The buckets are rebuilt in full while the cached materials persist across rebuilds.
			instancedBlueprintMaterialMeshes.Clear();
			int iter = 0;
			foreach (var kvp in instancedBlueprintMeshes) {
				foreach (var renderer in kvp.Value) {
					// Only renderers whose blueprint is visible, whose layer is shown, and whose
					// renderer and GameObject are active are drawn.
					if (renderer.propBeh.IsBlueprintVisible() && renderer.propBeh.layerVisible && renderer.meshRenderer.enabled && renderer.meshRenderer.gameObject.activeInHierarchy) {
						// Dividing by the prop's local x scale strips the prop's own scaling from
						// the instance. Example: localScale 2 and lossyScale (2, 2, 2) give (1, 1,
						// 1).
						blueprintMatrices[iter++] = Matrix4x4.TRS(renderer.meshRenderer.transform.position, renderer.meshRenderer.transform.rotation, renderer.meshRenderer.transform.lossyScale * (1 / renderer.propBeh.transform.localScale.x));
						var matProps = OctBehavior.GetMatProps(renderer.meshRenderer);
						for (int i = 0; i < kvp.Key.subMeshCount; i++) {
							var mat = renderer.meshRenderer.sharedMaterials[i];
							if (mat.shader == ManagerBehavior.Instance.FlameShader || mat.shader == ManagerBehavior.Instance.NullShader) {
								continue;
							}
							Color color = Color.white;
							// A material with _InstanceColor takes its colour from the property
							// block slot it names, or its own colour when the index is −1; others
							// stay white.
							if (mat.HasProperty("_InstanceColor")) {
								int instance = mat.GetInt("_InstanceColor");
								if (instance != -1) {
									color = matProps.GetColor("_InstanceColor" + instance);
								} else {
									color = mat.color;
								}
							}
							float supply = 0;
							var prop = renderer.propBeh.prop;
							if (prop != null) {
								// Supply below 1 is bucketed as 0, so partially supplied
								// blueprints share one material.
								if (prop.supplyProgress >= 1) {
									supply = prop.supplyProgress;
								}
							}
							var pair = new MeshMaterialColorSupply(kvp.Key, i, color, supply);
							if (!instancedBlueprintMaterialMeshes.TryGetValue(pair, out var rends)) {
								rends = new List<PropRenderer>();
								instancedBlueprintMaterialMeshes[pair] = rends;
							}
							rends.Add(renderer);
							// Inside the submesh loop a full array of 1023 instances is flushed to
							// the depth buffer for each submesh, then the index resets.
							if (iter == 1023) {
								blueprintDepthBuffer.DrawMeshInstanced(kvp.Key, i, blueprintDepthMat, 0, blueprintMatrices, 1023);
							}
						}
						if (iter == 1023) {
							iter = 0;
						}
					}
				}
				// Leftover instances are flushed once per submesh; the first renderer's materials
				// decide which submeshes are drawn, then the loop breaks.
				if (iter > 0) {
					foreach (var renderer in kvp.Value) {
						for (int i = 0; i < kvp.Key.subMeshCount; i++) {
							var mat = renderer.meshRenderer.sharedMaterials[i];
							if (mat.shader == ManagerBehavior.Instance.FlameShader || mat.shader == ManagerBehavior.Instance.NullShader) {
								continue;
							}
							blueprintDepthBuffer.DrawMeshInstanced(kvp.Key, i, blueprintDepthMat, 0, blueprintMatrices, iter);
						}
						break;
					}
					iter = 0;
				}
			}
			foreach (var materialPair in instancedBlueprintMaterialMeshes) {
				instancedBlueprintMaterials.TryGetValue(materialPair.Key, out Material material);
				if (material == null) {
					// A new bucket clones its first renderer's material, swaps in the blueprint
					// shader, fixes the colour and supply on the material and turns off
					// per-instance colour, so one material serves the whole bucket.
					material = new Material(materialPair.Value[0].meshRenderer.sharedMaterials[materialPair.Key.submesh]);
					material.shader = ManagerBehavior.Instance.PropBlueprintShader;
					material.SetColor("_BlueprintColor", PropUIAssets.Instance.playerBlueprint);
					material.color = materialPair.Key.color;
					material.SetInt("_InstanceColor", -1);
					material.SetFloat("_SharedSupply", materialPair.Key.supply);
					if (materialPair.Value[0].propBeh is PropBehavior propBeh) {
						var prop = propBeh.prop;
						if (prop != null) {
							material.SetFloat("_ProceduralUVs", prop.type.proceduralUVs ? 1 : 0);
						}
					}
					material.SetInt("_InstanceColor", -1);
					material.enableInstancing = true;
					instancedBlueprintMaterials[materialPair.Key] = material;
				}
				foreach (var renderer in materialPair.Value) {
					// Matrices are recomputed from transforms, since depth and colour passes fill
					// the shared array separately.
					blueprintMatrices[iter++] = Matrix4x4.TRS(renderer.meshRenderer.transform.position, renderer.meshRenderer.transform.rotation, renderer.meshRenderer.transform.lossyScale * (1 / renderer.propBeh.transform.localScale.x));
					if (iter == 1023) {
						blueprintCommandBuffer.DrawMeshInstanced(materialPair.Key.mesh, materialPair.Key.submesh, material, 0, blueprintMatrices, 1023);
						iter = 0;
					}
				}
				if (iter > 0) {
					blueprintCommandBuffer.DrawMeshInstanced(materialPair.Key.mesh, materialPair.Key.submesh, material, 0, blueprintMatrices, iter);
					iter = 0;
				}
			}
			foreach (var renderer in detailedBlueprints) {
				if (renderer.layerVisible && renderer.IsBlueprintVisible()) {
					// Enemy types use the enemy colour, props of non-player factions the neutral
					// colour, and the rest the player colour.
					var srcColor = PropUIAssets.Instance.playerBlueprint;
					if (renderer.prop.type.enemy) {
						srcColor = PropUIAssets.Instance.enemyBlueprint;
					} else if (!Manager<FactionManager>.Instance.IsPlayerFaction(renderer.prop.faction)) {
						srcColor = PropUIAssets.Instance.neutralBlueprint;
					}
					foreach (var rend in renderer.renderers) {
						if (rend != null && rend.gameObject.activeInHierarchy && rend.enabled) {
							for (int i = 0; i < rend.sharedMaterials.Length; i++) {
								var mat = rend.sharedMaterials[i];
								if (mat.shader == ManagerBehavior.Instance.FlameShader || mat.shader == ManagerBehavior.Instance.NullShader) {
									continue;
								}
								// A renderer without a MeshFilter or mesh stops at its first
								// drawable submesh, leaving its remaining submeshes undrawn.
								var meshFilter = rend.GetComponent<MeshFilter>();
								if (meshFilter == null) {
									break;
								}
								var sharedMesh = meshFilter.sharedMesh;
								if (sharedMesh == null) {
									break;
								}
								// Each submesh is drawn into the depth buffer and then, with the
								// cached override material, into the colour buffer.
								blueprintDepthBuffer.DrawRenderer(rend, blueprintDepthMat, i);
								var matProps = OctBehavior.GetMatProps(rend);
								var materialPair = new MeshMaterialColorSupply(sharedMesh, i, srcColor, 0);
								detailedBlueprintMaterials.TryGetValue(materialPair, out Material overrideMat);
								if (overrideMat == null) {
									overrideMat = new Material(mat);
									overrideMat.shader = ManagerBehavior.Instance.PropBlueprintShader;
									overrideMat.SetColor("_BlueprintColor", srcColor);
									overrideMat.SetInt("_EnableClip", 1);
									if (renderer.prop is PropActor propActor2) {
										overrideMat.SetFloat("_ProcedrualUVs", propActor2.type.proceduralUVs ? 1 : 0);
									}
									detailedBlueprintMaterials[materialPair] = overrideMat;
								}
								blueprintCommandBuffer.DrawRenderer(rend, overrideMat, i);
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Fractures each renderer of a prefab into shards, trims them to the type's fragment limit,
	/// and builds a demolished prefab with RayFire rigid components on every shard; the result is
	/// stored in demolishedPrefabs.
	/// </summary>
	void SetupDemolition(PropBaseBehavior prefab, PropType type) {
		GameObject go = new GameObject();
		go.name = "Demolished " + prefab.name;
		go.transform.parent = prefab.transform;
		GameObject shards = new GameObject();
		shards.name = "Shards";
		shards.transform.parent = go.transform;
		RayFire.RFFragment.context = prefab.name;
		foreach (UnityEngine.Renderer renderer in prefab.renderers) {
			// Renderers named in the type's ignoreDestruction are left whole; with no type every
			// renderer is shattered.
			if (type == null || !type.ignoreDestruction.Contains(renderer.gameObject.name)) {
				RayFire.RayfireShatter shatter = renderer.gameObject.AddComponent<RayFire.RayfireShatter>();
				shatter.rootChildList.Add(shards.transform);
				// Mathf.Lerp clamps t to 0..1, so the count runs from 1 to 10 with bounds size.
				// Example: size magnitude 0.5 gives 5.5, ceiled to 6; any size of 1 or more gives
				// 10.
				shatter.voronoi.amount = Mathf.CeilToInt(Mathf.Lerp(1f, 10f, renderer.bounds.size.magnitude / 1f));
				shatter.mode = RayFire.FragmentMode.Runtime;
				shatter.advanced.seed = ShatterSeed;
				shatter.advanced.absoluteSize = 0.001f;
				shatter.advanced.relativeSize = 0;
				shatter.Fragment(RayFire.RayfireShatter.FragLastMode.ToLast);
				UnityEngine.Object.DestroyImmediate(shatter);
			}
		}
		shards.transform.parent = go.transform;
		// Random shards are removed until the limit is met: 25 without a type, else the type's
		// demolitionFragmentLimit.
		while (shards.transform.childCount > (type == null ? 25 : type.demolitionFragmentLimit)) {
			UnityEngine.Object.DestroyImmediate(shards.transform.GetChild(UnityEngine.Random.Range(0, shards.transform.childCount)).gameObject);
		}
		DemolishedPropBehavior newPrefab = go.AddComponent<DemolishedPropBehavior>();
		newPrefab.propType = type;
		newPrefab.SetPrefab(newPrefab);
		newPrefab.InstanceMaterials(true);
		go.transform.parent = ManagerBehavior.Instance.PrefabsParent.transform;
		go.SetLayer(0);
		// The root rigid is configured once and copied to each shard, which also gets a collider,
		// a Rigidbody and a fragment link to the new prefab.
		RayFire.RayfireRigid rigid = shards.AddComponent<RayFire.RayfireRigid>();
		rigid.simulationType = RayFire.SimType.Kinematic;
		rigid.objectType = RayFire.ObjectType.MeshRoot;
		rigid.physics.ignoreNear = true;
		rigid.damage.enable = true;
		rigid.damage.maxDamage = 1f;
		rigid.activation.byDamage = 1f;
		rigid.limitations.time = -10f;
		rigid.limitations.depth = 1;
		rigid.demolitionType = RayFire.DemolitionType.Runtime;
		rigid.initialization = RayFire.RayfireRigid.InitType.ByMethod;
		rigid.reset.action = RayFire.RFReset.PostDemolitionType.DeactivateToReset;
		for (int i = 0; i < shards.transform.childCount; i++) {
			GameObject child = shards.transform.GetChild(i).gameObject;
			var fragmentRigid = child.AddComponent<RayFire.RayfireRigid>();
			rigid.CopyPropertiesTo(fragmentRigid);
			fragmentRigid.SetComponentsBasic();
			RayFire.RFPhysic.SetCollider(fragmentRigid);
			child.AddComponent<Rigidbody>();
			var fragment = child.AddComponent<PropFragmentBehavior>();
			newPrefab.AddFragment(fragment);
			fragment.demolished = newPrefab;
			fragment.rigid = fragmentRigid;
		}
		demolishedPrefabs[prefab] = newPrefab;
	}

	/// <summary>
	/// Swaps the actor's behavior when its prefab changed, carrying over selection and demolished
	/// state and refreshing accents keyed to it, then applies layer and roof visibility. A null
	/// prefab returns without touching the current behavior.
	/// </summary>
	public void RefreshPropBehavior(PropActor prop) {
		var prefab = prop.concrete.GetPrefab();
		if (prefab == null) {
			return;
		}
		bool select = false;
		PropBehavior behavior = (PropBehavior)prop.behavior;
		DemolishedPropBehavior oldDemolished = null;
		if (behavior != null) {
			select = Manager<SelectionManager>.Instance.selected.Contains(prop.behavior);
			// The demolished state is detached before destroying the old behavior so it can be
			// handed to the new one.
			if (behavior.prefab != prefab) {
				if (behavior.demolished != null) {
					oldDemolished = behavior.demolished;
					behavior.SetDemolished(null);
				}
				Manager<SelectionManager>.Instance.DeSelect(behavior);
				UnityEngine.Object.Destroy(behavior.gameObject);
				behavior = null;
			}
		}
		if (behavior == null && prefab != null) {
			behavior = OctBehavior.InstantiatePrefab<PropBehavior>(prefab);
			if (behavior != null) {
				prop.SetBehavior(behavior);
				behavior.transform.rotation = prop.rot;
				behavior.transform.position = prop.pos;
				behavior.ApplyBuildProgress();
				if (oldDemolished != null) {
					behavior.SetDemolished(oldDemolished);
					oldDemolished = null;
				}
				if (prop.accents != null) {
					foreach (var accent in prop.accents) {
						if (accent.keyProp == prop) {
							RefreshPropAccentBehavior(accent);
						}
					}
				}
				if (select) {
					Manager<SelectionManager>.Instance.Select(behavior, true, true, true);
				}
			}
		}
		if (behavior != null) {
			bool visible = true;
			if (LayerHidden(prop.tilePos)) {
				visible = false;
			} else if (prop.type.IsChildOf("Oct.Props.Categories.Roofs")) {
				if (Manager<CameraManager>.Instance.thirdPersonTarget != null) {
					visible = IsVisible("Roofs (Ruler Mode)");
				} else {
					visible = IsVisible("Roofs");
				}
			}
			if (visible) {
				if (!behavior.layerVisible) {
					behavior.LayerShown();
				}
			} else {
				if (behavior.layerVisible) {
					behavior.LayerHidden();
				}
			}
		}
		// A demolished state that was not handed over, for example because instantiation failed,
		// is destroyed here.
		if (oldDemolished != null) {
			UnityEngine.Object.Destroy(oldDemolished.gameObject);
		}
	}

	/// <summary>
	/// An accent without a key prop loses its behavior. A behavior is created once, reselecting the
	/// key prop if it is selected so the accent joins the selection; layer visibility then mirrors
	/// the key prop's.
	/// </summary>
	public void RefreshPropAccentBehavior(PropAccentActor accent) {
		if (accent.keyProp == null) {
			if (accent.behavior != null) {
				UnityEngine.Object.Destroy(accent.behavior.gameObject);
			}
			return;
		}
		PropAccentBehavior behavior = (PropAccentBehavior)accent.behavior;
		if (behavior == null) {
			behavior = OctBehavior.InstantiatePrefab<PropAccentBehavior>(accent.type.prefab);
			if (behavior == null) {
				return;
			}
			behavior.transform.rotation = accent.rot;
			behavior.transform.position = accent.pos;
			behavior.transform.localScale = accent.scale * Vector3.one;
			accent.SetBehavior(behavior);
			if (Manager<SelectionManager>.Instance.selected.Contains(accent.keyProp.behavior)) {
				Manager<SelectionManager>.Instance.Select(accent.keyProp.behavior, true, true, true);
			}
		}
		behavior.ApplyBuildProgress();
		if (accent.keyProp.behavior != null) {
			if (accent.keyProp.behavior.layerVisible) {
				if (!behavior.layerVisible) {
					behavior.LayerShown();
				}
			} else {
				if (behavior.layerVisible) {
					behavior.LayerHidden();
				}
			}
		}
	}

	/// <summary>
	/// Refreshes every actor and accent behavior, so cost grows with world size.
	/// </summary>
	void RefreshVisible() {
		foreach (PropActor actor in actors) {
			RefreshPropBehavior(actor);
		}
		foreach (PropAccentActor accent in accents) {
			RefreshPropAccentBehavior(accent);
		}
	}

	/// <summary>
	/// Picks a post accent for a corner from the four walls meeting there, lets nearby corner ramps
	/// override it, then creates, swaps or removes the WallPostPropAccentActor and attaches it to
	/// matching walls and ramps. A real post prop at the corner removes any accent.
	/// </summary>
	void UpdatePost(CornerPos corner) {
		WallPropActor neg = WallAt(new WallPos(corner, WallPos.WallSlot.NegX), WallTypes.All, PropState.All);
		WallPropActor pos = WallAt(new WallPos(corner, WallPos.WallSlot.PosX), WallTypes.All, PropState.All);
		WallPropActor negZ = WallAt(new WallPos(corner, WallPos.WallSlot.NegZ), WallTypes.All, PropState.All);
		WallPropActor posZ = WallAt(new WallPos(corner, WallPos.WallSlot.PosZ), WallTypes.All, PropState.All);
		PropAccentType bestPostType = null;
		float bestPriority = 0;
		// Each wall is tried as the main one, with the wall opposite as its parallel neighbour and
		// the other two as perpendicular; the highest priority wins and ties keep the earlier
		// wall.
		if (PostAccent(neg, pos, negZ, posZ, out PropAccentType postType, out float priority)) {
			if (priority > bestPriority) {
				bestPostType = postType;
				bestPriority = priority;
			}
		}
		if (PostAccent(pos, neg, negZ, posZ, out postType, out priority)) {
			if (priority > bestPriority) {
				bestPostType = postType;
				bestPriority = priority;
			}
		}
		if (PostAccent(negZ, posZ, neg, pos, out postType, out priority)) {
			if (priority > bestPriority) {
				bestPostType = postType;
				bestPriority = priority;
			}
		}
		if (PostAccent(posZ, negZ, neg, pos, out postType, out priority)) {
			if (priority > bestPriority) {
				bestPostType = postType;
				bestPriority = priority;
			}
		}
		PropAccentType postEndType = null;
		float postEndHealth = 0;
		int count = 0;
		int maxCount = 0;
		// x and z take −0.5 and 0.5 and y −1 to 1, checking the 12 tiles around the corner for
		// corner ramps whose post corner is this one.
		for (float x = -0.5f; x <= 0.5f; x += 1) {
			for (float z = -0.5f; z <= 0.5f; z += 1) {
				for (int y = -1; y <= 1; y++) {
					TilePos partner = (TilePos)(((Vector3)corner) + new Vector3(x, y, z));
					if (Manager<PropManager>.Instance.PropCategoryAt(partner, "Oct.Props.Categories.Stairs", PropState.All) is CornerRampPropActor cornerRampPropActor) {
						if (cornerRampPropActor.PostCorner(-y) == corner) {
							if (y == 0) {
								count++;
							}
							maxCount++;
							if (cornerRampPropActor.type.maxHealth > postEndHealth) {
								postEndType = cornerRampPropActor.cornerRampType.cornerPostAccent;
								postEndHealth = cornerRampPropActor.health;
							}
						}
					}
				}
			}
		}
		// Ramps override the walls when at least one sits on the corner's level and at least two
		// match in total.
		if (count > 0 && maxCount >= 2) {
			bestPostType = postEndType;
			bestPriority = postEndHealth;
		}
		var post = WallPostAt(corner);
		var postAccent = WallPostAccentAt(corner);
		if (bestPostType != null) {
			if (post == null) {
				if (postAccent != null) {
					if (postAccent.type != bestPostType) {
						postAccent.Destroy();
						postAccent = new WallPostPropAccentActor(bestPostType, corner);
					}
				} else {
					postAccent = new WallPostPropAccentActor(bestPostType, corner);
				}
			} else {
				if (postAccent != null) {
					postAccent.Destroy();
					postAccent = null;
				}
			}
		} else {
			if (postAccent != null) {
				postAccent.Destroy();
				postAccent = null;
			}
		}
		if (postAccent != null) {
			// A wall takes the accent when either its corner post or its plain post accent type
			// matches.
			void AddAccentIfApprop(WallPropActor wall) {
				if (wall != null) {
					if (wall.wallType.cornerPostAccent == postAccent.type) {
						wall.AddAccent(postAccent);
					} else if (wall.wallType.postAccent == postAccent.type) {
						wall.AddAccent(postAccent);
					}
				}
			}
			AddAccentIfApprop(neg);
			AddAccentIfApprop(pos);
			AddAccentIfApprop(negZ);
			AddAccentIfApprop(posZ);
			for (float x = -0.5f; x <= 0.5f; x += 1) {
				for (float z = -0.5f; z <= 0.5f; z += 1) {
					TilePos pos2 = (TilePos)(((Vector3)corner) + new Vector3(x, 0, z));
					if (Manager<PropManager>.Instance.PropCategoryAt(pos2, "Oct.Props.Categories.Stairs", PropState.All) is CornerRampPropActor cornerRampPropActor) {
						if (cornerRampPropActor.PostCorner(0) == corner) {
							if (cornerRampPropActor.cornerRampType.cornerPostAccent == postAccent.type) {
								cornerRampPropActor.AddAccent(postAccent);
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Corner post accents score 2 and plain post accents 1, plus 10 for tall walls. A corner
	/// accent applies when the wall ends here, or when a perpendicular neighbour shares it;
	/// perpNei2 is consulted only when perpNei1 is null. Example: a tall wall ending at the corner
	/// scores 12.
	/// </summary>
	static bool PostAccent(WallPropActor wall, WallPropActor parNei, WallPropActor perpNei1, WallPropActor perpNei2, out PropAccentType postType, out float priority) {
		postType = null;
		priority = 0;
		if (wall != null) {
			if (wall.wallType.cornerPostAccent != null) {
				if (parNei == null) {
					postType = wall.wallType.cornerPostAccent;
					priority = 2 + (!wall.wallType.shortWall ? 10 : 0);
					return true;
				} else {
					if (perpNei1 != null) {
						if (perpNei1.wallType.cornerPostAccent == wall.wallType.cornerPostAccent) {
							postType = wall.wallType.cornerPostAccent;
							priority = 2 + (!wall.wallType.shortWall ? 10 : 0);
							return true;
						}
					} else if (perpNei2 != null) {
						if (perpNei2.wallType.cornerPostAccent == wall.wallType.cornerPostAccent) {
							postType = wall.wallType.cornerPostAccent;
							priority = 2 + (!wall.wallType.shortWall ? 10 : 0);
							return true;
						}
					}
				}
			} else if (wall.wallType.postAccent != null) {
				postType = wall.wallType.postAccent;
				priority = 1 + (!wall.wallType.shortWall ? 10 : 0);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Value pair used as a HashSet element; default struct equality compares both fields, which
	/// lets RemoveInstancedBlueprint rebuild the key.
	/// </summary>
	struct PropRenderer {
		public PropBaseBehavior propBeh;
		public MeshRenderer meshRenderer;
		public PropRenderer(PropBaseBehavior propBeh, MeshRenderer meshRenderer) {
			this.propBeh = propBeh;
			this.meshRenderer = meshRenderer;
		}
	}
	/// <summary>
	/// Dictionary key for blueprint materials; default struct equality and hashing compare all four
	/// fields, so a different colour or supply makes a new bucket and material.
	/// </summary>
	struct MeshMaterialColorSupply {
		public Color color;
		public float supply;
		public Mesh mesh;
		public int submesh;
		public MeshMaterialColorSupply(Mesh mesh, int submesh, Color color, float supply) {
			this.mesh = mesh;
			this.submesh = submesh;
			this.color = color;
			this.supply = supply;
		}
	}
}
