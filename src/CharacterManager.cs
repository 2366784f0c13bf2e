/*
 * Owns the registry of character types, injuries and equipment slots plus the list of every
 * Character, and drives those characters from Tick. Each frame, characters are ticked with their
 * own elapsed time, pairs within perception range perceive each other, and overlapping bodies are
 * pushed apart. CharacterMovedTile keeps a per-tile index that answers tile queries.
 * RefreshCharacterBehavior creates, hides or destroys a character's scene object as it moves
 * between map, layer and corpse state. BeginInitialization must run after types and
 * tacticsItemTypes are registered, since it fits colliders to prefabs, sizes the tactics lists and
 * builds the debug spawn menus from the type list.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CharacterManager : Manager<CharacterManager> {
	public static bool TestWalkthrough = false;
	/// <summary>
	/// With NoAnimals set, StartPlaying seeds no wild types and Tick skips the timed population
	/// pass.
	/// </summary>
	public static bool NoAnimals = false;
	public static bool ThirdPersonPathingMovement = false;

	/// <summary>
	/// Set only while the DebugBirthdays loop runs and false at all other times within this class.
	/// </summary>
	public bool debugLeveling;

	[OctSaveIgnoreField]
	public UnityEngine.Texture scheduleIcon;

	/// <summary>
	/// Nesting count for PushPortraitGroupInFront and PopPortraitGroupInFront; while it is above
	/// zero the portrait group sits under the front container.
	/// </summary>
	[OctSaveIgnoreField] private int portraitGroupInFront;
	/// <summary>
	/// Window opened by ShowEditor and null when closed; Tick runs the appearance copy and paste
	/// hotkeys only while it is null.
	/// </summary>
	private UIWindowBehavior typeEditor;

	[field: OctSaveIgnoreField]
	public TalentCharacterRangedAttackType mageRangedAttack { get; private set; }
	[OctSaveIgnoreField]
	public StatType staminaStat;
	[OctSaveIgnoreField]
	public StatType manaStat;
	[OctSaveIgnoreField]
	public SecondaryWeaponCharacterRangedAttackType secondaryWeaponRangedAttack;

	/// <summary>
	/// Shared 256 by 256 pixel buffer, filled with transparent pixels by the constructor.
	/// </summary>
	public static Color32[] blankPortrait { get; private set; } = new Color32[256 * 256];

	[field: OctSaveIgnoreField] public List<CharacterBehavior> behaviors { get; private set; } = new List<CharacterBehavior>();
	/// <summary>
	/// Registered and removed through its own pair of methods, separately from behaviors.
	/// </summary>
	[OctSaveIgnoreField] private List<CharacterBehavior> interpBehaviors = new List<CharacterBehavior>();
	/// <summary>
	/// Tile index of living on-map characters, maintained by CharacterMovedTile; a tile whose list
	/// empties is removed, so a present key always means at least one character.
	/// </summary>
	[OctSaveIgnoreField] private Dictionary<TilePos, List<Character>> charactersAt = new Dictionary<TilePos, List<Character>>();
	[OctSaveIgnoreField] private List<CharacterType> types = new List<CharacterType>();
	[OctSaveIgnoreField] public List<CharacterEquipmentSlot> equipmentSlots = new List<CharacterEquipmentSlot>();
	[OctSaveIgnoreField] private List<CharacterInjuryType> injuries = new List<CharacterInjuryType>();
	/// <summary>
	/// Every character, including dead and off-map ones, so most queries filter on dead and offMap
	/// themselves; Tick tolerates the list shrinking while it walks it.
	/// </summary>
	private List<Character> characters = new List<Character>();
	private List<PortraitFacet> portraits = new List<PortraitFacet>();

	public bool autonomousSchedule { get; private set; } = true;
	[field: OctSaveIgnoreField] public List<CharacterScheduleAssignment> scheduleAssignments { get; private set; } = new List<CharacterScheduleAssignment>();
	/// <summary>
	/// Index into types of the next type Tick hands to PopulationControl once nextPopulationControl
	/// has passed; reset to zero after the last type.
	/// </summary>
	public int nextPopulationControlType;
	/// <summary>
	/// Game time of the next timed population pass; a zero stamp keeps Tick from running the pass.
	/// </summary>
	public TimeStamp nextPopulationControl;

	public void AddBehavior(CharacterBehavior behavior) {
		behaviors.Add(behavior);
	}

	public void RemoveBehavior(CharacterBehavior behavior) {
		behaviors.Remove(behavior);
	}

	/// <summary>
	/// Creates the type editor window once; further calls do nothing until HideEditor destroys it
	/// and clears the field.
	/// </summary>
	public void ShowEditor() {
		if (typeEditor == null) {
			typeEditor = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.center);
			typeEditor.InstanceContents<UICharacterTypeEditorWindowContents>();
		}
	}

	public void HideEditor() {
		if (typeEditor != null) {
			UnityEngine.Object.Destroy(typeEditor.gameObject);
			typeEditor = null;
		}
	}

	public void AddInterpBehavior(CharacterBehavior behavior) {
		interpBehaviors.Add(behavior);
	}

	public void RemoveInterpBehavior(CharacterBehavior behavior) {
		interpBehaviors.Remove(behavior);
	}

	[field: OctSaveIgnoreField]
	public FacetType instinctsFacetType { get; private set; }
	[field: OctSaveIgnoreField]
	public FacetType needsFacetType { get; private set; }
	[field: OctSaveIgnoreField]
	public FacetType inventoryFacetType { get; private set; }

	[field: OctSaveIgnoreField]
	public bool noLoot { get; private set; }

	public void AddScheduleAssignment(CharacterScheduleAssignment assignment) {
		scheduleAssignments.Add(assignment);
	}

	/// <summary>
	/// Linear scan returning the first assignment with an equal code, or null; duplicates after the
	/// first are never returned.
	/// </summary>
	public CharacterScheduleAssignment GetAssignmentByCode(string code) {
		foreach (CharacterScheduleAssignment assignment in scheduleAssignments) {
			if (assignment.code == code) {
				return assignment;
			}
		}
		return null;
	}

	[field: OctSaveIgnoreField]
	public object debugSpawnType { get; private set; }
	[field: OctSaveIgnoreField]
	public string debugSpawnMode { get; private set; }

	/// <summary>
	/// Sets both fields together; Tick spawns on click only while debugSpawnType is non-null, so
	/// passing null for both ends spawning.
	/// </summary>
	private void SelectDebugSpawnType(object debugSpawnType, string mode) {
		this.debugSpawnType = debugSpawnType;
		debugSpawnMode = mode;
	}

	public void AddCharacterType(CharacterType type) {
		types.Add(type);
	}

	public void VisitCharacterTypes(CharacterTypeVisitor visitor) {
		foreach (CharacterType type in types) {
			visitor(type);
		}
	}

	public void AddCharacterInjuryType(CharacterInjuryType injury) {
		injuries.Add(injury);
	}

	public void AddCharacterEquipmentSlot(CharacterEquipmentSlot slot) {
		equipmentSlots.Add(slot);
	}

	public UILayoutBehavior portraitGroup { get; private set; }

	/// <summary>
	/// Reference-counted, so nested pushes and pops must balance: only the first push moves the
	/// group to the front. Example: push, push, pop leaves the count at 1 and the group still in
	/// front.
	/// </summary>
	public void PushPortraitGroupInFront() {
		if (++portraitGroupInFront == 1) {
			portraitGroup.transform.SetParent(ManagerBehavior.Instance.frontUpperCenter.transform);
			portraitGroup.SetAsFirst();
		}
	}

	/// <summary>
	/// Only the pop that brings the count back to zero returns the group to its usual parent and
	/// first position.
	/// </summary>
	public void PopPortraitGroupInFront() {
		if (--portraitGroupInFront == 0) {
			portraitGroup.transform.SetParent(ManagerBehavior.Instance.upperCenter.transform);
			portraitGroup.SetAsFirst();
		}
	}

	public bool debugEnabled { get; private set; }
	public bool fullControlEnabled { get; private set; }

	/// <summary>
	/// Builds the portrait bar under the upper center container with 8 units of spacing, ties its
	/// visibility to the Portraits flow gate, and refills the static blankPortrait buffer each time
	/// a manager is constructed.
	/// </summary>
	public CharacterManager() {
		avoidanceProfiler = new ProfilerMarker("Avoidance");
		portraitGroup = Manager<UIManager>.Instance.AddHorizontalGroup(ManagerBehavior.Instance.upperCenter);
		portraitGroup.GetComponentInChildren<HorizontalLayoutGroup>().spacing = 8f;
		portraitGroup.SetPadding(new RectOffset(0, 0, 4, 4));
		portraitGroup.gameObject.AddComponent<UIWorldSorter>().boostHovering = false;
		Manager<FlowManager>.Instance.AddGate("Oct.Flow.Portraits", value => portraitGroup.SetActive(value));
		for (int i = 0; i < 256 * 256; i++) {
			blankPortrait[i] = Color.clear;
		}
	}

	public void AddCharacter(Character character) {
		characters.Add(character);
	}

	public void RemoveCharacter(Character character) {
		characters.Remove(character);
	}

	public void AddPortrait(PortraitFacet portrait) {
		portraits.Add(portrait);
	}

	public void RemovePortrait(PortraitFacet portrait) {
		portraits.Remove(portrait);
	}

	[field: OctSaveIgnoreField]
	public Texture parryIcon { get; private set; }

	public UIIconButtonBehavior levelUpButton { get; private set; }

	[field: OctSaveIgnoreField]
	public Texture tacticsEnlistTexture { get; private set; }
	[field: OctSaveIgnoreField]
	public Texture tacticsMeleeTexture { get; private set; }
	[field: OctSaveIgnoreField]
	public Texture tacticsRangedTexture { get; private set; }
	[field: OctSaveIgnoreField]
	public Texture tacticsPushTexture { get; private set; }
	[field: OctSaveIgnoreField]
	public Texture tacticsDefendTexture { get; private set; }
	[field: OctSaveIgnoreField]
	public List<ItemType> tacticsItemTypes { get; private set; }
	[OctSaveIgnoreField]
	private List<bool> tacticsAnyItemType = new List<bool>();
	[OctSaveIgnoreField]
	private List<bool> tacticsAllItemType = new List<bool>();

	public override void SelectionChanged() {
		base.SelectionChanged();
		if (Manager<SelectionManager>.Instance.selected.Count > 0 && Manager<SelectionManager>.Instance.selected[0] is CharacterBehavior characterBehavior && Manager<FactionManager>.Instance.IsPlayerFaction(characterBehavior.character.faction)) {
			foreach (CharacterBehavior selected in Manager<SelectionManager>.Instance.selected) {
				if (selected.character.downed == false) {
					if (selected.character.pawn == null) {
						break;
					}
					if (selected.character.pawn.title.type != PawnTitleType.Prisoner) {
						return;
					}
				}
			}
		}
	}

	[field: OctSaveIgnoreField]
	public UIScheduleWindowContents scheduleContents { get; private set; }

	private void ClearScheduleContents() {
		scheduleContents = null;
	}

	/// <summary>
	/// Turning the flag on clears the schedule of each player kingdom member when a player kingdom
	/// exists; turning it off only stores the flag and leaves schedules as they are.
	/// </summary>
	public void SetAutonomousSchedule(bool autonomousSchedule) {
		this.autonomousSchedule = autonomousSchedule;
		if (autonomousSchedule && Manager<KingdomManager>.Instance.playerKingdom != null) {
			foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.members) {
				pawn.character.ClearSchedule();
			}
		}
	}

	public override void BeginInitialization() {
		base.BeginInitialization();

		Shader.SetGlobalTexture("_BloodTex", ManagerBehavior.Instance.BloodTexture);

		// Adds one false flag per tactics item type to each list so both line up index for index
		// with tacticsItemTypes, which must already be assigned.
		foreach (ItemType itemType in tacticsItemTypes) {
			tacticsAnyItemType.Add(false);
			tacticsAllItemType.Add(false);
		}

		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tactics.Enlist", TacticsEnlist);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tactics.Melee", TacticsSetMeleeAllowed);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tactics.Ranged", TacticsSetRangedAllowed);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tactics.Defend", TacticsSetDefend);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Tactics.Push", TacticsSetPush);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.TakeControl.RulerMode", ControlRuler);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.TakeControl.MageMode", ControlMage);
		// Ability hotkeys pass zero-based positions among the character's active abilities; see
		// ControlledActivateAbility.
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Controlling.Ability1", () => ControlledActivateAbility(0));
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Controlling.Ability2", () => ControlledActivateAbility(1));
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Controlling.Ability3", () => ControlledActivateAbility(2));
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Controlling.Ability4", () => ControlledActivateAbility(3));
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Controlling.Interact", ControlledInteract);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Controlling.InteractMore", ControlledInteractMore);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Controlling.DropAll", ControlledDrop);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Controlling.Jump", ControlledJump);

		Manager<FlowManager>.Instance.AddGate("Oct.Flow.Esteem");

		Manager<FlowManager>.Instance.AddGate("Oct.Flow.Enlist", value => Manager<SelectionManager>.Instance.RefreshSelectedDetails());

		// Adds a capsule collider to each prefab's child named Root, or to the prefab itself when
		// there is none, sized by type.scale. A non-monster of scale 1.5 gets radius 0.3, height
		// 1.2 and center height 0.6; monsters get a wider, shorter capsule with the same center.
		foreach (CharacterType type in types) {
			if (type.prefab != null) {
				type.animations.InitializePrefab(type.prefab.gameObject);
				Transform rootTransform = type.prefab.transform.FindInChildren("Root");
				if (rootTransform == null) {
					rootTransform = type.prefab.transform;
				}
				CapsuleCollider collider = rootTransform.gameObject.AddComponent(typeof(CapsuleCollider)) as CapsuleCollider;
				if (type.genus != CharacterType.Genus.Monster) {
					collider.radius = 0.2f * type.scale;
					collider.height = 0.8f * type.scale;
					collider.center = new Vector3(0f, 0.4f * type.scale, 0f);
				} else {
					collider.radius = 0.35f * type.scale;
					collider.height = 0.6f * type.scale;
					collider.center = new Vector3(0f, 0.4f * type.scale, 0f);
				}
			}
		}
		System.GC.Collect();

		// Toggling any of these visibility categories makes every registered behavior refresh its
		// UI.
		Manager<PropManager>.Instance.AddVisibileCategory("Names", true, RefreshUI);
		Manager<PropManager>.Instance.AddVisibileCategory("Speech", true, RefreshUI);
		Manager<PropManager>.Instance.AddVisibileCategory("Health", true, RefreshUI);
		Manager<PropManager>.Instance.AddVisibileCategory("Progress", true, RefreshUI);

		// Builds the debug menu tree: Characters, with Spawn below it holding Kingdom, Neutral and
		// Hostile lists.
		var debugEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, lo: "Characters");
			new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugEntry, lo: "Cheer").SetModal(false).AddActivatedCallback(DebugCheer);
			new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugEntry,lo: "Toggle Debug").SetModal(false).AddActivatedCallback(() => {
				debugEnabled = !debugEnabled;
			});
			new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugEntry,lo: "Toggle Full Control").SetModal(false).AddActivatedCallback(() => {
				fullControlEnabled = !fullControlEnabled;
			});
			new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugEntry, lo: "Hungry").SetModal(false).AddActivatedCallback(MakeEveryoneHungry);
			new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugEntry, lo: "Character Type Editor").SetModal(false).AddActivatedCallback(ShowEditor);
			var spawnEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugEntry, lo: "Spawn");

				var spawnKingdomEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, spawnEntry, lo: "Kingdom");
				// Each entry captures its own loop variable, so activating it selects that type
				// for click spawning and deactivating clears the selection. Monster types are left
				// out of Kingdom and Neutral, but every type appears under Hostile.
				foreach (CharacterType type in types) {
					if (type.genus != CharacterType.Genus.Monster) {
						var e = new TabToolEntry(Manager<ToolsManager>.Instance.debug, spawnKingdomEntry, lo: type.name);
						e.AddActivatedCallback(() => SelectDebugSpawnType(type, "Kingdom"));
						e.AddDeactivatedCallback(() => SelectDebugSpawnType(null, null));
					}
				}
				var spawnNeutralEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, spawnEntry, lo: "Neutral");
				foreach (CharacterType type in types) {
					if (type.genus != CharacterType.Genus.Monster) {
						var e = new TabToolEntry(Manager<ToolsManager>.Instance.debug, spawnNeutralEntry, lo: type.name);
						e.AddActivatedCallback(() => SelectDebugSpawnType(type, "Neutral"));
						e.AddDeactivatedCallback(() => SelectDebugSpawnType(null, null));
					}
				}
				var spawnHostileEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, spawnEntry, lo: "Hostile");
				foreach (CharacterType type in types) {
					var e = new TabToolEntry(Manager<ToolsManager>.Instance.debug, spawnHostileEntry, lo: type.name);
					e.AddActivatedCallback(() => SelectDebugSpawnType(type, "Hostile"));
					e.AddDeactivatedCallback(() => SelectDebugSpawnType(null, null));
				}
				// Breach and Catapult sit in the Hostile list and Magician in the Neutral list.
				// Catapult and Magician select string markers that Tick dispatches, not a
				// CharacterType.
				var spawnBreachEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, spawnHostileEntry, lo: "Breach");
				spawnBreachEntry.AddActivatedCallback(() => Manager<BreachManager>.Instance.SetDebugPlace(true));
				spawnBreachEntry.AddDeactivatedCallback(() => Manager<BreachManager>.Instance.SetDebugPlace(false));
				var spawnCatapultEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, spawnHostileEntry, lo: "Catapult");
				spawnCatapultEntry.AddActivatedCallback(() => SelectDebugSpawnType("Catapult", "Hostile"));
				spawnCatapultEntry.AddDeactivatedCallback(() => SelectDebugSpawnType(null, null));

				var spawnMagicianEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, spawnNeutralEntry, lo: "Magician");
				spawnMagicianEntry.AddActivatedCallback(() => SelectDebugSpawnType("Magician", "Neutral"));
				spawnMagicianEntry.AddDeactivatedCallback(() => SelectDebugSpawnType(null, null));

			new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugEntry, lo: "Birthdays").SetModal(false).AddActivatedCallback(DebugBirthdays);

		Manager<FlowManager>.Instance.AddGate("Oct.Flow.Schedule");
		// The Schedule tool is gated by the Schedule flow; activating it opens the schedule window
		// and deactivating it closes the window.
		new TabTool(scheduleIcon, "Schedule", "Oct.Flow.Schedule", true, -500).AddActivatedCallback(ShowSchedule).AddDeactivatedCallback(HideSchedule);
	}

	/// <summary>
	/// Toggles third-person control of the ruler. If the camera already follows the ruler it is
	/// released; otherwise control is taken when the ruler's character allows it. Nothing happens
	/// while a UI scene is stacked, during a cinematic, while the Control gate is closed, or
	/// without a player kingdom or ruler.
	/// </summary>
	public void ControlRuler() {
		if (Manager<UIManager>.Instance.sceneStack.Count > 0) {
			return;
		}
		if (Manager<CameraManager>.Instance.cinematic) {
			return;
		}

		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Control")) {
			if (Manager<KingdomManager>.Instance.playerKingdom != null) {
				Pawn playerPawn = Manager<KingdomManager>.Instance.playerKingdom.ruler;
				if (playerPawn != null) {
					if (Manager<CameraManager>.Instance.thirdPersonTarget == playerPawn.character) {
						Manager<CameraManager>.Instance.SetThirdPersonTarget(null, true);
						Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Control.Exit");
					} else {
						if (playerPawn.character.CanControl(true)) {
							Manager<CameraManager>.Instance.SetThirdPersonTarget(Manager<KingdomManager>.Instance.playerKingdom.ruler.character, true);
							Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Control.Enter");
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Same toggle for the local mage, which must be a Pawn whose character is a controllable ally;
	/// taking control also requires that character to be alive. Unlike ControlRuler, no tip is
	/// recorded.
	/// </summary>
	public void ControlMage() {
		if (Manager<UIManager>.Instance.sceneStack.Count > 0) {
			return;
		}
		if (Manager<CameraManager>.Instance.cinematic) {
			return;
		}

		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Control")) {
			if (Manager<KingdomManager>.Instance.localMage is Pawn pawn && pawn.character.controllableAlly) {
				if (Manager<CameraManager>.Instance.thirdPersonTarget == pawn.character) {
					Manager<CameraManager>.Instance.SetThirdPersonTarget(null, true);
				} else {
					if (pawn.character.dead == false && pawn.character.CanControl(true)) {
						Manager<CameraManager>.Instance.SetThirdPersonTarget(pawn.character, true);
					}
				}
			}
		}
	}

	/// <summary>
	/// Forwarded to the ControlledInstinct of the character the camera follows; ignored while the
	/// third-person cursor is shown or when that character has no such instinct.
	/// </summary>
	private void ControlledInteract() {
		if (Manager<CameraManager>.Instance.thirdPersonCursor) { return; }
		if (Manager<CameraManager>.Instance.thirdPersonTarget is Character character) {
			if (character.instincts.GetInstinctOfType<ControlledInstinct>() is ControlledInstinct controlledInstinct) {
				controlledInstinct.Interact();
			}
		}
	}

	private void ControlledActivateAbility(int index) {
		if (Manager<CameraManager>.Instance.thirdPersonCursor) { return; }
		if (Manager<CameraManager>.Instance.thirdPersonTarget is Character character) {
			int learnedIndex = 0;
			for (int i = 0; i < character.abilities.abilities.Count; i++) {
				Ability ability = character.abilities.abilities[i];
				if (ability.activation is ActiveAbilityActivation) {
					// learnedIndex counts only active abilities, so index 1 with abilities
					// passive, A, passive, B selects B; once the count passes index, later
					// abilities cannot match.
					if (learnedIndex++ == index) {
						// An ability that cannot activate ends the search before any target is
						// added.
						if (ability.activation.CanActivate() == false) {
							break;
						}
						// Targeted abilities take the camera's control target when it is valid, or
						// else the caster itself if the type allows self-targeting; otherwise
						// activation is attempted with no target added here.
						if (ability.type.targetType is SelectedAbilityTargetType selectedTargetType) {
							if (selectedTargetType.TargetIsValid(Manager<CameraManager>.Instance.thirdPersonControlTarget)) {
								ability.AddTarget(Manager<CameraManager>.Instance.thirdPersonControlTarget);
							} else if (selectedTargetType is SelectedCharacterAbilityTargetType selectedCharacterTargetType && selectedCharacterTargetType.selfIfNoTarget) {
								ability.AddTarget(character);
							}
						}
						ability.TryActivate(true);
					}
				}
			}
		}
	}

	/// <summary>
	/// Same routing and cursor check as ControlledInteract.
	/// </summary>
	private void ControlledInteractMore() {
		if (Manager<CameraManager>.Instance.thirdPersonCursor) { return; }
		if (Manager<CameraManager>.Instance.thirdPersonTarget is Character character) {
			if (character.instincts.GetInstinctOfType<ControlledInstinct>() is ControlledInstinct controlledInstinct) {
				controlledInstinct.InteractMore();
			}
		}
	}

	/// <summary>
	/// Same routing and cursor check as ControlledInteract.
	/// </summary>
	private void ControlledDrop() {
		if (Manager<CameraManager>.Instance.thirdPersonCursor) { return; }
		if (Manager<CameraManager>.Instance.thirdPersonTarget is Character character) {
			if (character.instincts.GetInstinctOfType<ControlledInstinct>() is ControlledInstinct controlledInstinct) {
				controlledInstinct.Drop();
			}
		}
	}

	/// <summary>
	/// Unlike the other controlled actions, jump is not blocked while the third-person cursor is
	/// shown.
	/// </summary>
	private void ControlledJump() {
		if (Manager<CameraManager>.Instance.thirdPersonTarget is Character character) {
			if (character.instincts.GetInstinctOfType<ControlledInstinct>() is ControlledInstinct controlledInstinct) {
				controlledInstinct.Jump();
			}
		}
	}

	/// <summary>
	/// Pushes every living on-map character within radius, with strength falling off linearly with
	/// distance. Example: radius 4, strength 2 and a character 1 away gives 2 * (1 - 1/4) = 1.5.
	/// </summary>
	public void KnockCharactersBack(Vector3 from, float radius, float strength) {
		VisitCharacters(character => {
			var diff = character.pos - from;
			float dist = diff.magnitude;
			if (dist <= radius) {
				KnockBack(character, from, strength * (1f - dist / radius));
			}
		});
	}

	/// <summary>
	/// Flattens the direction onto the ground plane; a character standing exactly on the origin
	/// gets a random heading so the knockback still has a direction.
	/// </summary>
	public void KnockBack(Character character, Vector3 from, float strength) {
		Vector3 dir = character.pos - from;
		dir.y = 0;
		float dirMag = dir.magnitude;
		if (dirMag > 0) {
			dir /= dirMag;
		} else {
			dir = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * Vector3.forward;
		}
		// The target is clipped by a line-of-sight sweep with radius 0.2 times the type scale,
		// then dropped to the floor below it. The knockback verb is attempted only if the final
		// point differs horizontally from the origin.
		Vector3 target = character.pos + dir * strength;
		Manager<PathingManager>.Instance.Sweep(character, character.pos, ref target, 0.2f * character.type.scale, BlockingQuery.LineOfSight, 0.01f);
		target.y = Manager<PathingManager>.Instance.GetFloorBelow(character, target, BlockingQuery.Movement, out _);
		if (OctoberMath.DiffIgnoreFloorHeight(target, from).magnitude > 0f) {
			character.bodyVerbs.AttemptTransition(new KnockbackInterpVerb(from, target));
		}
	}

	/// <summary>
	/// Keeps charactersAt in step with tile changes of living on-map characters; TilePos.Invalid on
	/// either side means there is no tile to leave or enter. Dead characters leave the index
	/// unchanged.
	/// </summary>
	public void CharacterMovedTile(Character character, TilePos from, TilePos to) {
		if (character.offMap == false) {
			if (character.dead == false) {
				if (from != TilePos.Invalid) {
					if (charactersAt.TryGetValue(from, out List<Character> existing)) {
						existing.Remove(character);
						// Dropping empty lists keeps CharactersAt, which only checks for a key,
						// accurate.
						if (existing.Count == 0) {
							charactersAt.Remove(from);
						}
					}
				}
				if (to != TilePos.Invalid) {
					if (charactersAt.TryGetValue(to, out List<Character> existing) == false) {
						existing = new List<Character>();
						charactersAt[to] = existing;
					}
					existing.Add(character);
				}
			}
			if (character.behavior != null) {
				//See RefreshCharacterBehavior
				if (from.y != to.y && Manager<PropManager>.Instance.layered) {
					RefreshCharacterBehavior(character);
				}
			}
		}
	}

	/// <summary>
	/// Group toggle: if any eligible selected character is not enlisted, all eligible ones are
	/// enlisted; otherwise all are released. Example: three selected with two enlisted enlists the
	/// third, and pressing again releases all three. Eligibility is CanMicro(false), and the Enlist
	/// gate must be open.
	/// </summary>
	public void TacticsEnlist() {
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist")) {
			bool enlist = false;
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character && character.character.CanMicro(false) && character.character.enlisted == false) {
					enlist = true;
				}
			}
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character && character.character.CanMicro(false)) {
					character.character.SetEnlisted(enlist);
				}
			}
		}
	}

	/// <summary>
	/// Same group toggle for melee, applied only to humanoid characters.
	/// </summary>
	public void TacticsSetMeleeAllowed() {
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist")) {
			bool enlist = false;
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character && character.character.type.genus == CharacterType.Genus.Humanoid && character.character.meleeAllowed == false) {
					enlist = true;
				}
			}
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character && character.character.type.genus == CharacterType.Genus.Humanoid) {
					character.character.SetMeleeAllowed(enlist);
				}
			}
		}
	}

	/// <summary>
	/// Same group toggle for ranged attacks, applied only to humanoids.
	/// </summary>
	public void TacticsSetRangedAllowed() {
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist")) {
			bool enlist = false;
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character && character.character.type.genus == CharacterType.Genus.Humanoid && character.character.rangedAllowed == false) {
					enlist = true;
				}
			}
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character && character.character.type.genus == CharacterType.Genus.Humanoid) {
					character.character.SetRangedAllowed(enlist);
				}
			}
		}
	}

	/// <summary>
	/// Group toggle per item type. If any selected humanoid has the type disallowed, it is allowed
	/// for all of them; otherwise it is disallowed for all. Here the local named enlist means
	/// allow.
	/// </summary>
	public void TacticsSetItemTypeAllowed(ItemType type) {
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist")) {
			bool enlist = false;
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character && character.character.type.genus == CharacterType.Genus.Humanoid && character.character.IsDisallowedItemType(type)) {
					enlist = true;
				}
			}
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character && character.character.type.genus == CharacterType.Genus.Humanoid) {
					if (enlist) {
						character.character.RemoveDisallowedItemType(type);
					} else {
						character.character.AddDisallowedItemType(type);
					}
				}
			}
		}
	}

	/// <summary>
	/// Sets the Push tactic on every selected character with no genus or eligibility filter, and
	/// records the tip once per character.
	/// </summary>
	public void TacticsSetPush() {
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist")) {
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character) {
					Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Combat.Push");
					character.character.SetTactic("Push");
				}
			}
		}
	}

	/// <summary>
	/// Same as TacticsSetPush, for the Defend tactic and tip.
	/// </summary>
	public void TacticsSetDefend() {
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Enlist")) {
			foreach (ActorBehavior actor in Manager<SelectionManager>.Instance.selected) {
				if (actor is CharacterBehavior character) {
					Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Combat.Defend");
					character.character.SetTactic("Defend");
				}
			}
		}
	}

	/// <summary>
	/// Pushes a window scene only when none is open; the window's close handler clears
	/// scheduleContents so a later call opens a fresh window.
	/// </summary>
	public void ShowSchedule() {
		if (scheduleContents == null) {
			var scene = Manager<UIManager>.Instance.PushScene<UIWindowScene>();
			scene.window.onClose += ClearScheduleContents;
			scheduleContents = scene.window.InstanceContents<UIScheduleWindowContents>();
		}
	}

	public void HideSchedule() {
		if (scheduleContents != null) {
			scheduleContents.window.Close();
		}
	}

	/// <summary>
	/// Tops up one wild type towards a target count derived from perKilometer; types with a value
	/// of zero or less are skipped and report success. Example: perKilometer 10 gives round(6.6049)
	/// = 7, and any value small enough that the product falls below 1 targets 1.
	/// </summary>
	public bool PopulationControl(CharacterType type, bool initial = false) {
		int count = 0;
		if (type.perKilometer > 0f) {
			int targetCount = Mathf.RoundToInt(Mathf.Max(0.66049f * type.perKilometer, 1));
			// Outside the initial pass, the code counts the type's living on-map members and
			// returns success if the type is at or above target. Otherwise count is set so that
			// the loop below spawns exactly one character per call.
			if (initial == false) {
				foreach (Character character in characters) {
					if (character.dead == false && character.offMap == false && character.type == type) {
						count++;
					}
				}
				if (count >= targetCount) {
					return true;
				}
				count = targetCount - 1;
			}
			// The initial pass starts from zero and spawns the full target, for example 7 in the
			// case above.
			while (++count <= targetCount) {
				TilePos pos = TilePos.Zero;
				float dist = 127f;
				// Half the time, herd types try to spawn within distance 3 of an unaffiliated
				// on-map member of the same type. The scan starts at a random offset so a random
				// member is chosen.
				if (type.herd && UnityEngine.Random.value < 0.5f) {
					int offset = UnityEngine.Random.Range(0, characters.Count);
					for (int i = 0; i < characters.Count; i++) {
						Character herdMember = characters[(i + offset) % characters.Count];
						if (herdMember.offMap == false && herdMember.type == type && herdMember.faction == null) {
							dist = 3;
							pos = herdMember.tilePos;
							break;
						}
					}
				}
				// Otherwise, a timed pass picks a random column from -127 to 126 on both axes, one
				// above the terrain height. In the initial pass with no herd position, pos stays
				// zero and the placement radius stays 127.
				if (pos == TilePos.Zero && initial == false) {
					dist = 1;
					pos = new TilePos(UnityEngine.Random.Range(-127, 127), 0, UnityEngine.Random.Range(-127, 127));
					pos.y = Manager<TerrainManager>.Instance.GetHeight(pos.x, pos.z) + 1;
				}

				// A timed pass returns false when the spot is unreachable, inside the home zone,
				// or within 10 units horizontally of the camera controller's parent. Tick then
				// retries the same type on a later tick.
				if (initial == false) {
					if (Manager<PathingManager>.Instance.IsWalkableAndReachable(null, pos) == false) {
						return false;
					}
					if (Manager<ZoneManager>.Instance.home != null && Manager<ZoneManager>.Instance.home.tiles.Contains(pos)) {
						return false;
					}
					Vector3 diff = CameraController.Instance.transform.parent.position - (Vector3)pos;
					diff.y = 0;
					if (diff.magnitude < 10f) {
						return false;
					}
				}

				Character animal = GenerateCharacter(type);
				// A failed placement destroys the new character; in the initial pass it also stops
				// spawning that type, while a timed pass still reports success.
				if (animal.TryPlaceOnMap((Vector3)pos, dist) == false) {
					animal.Destroy();
					if (initial) {
						return false;
					}
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Seeds every wild type once, then schedules the first timed pass 360 to 1080 seconds later.
	/// </summary>
	public override void StartPlaying() {
		base.StartPlaying();
		if (NoAnimals == false) {
			foreach (CharacterType type in types) {
				if (type.perKilometer > 0f) {
					PopulationControl(type, true);
				}
			}
		}
		float delay = 720f * (0.5f + UnityEngine.Random.value);
		nextPopulationControl = Manager<TimeManager>.Instance.seconds + delay;
	}

	/// <summary>
	/// Destroys characters back to front, clears whatever remains in the list, and resets the debug
	/// toggles and the population rotation.
	/// </summary>
	public override void ResetGame() {
		for (int i = characters.Count - 1; i >= 0; i--) {
			characters[i].Destroy();
		}
		characters.Clear();
		debugEnabled = false;
		fullControlEnabled = false;
		nextPopulationControlType = 0;
		base.ResetGame();
	}

	/// <summary>
	/// Off-map characters are destroyed and on-map pawns are stripped; walking backward keeps
	/// indices valid if Destroy removes the entry.
	/// </summary>
	public override void StripStartupSave() {
		base.StripStartupSave();
		for (int i = characters.Count - 1; i >= 0; i--) {
			Character character = characters[i];
			if (character.offMap) {
				character.Destroy();
			} else if (character.pawn != null) {
				character.pawn.StripStartupSave();
			}
		}
	}

	public override void PostLoad() {
		base.PostLoad();
		// Debug toggles that come back from a load are switched off again.
		debugEnabled = false;
		fullControlEnabled = false;
		
		// This is needed after the initial load.
		RefreshVisible();
	}

	public void RefreshUI() {
		foreach (CharacterBehavior behavior in behaviors) {
			behavior.RefreshUI();
		}
	}

	/// <summary>
	/// Each live portrait goes through SetLive again with its current value.
	/// </summary>
	public void LivePortraitsVisibilityChanged() {
		foreach (PortraitFacet portrait in portraits) {
			if (portrait.live) {
				portrait.SetLive(portrait.live);
			}
		}
	}

	/// <summary>
	/// debugLeveling is true only for the span of this loop.
	/// </summary>
	public void DebugBirthdays() {
		debugLeveling = true;
		for (int i = characters.Count - 1; i >= 0; i--) {
				characters[i].DebugBirthday();				
		}
		debugLeveling = false;
	}

	/// <summary>
	/// Uses the relationship chosen in the debug spawn menu.
	/// </summary>
	public void DebugSpawn(CharacterType type, Vector3 pos) {
		DebugSpawn(type, debugSpawnMode, pos);
	}

	/// <summary>
	/// Humanoids are generated as pawns and attached to the player kingdom, to an existing
	/// wandering or raiding party, or to a new party; other genera are generated as bare
	/// characters. Returns the placed character, or null after destroying it when no spawn point is
	/// found.
	/// </summary>
	public Character DebugSpawn(CharacterType type, string relationship, Vector3 pos) {
		if (type.genus == CharacterType.Genus.Humanoid) {
			int gold = 0;
			Pawn follow = null;
			float like = 0f;
			if (Manager<KingdomManager>.Instance.playerKingdom != null) {
				follow = Manager<KingdomManager>.Instance.playerKingdom.ruler;
				// Gold is a squared random fraction of the ruler's prestige, so low amounts are
				// more likely: a roll of 0.5 with prestige 100 gives 25. Any relationship other
				// than Kingdom or Hostile drops the follow target.
				gold = Mathf.RoundToInt(Mathf.Pow(UnityEngine.Random.value, 2f) * follow.GetPrestige());
				if (relationship == "Kingdom") {
					like = 0.5f;
				} else if (relationship == "Hostile") {
					like = -0.5f;
				} else {
					follow = null;
				}
			}
			Pawn pawn = Manager<KingdomManager>.Instance.GeneratePawn(follow, like, gold, 0, type);
			Vector3 result;
			if (relationship == "Kingdom") {
				pawn.Transfer(PawnTransferReason.Joined, Manager<KingdomManager>.Instance.playerKingdom, PawnTitleType.Noble);
				Manager<KingdomManager>.Instance.playerKingdom.home.AddToPlace(pawn, true);
			} else {
				Party party = null;
				// Reuses the first party that is not leaving and has the matching quest. A new
				// party gets its quest and a camp at the click position; an existing party takes
				// the pawn at its place.
				foreach (Party i in Manager<KingdomManager>.Instance.playerKingdom.home.parties) {
					if (i.leaving == false) {
						if (relationship == "Neutral") {
							if (i.quest is WanderQuest) {
								party = i;
								break;
							}
						} else if (relationship == "Hostile") {
							if (i.quest is RaidQuest) {
								party = i;
								break;
							}
						}
					}
				}
				if (party == null) {
					party = new Party(pawn);
					if (relationship == "Neutral") {
						new WanderQuest(party, Manager<KingdomManager>.Instance.playerKingdom.home);
					} else if (relationship == "Hostile") {
						new RaidQuest(pawn, Manager<KingdomManager>.Instance.playerKingdom.ruler, party);
					}
					Manager<KingdomManager>.Instance.playerKingdom.home.AddParty(party, true);
					party.SetCampPos((TilePos)pos);
				} else {
					party.AddMember(pawn, true);
					party.place.AddToPlace(pawn, true);
				}
			}
			// noLoot is true only while a kingdom spawn is being placed, and is reset right after.
			if (pawn.character.PickValidSpawn(pos, 1f, out result, 100)) {
				if (relationship == "Kingdom") {
					noLoot = true;
				}
				pawn.character.TryPlaceOnMap(result, 1f);
				noLoot = false;
				return pawn.character;
			}
			pawn.Destroy();
		} else {
			Character character = GenerateCharacter(type);
			if (character.TryPlaceOnMap(pos, 1f)) {
				// Monsters get a loot value of zero in every mode; non-monster kingdom spawns join
				// the player faction and neutral ones get a pack.
				if (type.genus == CharacterType.Genus.Monster) {
					character.SetLootValue(0f);
				} else if (relationship == "Kingdom") {
					character.SetFaction(Manager<FactionManager>.Instance.playerFaction);
				} else if (relationship == "Neutral") {
					character.GivePack();
				}
				return character;
			}
			character.Destroy();
		}
		return null;
	}

	/// <summary>
	/// Attaches the catapult to the first raiding party of the home, or passes null when there is
	/// none, and focuses the camera on a placed catapult.
	/// </summary>
	private void DebugSpawnCatapult(TilePos at) {
		Party party = null;
		foreach (Party i in Manager<KingdomManager>.Instance.playerKingdom.home.parties) {
			if (i.quest is RaidQuest) {
				party = i;
				break;
			}
		}
		PropActor propActor = Manager<PropManager>.Instance.PlaceCatapult(party, at);
		if (propActor != null) {
			Manager<CameraManager>.Instance.FocusOn(propActor.pos, false);
		}
	}

	/// <summary>
	/// Joins the first home party led by a mage, or founds a wandering party camped at the click;
	/// the pawn is destroyed if no valid spawn point is found.
	/// </summary>
	private void DebugSpawnMagician(Vector3 pos) {
		Pawn pawn = Manager<KingdomManager>.Instance.GeneratePawn(null, 0, 250);
		pawn.BecomeMage();
		Party party = null;
		foreach (Party i in Manager<KingdomManager>.Instance.playerKingdom.home.parties) {
			if (i.leader != null && i.leader.mage) {
				party = i;
				break;
			}
		}
		if (party == null) {
			party = new Party(pawn);
			new WanderQuest(party, Manager<KingdomManager>.Instance.playerKingdom.home);
			Manager<KingdomManager>.Instance.playerKingdom.home.AddParty(party, true);
			party.SetCampPos((TilePos)pos);
		} else {
			party.AddMember(pawn, true);
		}
		Vector3 result;
		if (pawn.character.PickValidSpawn(pos, 1f, out result, 100)) {
			pawn.character.TryPlaceOnMap(result, 1f);
			return;
		}
		pawn.Destroy();
	}

	//Check if another mind is currently relaxing at a qtile position
	public Character CharacterRelaxingAt(QtrTilePos qtr) {
		// Linear scan of on-map characters, dead ones included, returning the first whose relax
		// spot matches.
		foreach (Character character in characters) {
			if (character.offMap == false) {
				if (character.relaxSpot.qtr == qtr) {
					return character;
				}
			}
		}
		return null;
	}

	//Debug function
	public void MakeEveryoneHungry() {
		// Sets the Food stat to -100 for every living on-map character.
		foreach (Character character in characters) {
			if (character.dead == false && character.offMap == false) {
				character.stats.SetStat("Food", -100);
			}
		}
	}

	//Debug function
	public void LevelUpTest() {
		Manager<UIManager>.Instance.PushScene<UICharacterLevelUpScene>();
	}

	/// <summary>
	/// Returns the first type with an exactly equal name, or null; the injury and slot lookups
	/// below work the same way.
	/// </summary>
	public CharacterType GetTypeByName(string name) {
		foreach (CharacterType type in types) {
			if (type.name == name) {
				return type;
			}
		}
		return null;
	}

	public CharacterInjuryType GetInjuryTypeByName(string name) {
		foreach (CharacterInjuryType injury in injuries) {
			if (injury.name == name) {
				return injury;
			}
		}
		return null;
	}

	public CharacterEquipmentSlot GetEquipmentSlotByName(string name) {
		foreach (CharacterEquipmentSlot slot in equipmentSlots) {
			if (slot.name == name) {
				return slot;
			}
		}
		return null;
	}

	private void DebugCheer() {
		Manager<ToastManager>.Instance.QueueToast("Dance Party!", ToastStinger.Positive);
		Manager<FactionManager>.Instance.playerFaction.Celebrate(null);
	}

	/// <summary>
	/// Draws uniformly from all types and retries until the genus matches, so callers need at least
	/// one registered type of that genus for the loop to end.
	/// </summary>
	public CharacterType GetRandomType(CharacterType.Genus genus) {
		CharacterType type;
		do {
			type = types[UnityEngine.Random.Range(0, types.Count)];
		} while (type.genus != genus);
		return type;
	}

	/// <summary>
	/// Source of character ids, incremented once for every generated character, including ones that
	/// are later destroyed.
	/// </summary>
	private int nextIdentifier;

	/// <summary>
	/// Color.clear as the type's from color means no random tint. With skinLinearColor the skin is
	/// one interpolation between from and to; otherwise each channel is drawn independently.
	/// Example: from (0.2, 0.2, 0.2) to (0.8, 0.6, 0.4) at t 0.5 gives (0.5, 0.4, 0.3).
	/// </summary>
	public Character GenerateCharacter(CharacterType type, Pawn pawn = null, int targetAmbition = -1) {
		Character result = new Character(nextIdentifier++, type, pawn, targetAmbition);
		if (result.type.skinColorFrom != Color.clear) {
			if (result.type.skinLinearColor) {
				result.skinColor = Color.Lerp(result.type.skinColorFrom, result.type.skinColorTo, UnityEngine.Random.value);
			} else {
				result.skinColor = new Color(UnityEngine.Random.Range(result.type.skinColorFrom.r, result.type.skinColorTo.r), UnityEngine.Random.Range(result.type.skinColorFrom.g, result.type.skinColorTo.g), UnityEngine.Random.Range(result.type.skinColorFrom.b, result.type.skinColorTo.b));
			}
		}
		if (result.type.hairColorFrom != Color.clear) {
			result.hairColor = new Color(UnityEngine.Random.Range(result.type.hairColorFrom.r, result.type.hairColorTo.r), UnityEngine.Random.Range(result.type.hairColorFrom.g, result.type.hairColorTo.g), UnityEngine.Random.Range(result.type.hairColorFrom.b, result.type.hairColorTo.b));
		}
		// Each cosmetic slot of the variant gets exactly one cosmetic, chosen uniformly.
		foreach (CharacterCosmeticSlot slot in result.variant.cosmeticSlots) {
			result.cosmetics.Add(new CharacterCosmeticInstance(result, slot.name, slot.cosmetics[UnityEngine.Random.Range(0, slot.cosmetics.Count)]));
		}
		return result;
	}

	/// <summary>
	/// Order each frame: debug appearance hotkeys, click spawning, character ticks, the timed
	/// population pass, then pairwise perception and body avoidance.
	/// </summary>
	public override void Tick(float dt) {
		if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug") && debugEnabled) {
			if (typeEditor == null) {
				// Appearance copy and paste go through the system clipboard and run only with the
				// Debug gate open, debug enabled and the type editor closed.
				if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.CopyAppearance")) {
					Character selectedChar = Manager<SelectionManager>.Instance.GetSelectedCharacter();
					if (selectedChar != null) {
						GUIUtility.systemCopyBuffer = selectedChar.CopyAppearance();
					}
				} else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.PasteAppearance")) {
					Character selectedChar = Manager<SelectionManager>.Instance.GetSelectedCharacter();
					if (selectedChar != null) {
						selectedChar.PasteAppearance(GUIUtility.systemCopyBuffer);
					}
				}
			}
		}

		// Spawning needs a left click on ground that is not under UI; string markers dispatch to
		// the catapult or magician helpers.
		if (debugSpawnType != null) {
			if (EventSystem.current.IsPointerOverGameObject() == false) {
				if (UnityEngine.Input.GetMouseButtonDown(0)) {
					TilePos tilePos = TilePos.Invalid;
					Vector3 pos = Vector3.zero;
					if (Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref tilePos, ref pos)) {
						if (debugSpawnType is CharacterType type) {
							DebugSpawn(type, pos);
						} else if (debugSpawnType is string cmd) {
							switch (cmd) {
								case "Catapult":
									DebugSpawnCatapult((TilePos)pos);
									break;
								case "Magician":
									DebugSpawnMagician(pos);
									break;
							}
						}
					}
				}
			}
		}

		// Walks backward and clamps the next index to the current list size, so characters removed
		// during a tick do not push the index past the end. Dead characters that are off map or
		// whose corpse is destroyed only have their portrait ticked, and are forced out of live
		// mode first.
		for (int i = characters.Count - 1; i >= 0; i = Mathf.Min(i - 1, characters.Count - 1)) {
			Character character = characters[i];
			if (character.dead) {
				if (character.offMap) {
					if (character.portrait != null) {
						if (character.portrait.live) {
							character.portrait.SetLive(false);
						}
						character.portrait.Tick(dt);
					}
					continue;
				}
				if (character.corpseDestroyed) {
					if (character.portrait != null) {
						if (character.portrait.live) {
							character.portrait.SetLive(false);
						}
						character.portrait.Tick(dt);
					}
					continue;
				}
			}
			// Each character receives the time since its own last tick, then is stamped with the
			// current time.
			character.Tick((float)(Manager<TimeManager>.Instance.seconds - character.lastTick));
			character.SetLastTick(Manager<TimeManager>.Instance.seconds);
		}
		if (NoAnimals == false) {
			// When the timed pass is due, Tick handles one type per tick, and a false result keeps
			// the index so the same type retries next tick. After the last type, the index resets
			// and the next pass is scheduled 360 to 1080 seconds ahead.
			if (nextPopulationControl.IsZero() == false && Manager<TimeManager>.Instance.seconds > nextPopulationControl) {
				if (nextPopulationControlType < types.Count) {
					if (PopulationControl(types[nextPopulationControlType])) {
						nextPopulationControlType++;
					}
				} else {
					nextPopulationControlType = 0;
					float delay = 720f * (0.5f + UnityEngine.Random.value);
					nextPopulationControl = Manager<TimeManager>.Instance.seconds + delay;
				}
			}
		}

		// Each unordered pair of living on-map characters is tested once, and each side perceives
		// the other when within its own type's perceptionRange.
		using (avoidanceProfiler.Auto()) {
			for (int i = 0; i < characters.Count; i++) {
				Character from = characters[i];
				if (from.offMap == false && from.dead == false) {
					for (int j = i + 1; j < characters.Count; j++) {
						Character to = characters[j];
						if (to.offMap == false && to.dead == false) {
							Vector3 diff = to.pos - from.pos;
							float dist = diff.magnitude;
							if (dist < from.type.perceptionRange) {
								from.perception.PerceiveCharacter(to);
							}
							if (dist < to.type.perceptionRange) {
								to.perception.PerceiveCharacter(from);
							}
							// Bodies are separated only when neither character is sitting, downed,
							// resting, interpolating or attached.
							if (from.relaxSpot.sit == false && from.downed == false && from.resting == false && !from.interping && from.attachedTo == null && to.relaxSpot.sit == false && to.downed == false && to.resting == false && !to.interping && to.attachedTo == null) {
								float fromSize = from.type.scale;
								float toSize = to.type.scale;
								float totalSize = fromSize + toSize;
								// Vertical gap beyond half the combined scale counts double
								// towards distance. Example: two scale 1 characters 1.5 apart
								// vertically give (1.5 - 1) / 0.5 = 1, beyond the 0.4 overlap
								// range, so neither is pushed.
								float heightDev = Mathf.Max(Mathf.Abs(diff.y) - 0.5f * totalSize, 0f) / 0.5f;
								diff.y = 0f;
								dist = diff.magnitude + heightDev;
								float range = 0.2f * totalSize;
								if (dist < range) {
									Vector3 norm = diff;
									// Characters at exactly the same horizontal spot get a random
									// horizontal direction.
									if (diff.magnitude <= 0f) {
										norm = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0) * Vector3.forward;
									} else {
										norm.Normalize();
									}
									float delta = range - dist;

									// Moves a character by the overlap times strength. In both
									// calls the direction is judged against the facing of from:
									// when its dot product with from's forward is below -0.75, it
									// is blended towards from's right by -dot - 0.75, at most
									// 0.25.
									void PushChar(Character character, Vector3 pushDir, float strength) {
										Quaternion myRot = from.rot;
										float dot = Vector3.Dot(pushDir, myRot * Vector3.forward);
										if (dot < -0.75f) {
											pushDir = Vector3.Lerp(pushDir, myRot * Vector3.right, -dot - 0.75f);
											pushDir.Normalize();
										}
										character.Move(pushDir * delta * strength, dt, out Actor collided);
									}
									
									// A size gap above 1 moves only the smaller body, by the full
									// overlap; otherwise the overlap is shared in inverse
									// proportion to size. Example: with scales 1 and 1.5, from
									// moves 0.6 and to moves 0.4 of the overlap.
									if (toSize - fromSize > 1f) {
										PushChar(from, -norm, 1f);
									} else if (fromSize - toSize > 1f) {
										PushChar(to, norm, 1f);
									} else {
										PushChar(from, -norm, toSize / totalSize);
										PushChar(to, norm, fromSize / totalSize);
									}
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// True when the tile index holds at least one living on-map character.
	/// </summary>
	public bool CharactersAt(TilePos tile) {
		return charactersAt.ContainsKey(tile);
	}

	/// <summary>
	/// Visits back to front, so a visitor that moves the current character off the tile, removing
	/// it from this list, does not cause another character to be skipped.
	/// </summary>
	public void VisitCharactersAt(TilePos tile, CharacterVisitor visitor) {
		if (charactersAt.TryGetValue(tile, out List<Character> existing)) {
			for (int i = existing.Count - 1; i >= 0; i--) {
				visitor(existing[i]);
			}
		}
	}

	public void VisitCharacters(CharacterVisitor visitor, bool includeOffMap = false, bool includeDead = false) {
		foreach (Character character in characters) {
			if (character.offMap == false || includeOffMap) {
				if (character.dead == false || includeDead) {
					visitor(character);
				}
			}
		}
	}

	/// <summary>
	/// Ties keep the earlier character in the list; returns null when no living on-map character
	/// passes.
	/// </summary>
	public Character ClosestCharacterByPred(Vector3 to, CharacterPred pred) {
		Character result = null;
		float bestDist = float.MaxValue;
		foreach (Character character in characters) {
			if (character.offMap == false && character.dead == false && pred(character)) {
				float dist = (character.pos - to).magnitude;
				if (dist < bestDist) {
					result = character;
					bestDist = dist;
				}
			}
		}
		return result;
	}

	public Character CharacterByPred(CharacterPred pred) {
		foreach (Character character in characters) {
			if (character.dead == false && character.offMap == false && pred(character)) {
				return character;
			}
		}
		return null;
	}

	/// <summary>
	/// Scans dead and off-map characters too.
	/// </summary>
	public Character CharacterById(int id) {
		foreach (Character character in characters) {
			if (character.id == id) {
				return character;
			}
		}
		return null;
	}

	/// <summary>
	/// Unlike CharactersAt, this scans the full list, dead and off-map characters included, and
	/// returns the first match.
	/// </summary>
	public Character CharacterAt(TilePos tile) {
		foreach (Character character in characters) {
			if (character.tilePos == tile) {
				return character;
			}
		}
		return null;
	}

	// Transition
	public override void LevelChanged() {
		base.LevelChanged();
		RefreshVisible();
	}

	public override void NewYear() {
		base.NewYear();
		for (int i = characters.Count - 1; i >= 0; i--) {
			characters[i].NewYear();
		}
	}

	public override void NewDay() {
		base.NewDay();
		for (int i = characters.Count - 1; i >= 0; i--) {
			characters[i].NewDay();
		}
	}

	/// <summary>
	/// Characters indexed on a tile whose floor changed are re-placed at their position if the tile
	/// is still walkable; otherwise they are marked stuck.
	/// </summary>
	public override void FloorShifted(TilePos tilePos) {
		base.FloorShifted(tilePos);
		if (charactersAt.TryGetValue(tilePos, out List<Character> existing)) {
			for (int i = existing.Count - 1; i >= 0; i--) {
				Character character = existing[i];
				if (Manager<PathingManager>.Instance.IsWalkable(null, tilePos, BlockingQuery.Movement)) {
					character.SetPos(character.pos);
				} else {
					character.Stuck();
				}
			}
		}
	}

	[OctSaveIgnoreField] public ProfilerMarker avoidanceProfiler;

	/// <summary>
	/// Off-map characters and destroyed corpses lose their scene object, with the reference cleared
	/// before the object is destroyed. Others get an object instantiated from the type prefab when
	/// missing, then are hidden or shown to match the layer of their tile. Types without a prefab
	/// get no object.
	/// </summary>
	public void RefreshCharacterBehavior(Character character) {
		if (character.offMap) {
			if (character.behavior != null) {
				ActorBehavior retiredBehavior = character.behavior;
				character.SetBehavior(null);
				UnityEngine.Object.Destroy(retiredBehavior.gameObject);
			}
			return;
		} 
		if (character.corpseDestroyed) {
			if (character.behavior != null) {
				ActorBehavior retiredBehavior = character.behavior;
				character.SetBehavior(null);
				UnityEngine.Object.Destroy(retiredBehavior.gameObject);
			}
			return;
		}
		CharacterBehavior behavior = character.charBeh;
		if (behavior == null && character.type.prefab != null) {
			behavior = OctBehavior.InstantiatePrefab<CharacterBehavior>(character.type.prefab);
			behavior.transform.position = character.pos;
			behavior.transform.localRotation = character.rot;
			behavior.transform.parent = ManagerBehavior.Instance.transform;
			character.SetBehavior(behavior);
			// Copies the prefab's skinned mesh bounds onto the new instance.
			SkinnedMeshRenderer prefabRenderer = character.type.prefab.GetComponentInChildren<SkinnedMeshRenderer>();
			SkinnedMeshRenderer newRenderer = character.behavior.GetComponentInChildren<SkinnedMeshRenderer>();
			if (newRenderer != null && prefabRenderer != null) {
				newRenderer.localBounds = prefabRenderer.localBounds;
			}

			// A newly created object shows its health bar only when the character has health bar
			// users and is observed.
			if (character.healthBarUsers > 0) {
				if (character.observed) {
					behavior.ShowHealthBar();
				}
			}
		}
		if (behavior != null) {
			if (Manager<PropManager>.Instance.LayerHidden(character.tilePos)) {
				if (behavior.layerVisible) {
					behavior.LayerHidden();
				}
			} else {
				if (behavior.layerVisible == false) {
					behavior.LayerShown();
				}
			}
		}
	}

	/// <summary>
	/// Runs RefreshCharacterBehavior for every character; called after loading and on level
	/// changes.
	/// </summary>
	public void RefreshVisible() {
		foreach (Character character in characters) {
			RefreshCharacterBehavior(character);
		}
	}
}
