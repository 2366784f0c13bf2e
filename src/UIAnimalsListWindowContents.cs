/*
 * Shows a scrolling list of animals and rebuilds it on every Update. Refresh gathers animals from
 * three sources: player-faction members that are animals, animals those members perceive, and
 * animals that have a tame or hunt command or are near and on screen. The included set keeps each
 * character once, and the list is then sorted by AnimalRecord.Score, name and id. Awake builds ten
 * reusable AnimalSlot rows, which the scroll list fills through DisplayAnimal or
 * DisplayBlankAnimal. Clicking a row selects its animal, or focuses the camera on it if it is
 * already the only selection.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIAnimalsListWindowContents : UIWindowContents {
	/// <summary>
	/// Paired with animals so that a character found by several sources is added once; both are
	/// cleared at the start of every Refresh.
	/// </summary>
	private HashSet<Character> included = new HashSet<Character>();
	private List<AnimalRecord> animals = new List<AnimalRecord>();

	public UIVerticalScrollList visitorsScroll;

	/// <summary>
	/// Pairs an animal with the faction member that perceives it; observer is null for animals
	/// found any other way.
	/// </summary>
	struct AnimalRecord {
		public Character character;
		public Character observer;

		public AnimalRecord(Character character, Character observer) {
			this.character = character;
			this.observer = observer;
		}

		/// <summary>
		/// Higher scores list first. Player-owned and enlisted scores 7, player-owned 6, tame
		/// command with an executor 5, tame command without one 4, hunt command 3, another faction
		/// 2, only perceived 1, and anything else 0.
		/// </summary>
		public float Score() {
			if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction)) {
				if (character.enlisted) return 7;
				else return 6;
			}
			else if (character.tameCommand != null) {
				if (character.tameCommand.executor != null) return 5;
				else return 4;
			}
			else if (character.huntCommand != null) {
				return 3;
			}
			else if (character.faction != null) {
				return 2;
			}
			else if (observer != null) {
				return 1;
			}
			else return 0;
		}
	}

	public UILayoutBehavior[] displays = new UILayoutBehavior[DisplayedAnimals];
	struct AnimalSlot {
		public UILayoutBehavior horiz;
		public UILayoutBehavior vert;
		public UIPaddingBehavior hover;
		public UIImageBehavior portrait;
		public UILabelBehavior name;
		public UILabelBehavior status;
	}
	/// <summary>
	/// Widgets for each reusable row; disp in the fill callbacks indexes this array, while entry
	/// indexes animals.
	/// </summary>
	private AnimalSlot[] slots = new AnimalSlot[DisplayedAnimals];

	const int DisplayedAnimals = 10;

	/// <summary>
	/// AnimalSlot is a struct, but its fields are widget references, so setting them through this
	/// local copy still changes the real row.
	/// </summary>
	private void DisplayAnimal(int disp, int entry) {
		AnimalSlot slot = slots[disp];
		AnimalRecord animal = animals[entry];

		Color color = CharacterBehavior.GetCharacterColor(animal.character, false);
		string name = animal.character.GetName();

		string status = null;
		// The first matching case sets the status: player-owned, hunt command, tame command,
		// earlier taming progress, another faction, observer, and finally the Demigod check.
		if (Manager<FactionManager>.Instance.IsPlayerFaction(animal.character.faction)) {
			if (animal.character.enlisted) status = "Enlisted";
			else status = "Tamed";
			if (animal.character.stats.HasStat("Milk")) {
				int productYield = 0;
				// Yield stays 0 unless the Milk stat exceeds 1. Otherwise it is the stat times the
				// faction's average Ranching yield, rounded and raised to at least 1. For example,
				// 2 × 0.2 = 0.4 rounds to 0 and is raised to 1.
				if (animal.character.stats.GetStatValue("Milk") > 1) productYield = Mathf.Max(1, Mathf.RoundToInt(animal.character.stats.GetStatValue("Milk") * Manager<FactionManager>.Instance.GetAverageYield("Ranching")));
				status += ", Milk: " + productYield;
			}
		}
		else if (animal.character.huntCommand != null) {
			if (animal.character.huntCommand.executor != null) {
				status = "Hunting";
			}
			else {
				status = "To Hunt";
			}
		}
		else if (animal.character.tameCommand != null) {
			if (animal.character.tameCommand.executor != null) {
				status = "Taming: " + Mathf.RoundToInt(animal.character.stats.GetStatValue("Tame")) + "%";
			}
			else {
				status = "To Tame: " + Mathf.RoundToInt(animal.character.stats.GetStatValue("Tame")) + "%";
			}
		}
		else if (animal.character.stats.GetStatValue("Tame") > 0) {
			status = "Prev Tame: " + Mathf.RoundToInt(animal.character.stats.GetStatValue("Tame")) + "%";
		}
		else if (animal.character.faction != null) {
			status = animal.character.faction.GetName();
		}
		else if (animal.observer != null) {
			status = "Near " + animal.observer.GetName();
		}
		else {
			// Status stays null, which leaves the label empty, unless this data object exists and
			// instantiates as a Demigod.
			OctDatObject obj;
			if ((obj = Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Kontra.Player")) != null) {
				if (obj.Instance() is Demigod) {
					status = "Observed";
				}
			}
		}

		slot.hover.SetObject(animal.character).SetRaycastTarget(true).SetWantsTooltips(true);
		slot.portrait.SetTexture(animal.character.GetIcon());
		// The outline turns yellow when this animal's behaviour is in the current selection.
		slot.portrait.GetOutline().effectColor = Manager<SelectionManager>.Instance.selected.Contains(animal.character.charBeh) ? Color.yellow : ManagerBehavior.Instance.outlineColor;
		slot.name.SetText(animal.character.GetName()).SetFontColor(CharacterBehavior.GetCharacterColor(animal.character, false)).SetObject(animal.character);
		slot.status.SetText(status);
	}

	/// <summary>
	/// Fills a row past the end of the list. Raycasting and tooltips are turned off and the object
	/// is cleared, so clicking the empty row does nothing.
	/// </summary>
	private void DisplayBlankAnimal(int disp) {
		AnimalSlot slot = slots[disp];

		slot.hover.SetObject(null).SetRaycastTarget(false).SetWantsTooltips(false);
		slot.portrait.SetTexture(ManagerBehavior.Instance.BlankTexture);
		slot.portrait.GetOutline().effectColor = ManagerBehavior.Instance.outlineColor;
		slot.name.SetText(null).SetObject(null);
		slot.status.SetText(null);
	}

	private void ClickedAnimal() {
		// The character comes from the obj that DisplayAnimal stored on the hover element; blank
		// rows hold null and are ignored.
		Character animal = UIElementBehavior.current.obj as Character;
		if (animal != null) {
			// A repeat click on the sole selected animal moves the camera to it instead of
			// reselecting it.
			if (Manager<SelectionManager>.Instance.selected.Count == 1 && Manager<SelectionManager>.Instance.selected.Contains(animal.behavior)) {
				Manager<CameraManager>.Instance.FocusOn(animal.pos, false);
			}
			else {
				Manager<SelectionManager>.Instance.Select(animal.behavior, Manager<SelectionManager>.Instance.AddToSelection(), true, true);
			}
		}
	}

	protected override void Awake() {
		base.Awake();

		window.SetRaycastTarget(false);

		// The scroll list is created with DisplayedAnimals rows and both fill callbacks. The loop
		// below adds the rows as its children, and Refresh at the end fills them.
		visitorsScroll = (UIVerticalScrollList) Manager<UIManager>.Instance.AddVerticalScrollList(window, DisplayedAnimals, DisplayAnimal, DisplayBlankAnimal, null, true, UIVerticalScrollList.Direction.TopToBottom, 1).SetArrowsLeft(true).SetRaycastTarget(false);
		for (int i = 0; i < DisplayedAnimals; i++) {
			AnimalSlot display;
			display.horiz = Manager<UIManager>.Instance.AddHorizontalGroup(visitorsScroll);
			display.horiz.SetChildAlignment(TextAnchor.MiddleLeft);
			display.horiz.SetSpacing(8);

			// Stretched from anchor (0,0) to (1,1), this padding covers the whole row and acts as
			// its click target.
			display.hover = Manager<UIManager>.Instance.AddPadding(display.horiz).SetAnchoredPositionWithAnchors(Vector3.zero, Vector2.zero, Vector2.one) as UIPaddingBehavior;
			display.hover.AddLeftClickHandler(ClickedAnimal);

			// The portrait image is 48×48 inside this 40×40 layout cell, so it extends past its
			// cell.
			UIPaddingBehavior portraitAligner =  Manager<UIManager>.Instance.AddPadding(display.horiz).SetWidth(40).SetHeight(40) as UIPaddingBehavior;

			display.portrait = Manager<UIManager>.Instance.AddImage(portraitAligner, null).AddOutline().SetWidth(48).SetHeight(48).SetAnchoredPosition(Vector3.zero).SetRaycastTarget(false) as UIImageBehavior;

			display.vert = Manager<UIManager>.Instance.AddVerticalGroup(display.horiz);

			display.name = Manager<UIManager>.Instance.AddLabel(display.vert, "").SetAlignment(TextAlignmentOptions.MidlineLeft).SetWidth(203) as UILabelBehavior;

			display.status = Manager<UIManager>.Instance.AddLabel(display.vert, "").SetAlignment(TextAlignmentOptions.MidlineLeft).SetWidth(203) as UILabelBehavior;

			displays[i] = display.horiz;
			slots[i] = display;
		}

		Refresh();
	}

	public override void Refresh() {
		base.Refresh();

		included.Clear();
		animals.Clear();

		// Without a player faction, only the camera-based pass below can add animals.
		if (Manager<FactionManager>.Instance.playerFaction != null) {
			Manager<FactionManager>.Instance.playerFaction.VisitFactionMembers(observer => {
				// Dead members are skipped, and so are the animals they perceive.
				if (observer.dead) return;
				if (observer.type.genus == CharacterType.Genus.Animal && !included.Contains(observer)) {
					included.Add(observer);
					animals.Add(new AnimalRecord(observer, null));
				}

				observer.perception.VisitPerceived(perceived => {
					if (perceived.of.destroyed) return;
					if (perceived.of.dead) return;
					if (perceived.of.type.genus == CharacterType.Genus.Animal && !included.Contains(perceived.of)) {
						included.Add(perceived.of);
						animals.Add(new AnimalRecord(perceived.of, observer));
					}
				});
			});
		}

		// Animals with a tame or hunt command are always included. Others are included only within
		// 50 units of the camera's parent and inside the viewport.
		foreach (CharacterBehavior beh in Manager<CharacterManager>.Instance.behaviors) {
			if (beh.character == null) continue;
			if (beh.character.type.genus != CharacterType.Genus.Animal) continue;
			bool include = false;
			if (beh.character.tameCommand != null) {
				include = true;
			}
			else if (beh.character.huntCommand != null) {
				include = true;
			}
			else {
				if ((CameraController.Instance.transform.parent.position - beh.transform.position).magnitude > 50) continue;
				Vector3 viewport = CameraController.Instance.camera.WorldToViewportPoint(beh.transform.position);
				// Viewport x and y outside 0..1 mean the point lies beyond the screen edges.
				if (viewport.x < 0 || viewport.x > 1 || viewport.y < 0 || viewport.y > 1) continue;
				include = true;
			}
			if (include) {
				if (!included.Contains(beh.character)) {
					included.Add(beh.character);
					animals.Add(new AnimalRecord(beh.character, null));
				}
			}
		}

		// When each CompareTo yields -1, 0 or 1, the ×4 score term outweighs name (×2) and id (×1)
		// combined. For example, 4 − 2 − 1 = 1 still follows score. Name decides only on a score
		// tie, and id, higher first, decides only when both tie.
		animals.Sort((a, b) => {
			return b.Score().CompareTo(a.Score()) * 4
			+ a.character.GetName().CompareTo(b.character.GetName()) * 2
			+ b.character.id.CompareTo(a.character.id);
		});

		// Passes the new count so the scroll list can redraw its rows.
		visitorsScroll.Refresh(animals.Count);
	}

	/// <summary>
	/// Rebuilds the whole list every frame, so membership, statuses and selection outlines stay
	/// current.
	/// </summary>
	protected override void Update() {
		base.Update();

		Refresh();
	}
}
