/*
 * Tracks which actors the player has selected and turns mouse input into selections, marquee
 * selections, right-click orders and context menus on every tick. Tick reads the mouse buttons,
 * picks actors with physics raycasts in SelectionRaycast and finds ground tiles by walking the
 * camera ray through the integer tile grid with StepRay, then changes the selection through
 * Select, DeSelect and ClearSelection, which set selectionDirty. On a later tick with no UI
 * element being dragged, that flag rebuilds the details window: each selected actor's
 * VisitProperties calls back into the AddSelected*Property methods, which create entries only
 * while seedingProperties is true and otherwise merge into entries of the same name and type. On
 * other ticks RefreshSelectedDetails resets counts, re-runs the same visitors and updates the
 * existing UI in place. The public tile, quarter-tile, corner and wall pickers share the same ray
 * setup and step limits for use by other tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using Oct.Selection;

public class SelectionManager : Manager<SelectionManager>
{
	/// <summary>
	/// Cursor templates registered through AddCursorType and looked up by id in GetCursorType.
	/// </summary>
	[OctSaveIgnoreField]
	private List<CursorType> cursorTypes = new List<CursorType>();
	/// <summary>
	/// Filled and drained only through AddCursor and RemoveCursor.
	/// </summary>
	private List<CursorBehavior> cursors = new List<CursorBehavior>();

	/// <summary>
	/// The current selection in insertion order. Index 0 is the representative entry: it is used
	/// for the window title, for the custom properties window, for the context-menu checks and as
	/// the reference in CanAddToSelection when more actors are added.
	/// </summary>
	[field: OctSaveIgnoreField]
	public List<ActorBehavior> selected { get; private set; } = new List<ActorBehavior>();

	/// <summary>
	/// True only during the seeding pass in AddGenericPropertyUI. While it is false, the
	/// AddSelected*Property methods cannot create new entries and can only update existing ones.
	/// </summary>
	[OctSaveIgnoreField]
	public bool seedingProperties;

	/// <summary>
	/// Reused result buffer for the UI raycast in MouseOverBlockingUI, so no new list is allocated
	/// on each tick.
	/// </summary>
	[OctSaveIgnoreField]
	private List<RaycastResult> pointerResults = new List<RaycastResult>();

	[OctSaveIgnoreField]
	private SelectionManagerGenericPropertyVisitor genericPropertyDisplayVisitor = new SelectionManagerGenericPropertyVisitor();
	/// <summary>
	/// Property entries for the current selection. Entries are keyed by both name and concrete
	/// type, cleared by BuildSelectedDetails and updated in place by RefreshSelectedDetails.
	/// </summary>
	[OctSaveIgnoreField]
	private List<SelectedProperty> properties = new List<SelectedProperty>();
	/// <summary>
	/// Every registered selectable behaviour, scanned by marquee selection and SelectAllVisible.
	/// Because it is a set, registering the same behaviour twice has no effect.
	/// </summary>
	[OctSaveIgnoreField]
	private HashSet<ActorBehavior> behaviors = new HashSet<ActorBehavior>();
	private RaycastHit[] selectHitCache = new RaycastHit[100];

	/// <summary>
	/// Created in BeginInitialization, so MouseOverBlockingUI and Tick depend on initialization
	/// having run. Tick copies the mouse position into it before every UI raycast.
	/// </summary>
	[OctSaveIgnoreField]
	private PointerEventData pointerData;

	[OctSaveIgnoreField]
	private UILabelBehavior noticeLabel;
	[OctSaveIgnoreField]
	private float noticeTimeout;

	/// <summary>
	/// Running counter that stamps each property with its display order in call order. It is reset
	/// to 0 before every seeding or refresh pass.
	/// </summary>
	[OctSaveIgnoreField]
	private int propertyOrder;
	/// <summary>
	/// Requests a full rebuild of the details window. Tick honours it only when no UI element is
	/// being dragged, so several selection changes in one frame lead to a single rebuild.
	/// </summary>
	[OctSaveIgnoreField]
	private bool selectionDirty;
	
	/// <summary>
	/// Realtime deadline, set to the click time plus 0.25 s. A second click on an already selected
	/// actor before this deadline counts as a double-click.
	/// </summary>
	[OctSaveIgnoreField]
	private float doubleClickTimer;
	[OctSaveIgnoreField]
	private ActorBehavior rotateSelectionTo;
	
	/// <summary>
	/// Passed to the clicked actor's VisitProperties during a right-click, with its target set to
	/// that actor.
	/// </summary>
	[OctSaveIgnoreField]
	private SelectionManagerContextualInteractionActorPropertyVisitor contextualInteractionVisitor =
		new SelectionManagerContextualInteractionActorPropertyVisitor();

	[OctSaveIgnoreField]
	private SelectionManagerContextualMicroInteractionVisitor contextualMicroInteractionVisitor =
		new SelectionManagerContextualMicroInteractionVisitor();

	[OctSaveIgnoreField]
	private SelectionManagerContextualFunctionVisitor contextualFunctionVisitor =
		new SelectionManagerContextualFunctionVisitor();

	/// <summary>
	/// Cleared at the start of each right-click and then filled through AddContextualInteraction by
	/// the visitors and by the ground-order code. Popups read it through
	/// VisitContextualInteractions.
	/// </summary>
	[OctSaveIgnoreField]
	private List<ContextualInteraction> contextualInteractions = new List<ContextualInteraction>();
	/// <summary>
	/// Cleared at each right-click and filled through AddContextualFunction. Popups read it through
	/// VisitContextualFunctions.
	/// </summary>
	[OctSaveIgnoreField]
	private List<ContextualFunction> contextualFunctions = new List<ContextualFunction>();

	[OctSaveIgnoreField]
	private List<Type> SelectionPriority = new List<Type>();
	/// <summary>
	/// Actors already picked at prevSelPos, with the most recent first. SelectionRaycast lowers
	/// their priority so that clicking the same tile again picks a different actor.
	/// </summary>
	[OctSaveIgnoreField]
	private List<ActorBehavior> prevSel = new List<ActorBehavior>();
	/// <summary>
	/// The tile of the last click that picked an actor. TilePos.Invalid means there is no cycling
	/// history.
	/// </summary>
	[OctSaveIgnoreField]
	private TilePos prevSelPos = TilePos.Invalid;

	/// <summary>
	/// Updated by the ground walk on every handled tick. When no ground is found it keeps whatever
	/// tile the walk last reached, because SelectGroundTile writes the tile through ref as it
	/// steps.
	/// </summary>
	[OctSaveIgnoreField]
	private TilePos cursorCoords;

	/// <summary>
	/// Bottom-right coordinate label. The Debug flow gate callback registered in the constructor
	/// shows or hides it.
	/// </summary>
	[OctSaveIgnoreField]
	private UILabelBehavior coordinates;

	/// <summary>
	/// The current details window, either the first actor's custom window or the generic one built
	/// by BuildSelectedDetails. It is null when nothing is shown.
	/// </summary>
	[OctSaveIgnoreField]
	private UIWindowBehavior uiWindow;

	[OctSaveIgnoreField]
	private UIContextualInteractionPopupWindowContents contextualInteractionPopup;

	[OctSaveIgnoreField]
	private UIContextualFunctionPopupWindowContents contextualFunctionPopup;

	/// <summary>
	/// Bottom-left horizontal group that holds the details window whenever propertiesInFront is not
	/// positive.
	/// </summary>
	[field: OctSaveIgnoreField]
	public UILayoutBehavior uiWindowContainer { get; private set; }

	/// <summary>
	/// Builds the container and the coordinate label during construction, so the UI manager, the
	/// flow manager and ManagerBehavior.Instance must already exist at that point. The Debug gate
	/// callback toggles the coordinate label on and off.
	/// </summary>
	public SelectionManager()
	{
		uiWindowContainer = Manager<UIManager>.Instance
			.AddHorizontalGroup(ManagerBehavior.Instance.bottomLeft)
			.SetChildAlignment(TextAnchor.LowerLeft);
		uiWindowContainer.SetAsFirst();

		coordinates = (UILabelBehavior) Manager<UIManager>.Instance
			.AddLabel(ManagerBehavior.Instance.bottomRight, "Cursor: ")
			.SetFontColor(Color.white)
			.SetAlignment(TextAlignmentOptions.CaplineRight);
		coordinates.SetAsFirst();

		Manager<FlowManager>.Instance
			.AddGate("Oct.Flow.Debug", (active) => { coordinates.SetActive(active); });

		Manager<FlowManager>.Instance
			.AddGate("Oct.Flow.PrioritizeCommands");
	}

	/// <summary>
	/// Binds the three selected-command hotkeys to SelectedCommand. The slot strings "Primary",
	/// "Secondary" and "Tertiary" must match the iconToggleHotkey values given to
	/// AddSelectedSharedCommandProperty.
	/// </summary>
	public override void BeginInitialization()
	{
		base.BeginInitialization();

		Manager<InputManager>.Instance
			.AddHotKey("Oct.Settings.Global.Controls.Selected.Primary", () => { SelectedCommand("Primary"); });
		Manager<InputManager>.Instance
			.AddHotKey("Oct.Settings.Global.Controls.Selected.Secondary", () => { SelectedCommand("Secondary"); });
		Manager<InputManager>.Instance
			.AddHotKey("Oct.Settings.Global.Controls.Selected.Tertiary", () => { SelectedCommand("Tertiary"); });

		// Built here and not in the constructor because EventSystem.current is needed. In Unity's
		// pointer conventions, an id of -1 is the left mouse button.
		pointerData = new PointerEventData(EventSystem.current) {pointerId = -1};

		// The notice label starts empty, DisplayNotice fills it and Tick clears it once
		// noticeTimeout has passed.
		noticeLabel = (UILabelBehavior) Manager<UIManager>.Instance
			.AddLabel(ManagerBehavior.Instance.upperCenter, "")
			.SetAlignment(TextAlignmentOptions.Center)
			.SetFontStyle(FontStyles.Bold)
			.SetFontSize(36)
			.SetFontColor(ManagerBehavior.Instance.titleTextColor)
			.SizeWidthToContent()
			.SizeHeightToContent();
	}

	public void AddCursorType(CursorType type)
	{
		cursorTypes.Add(type);
	}

	/// <summary>
	/// Linear search in which the first registered type with a matching id wins. Returns null when
	/// nothing matches, and SpawnCursor then does nothing.
	/// </summary>
	public CursorType GetCursorType(string id)
	{
		foreach (var cursorType in cursorTypes)
		{
			if (cursorType.id == id)
			{
				return cursorType;
			}
		}

		return null;
	}

	public void AddCursor(CursorBehavior cursor)
	{
		cursors.Add(cursor);
	}

	public void RemoveCursor(CursorBehavior cursor)
	{
		cursors.Remove(cursor);
	}

	/// <summary>
	/// Spawns a cursor marker raised 0.25 above pos plus the pathing offset there. For example,
	/// with pos.y = 3 and an offset of 0.5 the cursor sits at y = 3.75. An unknown id spawns
	/// nothing and reports no error.
	/// </summary>
	public void SpawnCursor(Vector3 pos, string id)
	{
		var cursorType = GetCursorType(id);
		if (cursorType != null)
		{
			var cursor = OctBehavior.InstantiatePrefab<CursorBehavior>(cursorType.prefab);
			cursor.transform.position = pos +
				Vector3.up * (.25f + Manager<PathingManager>.Instance.GetOffset(pos));
			cursor.PlayAnimation("Armature|Animation");
		}
	}

	/// <summary>
	/// Clears the selection together with its click-cycle history before the base reset runs.
	/// </summary>
	public override void ResetGame()
	{
		ClearSelection(true);
		base.ResetGame();
	}

	/// <summary>
	/// Nesting counter for requests to show the details window in the front layer.
	/// BuildSelectedDetails reads it to choose the parent of a new window and treats any value of 0
	/// or less as not in front.
	/// </summary>
	[field: OctSaveIgnoreField]
	public int propertiesInFront { get; private set; }

	/// <summary>
	/// Only the transition from 0 to 1 moves the window. After two pushes and one pop the counter
	/// is 1 and the window stays in front; the matching second pop moves it back.
	/// </summary>
	public void PushPropertiesInFront()
	{
		if (++propertiesInFront == 1)
		{
			if (uiWindow != null)
			{
				uiWindow.transform.SetParent(ManagerBehavior.Instance.frontBottomLeft.transform);
				uiWindow.SetAsFirst();
			}
		}
	}

	/// <summary>
	/// Only the transition to exactly 0 returns the window to uiWindowContainer. An extra pop makes
	/// the counter negative, and a later push then no longer reaches 1.
	/// </summary>
	public void PopPropertiesInFront()
	{
		if (--propertiesInFront == 0)
		{
			if (uiWindow != null)
			{
				uiWindow.transform.SetParent(uiWindowContainer.transform);
				uiWindow.SetAsFirst();
			}
		}
	}

	/// <summary>
	/// Finds the first command property that has an icon toggle bound to this hotkey slot and
	/// clicks its button. The search stops at that first match even when the button does not exist
	/// yet.
	/// </summary>
	private void SelectedCommand(string hotkey)
	{
		foreach (SelectedProperty sprop in properties)
		{
			if (sprop is SharedCommandSelectedProperty
			    && ((SharedCommandSelectedProperty) sprop).includeIconToggle
			    && ((SharedCommandSelectedProperty) sprop).iconToggleHotkey == hotkey)
			{
				if (((SharedCommandSelectedProperty) sprop).iconButton != null)
				{
					((SharedCommandSelectedProperty) sprop).iconButton.LeftClick();
				}

				break;
			}
		}
	}

	/// <summary>
	/// Raycasts the UI at the position Tick last stored in pointerData. Returns true when any hit
	/// element's nearest UIElementBaseBehavior is a UIElementBehavior that reports BlockWorldClick.
	/// </summary>
	public bool MouseOverBlockingUI()
	{
		EventSystem.current.RaycastAll(pointerData, pointerResults);
		foreach (RaycastResult result in pointerResults)
		{
			UIElementBehavior ele = result.gameObject.GetComponentInParent<UIElementBaseBehavior>() as UIElementBehavior;
			if (ele != null && ele.BlockWorldClick())
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Looks only at index 0. Returns null when the selection is empty or starts with a
	/// non-character, even if later entries are characters.
	/// </summary>
	public Character GetSelectedCharacter()
	{
		if (selected.Count == 0)
		{
			return null;
		}
		if (selected[0] is CharacterBehavior)
		{
			return ((CharacterBehavior) selected[0]).character;
		}

		return null;
	}

	/// <summary>
	/// Returns true only when every selected behaviour is a character and at least one of them is
	/// enlisted. An empty selection, or any non-character in it, gives false.
	/// </summary>
	public bool IsTactical()
	{
		if (selected.Count == 0)
		{
			return false;
		}

		bool onTeam = false;
		foreach (ActorBehavior beh in selected)
		{
			if (beh is CharacterBehavior)
			{
				if (((CharacterBehavior) beh).character.enlisted)
				{
					onTeam = true;
				}
			}
			else
			{
				return false;
			}
		}

		return onTeam;
	}

	/// <summary>
	/// Matches on both concrete type and name, so two properties with the same name but different
	/// types are separate entries. Returns null when there is no match.
	/// </summary>
	private T GetSelectedProperty<T>(string name) where T : SelectedProperty
	{
		foreach (SelectedProperty prop in properties)
		{
			if (prop is T && prop.name == name)
			{
				return prop as T;
			}
		}

		return default(T);
	}

	public TilePos GetCursorCoords()
	{
		return cursorCoords;
	}

	public void AddBehavior(ActorBehavior behavior)
	{
		behaviors.Add(behavior);
	}

	public void RemoveBehavior(ActorBehavior behavior)
	{
		behaviors.Remove(behavior);
	}

	/// <summary>
	/// True while either of the two add-to-selection bindings is triggered.
	/// </summary>
	public bool AddToSelection()
	{
		return (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Selected.Add")
		        || Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Selected.AddAlt"));
	}

	/// <summary>
	/// Runs in two passes. The first pass finds the distance to the terrain under the mouse,
	/// skipping terrain in hidden layers, and uses it as a far limit. The second pass collects
	/// every physics hit within that limit, filters them and picks the best candidate: first the
	/// nearest tile to the camera, then, on the same tile, the highest priority, then the nearest
	/// hit.
	/// </summary>
	private void SelectionRaycast(out ActorBehavior newSelection, out TilePos selPos)
	{
		var maxDistance = float.MaxValue;
		Ray ray = CameraController.Instance.camera.ScreenPointToRay(Input.mousePosition);
		Vector3 origin = ray.origin;
		RaycastHit hitInfo;
		// Each ray only reports its first hit, so the loop moves the origin 0.01 past every
		// rejected hit and casts again. Non-terrain hits are passed through the same way.
		while (Physics.Raycast(ray, out hitInfo))
		{
			if (hitInfo.transform.gameObject.GetComponentInParent<TerrainBehavior>())
			{
				if (Manager<PropManager>.Instance.layered)
				{
					// Terrain whose floored height is above the visible layer is hidden and
					// skipped. For example, with layer 2 a hit at y = 3.4 floors to 3, which is
					// above 2.
					if (OctoberMath.FloorToInt(hitInfo.point.y) > Manager<PropManager>.Instance.layer)
					{
						ray.origin = hitInfo.point + ray.direction * 0.01f;
						continue;
					}
					else if (Mathf.RoundToInt(hitInfo.point.y) > Manager<PropManager>.Instance.layer
					                                                         && Manager<TerrainManager>.Instance
						                                                         .TileType(hitInfo.point) ==
					                                                         TerrainTileType.Hollow)
					{
						ray.origin = hitInfo.point + ray.direction * 0.01f;
						continue;
					}
				}

				// Adds 0.25 of slack so that actors standing on the terrain surface still fall
				// inside the limit. When no terrain is hit the limit stays at float.MaxValue.
				maxDistance = Mathf.Min(maxDistance, (origin - hitInfo.point).magnitude + 0.25f);
				break;
			}

			ray.origin = hitInfo.point + ray.direction * 0.01f;
		}

		selPos = TilePos.Invalid;
		newSelection = null;
		var maxPriority = int.MinValue;
		var minDistance = float.MaxValue;
		var mdistFromStep = float.MaxValue;

		ray = CameraController.Instance.camera.ScreenPointToRay(Input.mousePosition);
		// Closeness to the camera is measured between tile positions. The ray origin and each hit
		// point are converted to TilePos, so all hits inside one tile compare as equally close.
		TilePos rayTilePos = ray.origin;
		foreach (RaycastHit hit in Physics.RaycastAll(ray))
		{
			OctBehavior beh = hit.transform.gameObject.GetComponentInParent<OctBehavior>();
			if (beh && beh.CanSelect(hit.collider) && hit.distance < maxDistance)
			{
				PropBaseBehavior prpBehavior = beh as PropBaseBehavior;
				// A prop counts only when it has no prop data, has started building or shows its
				// blueprint. Other props are skipped.
				if (prpBehavior == null || prpBehavior.prop == null || prpBehavior.prop.buildStarted
				    || prpBehavior.IsBlueprintVisible())
				{
					TilePos hitTilePos = hit.point;
					float distFromHitPos = (hitTilePos - rayTilePos).magnitude;
					// Select returns the behaviour that this hit would select. A null result drops
					// the hit.
					ActorBehavior newBeh = beh.Select();
					if (newBeh != null)
					{
						// In layered mode a hit is kept when either the hit point or the actor's
						// own tile is at or below the visible layer.
						if (!Manager<PropManager>.Instance.layered
						    || (OctoberMath.FloorToInt(hit.point.y) <= Manager<PropManager>.Instance.layer
						        || (newBeh.actor != null && newBeh.actor.tilePos.y <= Manager<PropManager>.Instance.layer)))
						{
							var newPriority = newBeh.SelectionPriority;

							// Priorities are adjusted only when a click lands on the same tile as
							// the previous pick and no ability is being targeted.
							if (!Manager<AbilityManager>.Instance.IsTargetingAbility() && hitTilePos == prevSelPos)
							{
								// Inside the double-click window, a hit behaviour that is already
								// selected gains 10 so that it stays the pick.
								if (Time.realtimeSinceStartup < doubleClickTimer && selected.Contains(beh))
								{
									newPriority += 10;
								}
								else
								{
									// Lowers the priority of actors that were already picked here,
									// by 100 per place counted from the end of the list. With
									// three entries, index 0 loses 300 and index 2 loses 100, so
									// the actor picked most recently drops furthest.
									int ind = prevSel.IndexOf(newBeh);
									if (ind != -1)
									{
										newPriority -= (prevSel.Count - ind) * 100;
									}
								}
							}

							// A strictly nearer tile replaces the current best whatever its
							// priority, so priority only decides between hits on the same tile.
							if (distFromHitPos < mdistFromStep)
							{
								newSelection = newBeh;
								maxPriority = newPriority;
								selPos = hitTilePos;
								minDistance = hit.distance;
								mdistFromStep = distFromHitPos;
							}
							else if (hitTilePos == selPos)
							{
								if (newPriority > maxPriority)
								{
									newSelection = newBeh;
									maxPriority = newPriority;
									selPos = hitTilePos;
									minDistance = hit.distance;
									mdistFromStep = distFromHitPos;
								}
								else if (newPriority == maxPriority && hit.distance < minDistance)
								{
									newSelection = newBeh;
									maxPriority = newPriority;
									selPos = hitTilePos;
									minDistance = hit.distance;
									mdistFromStep = distFromHitPos;
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Per-frame driver for notices, left-click selection, right-click orders, the coordinate label
	/// and the refresh of the details window.
	/// </summary>
	public override void Tick(float dt)
	{
		base.Tick(dt);

		// Clears the notice once its deadline passes and resets the deadline to 0 so that the
		// label is not cleared again on every tick.
		if (noticeTimeout > 0 && Time.realtimeSinceStartup > noticeTimeout)
		{
			noticeLabel.SetText(null);
			noticeTimeout = 0;
		}

		// While the marquee choice popup is open, the whole tick is skipped: no selection input,
		// no PropManager mouse handling and no refresh of the details window.
		if (marqueePopup != null)
		{
			return;
		}

		// overUI is recomputed on each tick that gets this far, so it reflects only the current
		// frame.
		overUI = false;

		bool selectionAllowed = true;
		// A third-person camera without a free cursor turns off all selection handling. The
		// marquee rectangle and the coordinate label are then left as they were.
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor)
		{
			selectionAllowed = false;
		}

		if (selectionAllowed)
		{
			// Draws the drag rectangle from opposite corners in screen pixels. The size is divided
			// by the UI scale because the rect is laid out in scaled units: a drag of 200 by 100
			// px at scale 2 becomes a rect of 100 by 50.
			if (selecting)
			{
				Vector3 minCorner =
					new Vector3(Mathf.Min(marqueeFrom.x, marqueeTo.x), Mathf.Min(marqueeFrom.y, marqueeTo.y),
						Mathf.Min(marqueeFrom.z, marqueeTo.z));
				Vector3 maxCorner =
					new Vector3(Mathf.Max(marqueeFrom.x, marqueeTo.x), Mathf.Max(marqueeFrom.y, marqueeTo.y),
						Mathf.Max(marqueeFrom.z, marqueeTo.z));
				Vector3 center = (minCorner + maxCorner) * 0.5f;
				Vector3 halfDims = maxCorner - center;
				ManagerBehavior.Instance.selection.transform.position = center;
				ManagerBehavior.Instance.selection.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
					halfDims.x * 2
					/ Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale"));
				ManagerBehavior.Instance.selection.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
					halfDims.y * 2
					/ Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale"));
			}
			else
			{
				// With no drag in progress, the rectangle is collapsed to zero size.
				ManagerBehavior.Instance.selection.transform.position = Vector3.zero;
				ManagerBehavior.Instance.selection.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0);
				ManagerBehavior.Instance.selection.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 0);
			}

			// Must be set before MouseOverBlockingUI below, which raycasts at this position.
			pointerData.position = Input.mousePosition;
			// Build mode, the debug spawn tools, breach placement and the fire tool each take over
			// the mouse. They block selection and also cancel any drag in progress.
			if (Manager<PropManager>.Instance.buildMode != BuildingMode.None)
			{
				selectionAllowed = false;
				selecting = false;
			}
			else if (Manager<ItemManager>.Instance.debugItemType != null)
			{
				selectionAllowed = false;
				selecting = false;
			}
			else if (Manager<CharacterManager>.Instance.debugSpawnType != null)
			{
				selectionAllowed = false;
				selecting = false;
			}
			else if (Manager<BreachManager>.Instance.debugPlace)
			{
				selectionAllowed = false;
				selecting = false;
			}
			else if (Manager<FireManager>.Instance.spawnTool.IsActive())
			{
				selectionAllowed = false;
				selecting = false;
			}
			else if (MouseOverBlockingUI())
			{
				overUI = true;
				selectionAllowed = false;
			}

			if (selectionAllowed || selecting)
			{
				// The press starts a possible drag. It stays a plain click until the mouse moves
				// far enough.
				if (Input.GetMouseButtonDown(0))
				{
					marqueeFrom = Input.mousePosition;
					marqueeTo = marqueeFrom;
					marquee = false;
					selecting = true;
				}
				else if (Input.GetMouseButton(0))
				{
					if (selecting)
					{
						marqueeTo = Input.mousePosition;
						// The drag becomes a marquee once it is longer than 16 px and becomes a
						// click again if it shrinks back. From (100,100) to (110,110) is about
						// 14.1 px, which is still a click.
						if ((marqueeTo - marqueeFrom).magnitude > 16f)
						{
							marquee = true;
						}
						else
						{
							marquee = false;
						}
					}
				} else if (Input.GetMouseButtonUp(0))
				{
					// Any release cancels a pending cycle to the next stacked actor.
					rotateSelectionTo = null;

					if (selecting)
					{
						if (marquee)
						{
							Vector3 minCorner =
								new Vector3(Mathf.Min(marqueeFrom.x, marqueeTo.x), Mathf.Min(marqueeFrom.y, marqueeTo.y),
									Mathf.Min(marqueeFrom.z, marqueeTo.z));
							Vector3 maxCorner =
								new Vector3(Mathf.Max(marqueeFrom.x, marqueeTo.x), Mathf.Max(marqueeFrom.y, marqueeTo.y),
									Mathf.Max(marqueeFrom.z, marqueeTo.z));

							// Additive marquee: adds each registered actor within 50 units of the
							// camera pivot whose screen point lies inside the rectangle. Select in
							// add mode skips actors that cannot join the first selected one, and
							// skips duplicates.
							if (AddToSelection())
							{
								foreach (ActorBehavior beh in behaviors)
								{
									if (beh.CanSelect(null) && beh.actor != null)
									{
										Vector3 delta = CameraController.Instance.transform.parent.position - beh.transform.position;
										if (delta.magnitude <= 50f)
										{
											var screenPos = CameraController.Instance.camera.WorldToScreenPoint(beh.transform.position);
											if (screenPos.x >= minCorner.x && screenPos.x <= maxCorner.x && screenPos.y >= minCorner.y && screenPos.y <= maxCorner.y)
											{
												Select(beh.Select(), true, false);
											}
										}
									}
								}

								if (selected.Count > 0)
								{
									Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Selection.MarqueeSelect");
								}

								selectionDirty = true;
								marquee = false;
								selecting = false;
							}
							else
							{
								// Used both directly and as the popup callback. It replaces the
								// selection with the first member and then adds the rest;
								// re-adding the first member is ignored because it is already
								// selected. The caption is not used.
								void SelectGroup(string caption, object obj)
								{
									if (obj is List<ActorBehavior> bhs)
									{
										Select(bhs[0].Select(), false, false);
										for (int j = 0; j < bhs.Count; j++)
										{
											Select(bhs[j].Select(), true, false);
										}

										if (selected.Count > 0)
										{
											Manager<TipsManager>.Instance.PerformedAction(
												"Oct.Tips.Selection.MarqueeSelect");
										}

										selectionDirty = true;
									}
								}

								// Non-additive marquee: sorts candidates into groups, where each
								// joins the first group whose head accepts it through
								// CanAddToSelection or else starts a new group. priorityTypes ends
								// up as the group that last received an enlisted character.
								List<ActorBehavior> priorityTypes = null;
								List<List<ActorBehavior>> types = new List<List<ActorBehavior>>();
								foreach (ActorBehavior beh in behaviors)
								{
									if (beh.CanSelect(null))
									{
										var newBeh = beh.Select();
										if (newBeh != null && newBeh.actor != null)
										{
											Vector3 delta = CameraController.Instance.transform.parent.position - newBeh.transform.position;
											if (delta.magnitude <= 50f)
											{
												var screenPos = CameraController.Instance.camera.WorldToScreenPoint(newBeh.transform.position);
												if (screenPos.x >= minCorner.x && screenPos.x <= maxCorner.x && screenPos.y >= minCorner.y && screenPos.y <= maxCorner.y)
												{
													bool foundGroup = false;
													foreach (List<ActorBehavior> list in types)
													{
														if (list[0].actor.CanAddToSelection(newBeh.actor))
														{
															if (!list.Contains(newBeh))
															{
																list.Add(newBeh);

																if (newBeh is CharacterBehavior
																    && ((CharacterBehavior) newBeh).character.enlisted)
																{
																	priorityTypes = list;
																}
															}

															foundGroup = true;
															break;
														}
													}

													if (!foundGroup)
													{
														List<ActorBehavior> dynlist = new List<ActorBehavior>();
														dynlist.Add(newBeh);
														types.Add(dynlist);
														if (newBeh is CharacterBehavior
														    && ((CharacterBehavior) newBeh).character.enlisted)
														{
															priorityTypes = dynlist;
														}
													}
												}
											}
										}
									}
								}

								// The old selection is cleared first, so a marquee over empty
								// space deselects everything.
								ClearSelection();

								// With one group, or any group holding an enlisted character, that
								// group is selected at once. Only mixed groups without enlisted
								// characters open the choice popup.
								if (types.Count == 0)
								{
									marquee = false;
									selecting = false;
								}
								else if (types.Count == 1)
								{
									SelectGroup("", types[0]);
									marquee = false;
									selecting = false;
								}
								else if (priorityTypes != null)
								{
									SelectGroup("", priorityTypes);
									marquee = false;
									selecting = false;
								}
								else
								{
									var resort = types;
									// Sorts by descending SelectionPriority, then by ascending
									// multiselect name. When the comparisons return -1, 0 or 1,
									// the doubled priority term decides and the names only break
									// ties.
									resort.Sort((a, b) =>
									{
										return b[0].SelectionPriority.CompareTo(a[0].SelectionPriority) * 2
										       + a[0].actor.GetMultiselectName().CompareTo(b[0].actor.GetMultiselectName());
									});

									// The popup opens at the middle of the drag. marquee and
									// selecting stay set until ClearMarqueePopup runs on close,
									// and Tick returns early in the meantime.
									marqueePopup = Manager<UIManager>.Instance
										.AddPopupWindow((marqueeFrom + marqueeTo) * 0.5f, false);
									var contents = marqueePopup.InstanceContents<UISelectionPopupWindowContents>();

									foreach (var obs in resort)
									{
										if (obs.Count > 1)
										{
											contents.AddOption("Select " + obs[0].actor.GetMultiselectName() +
											                   " x" + obs.Count, obs);
										}
										else
										{
											contents.AddOption("Select " + obs[0].actor.GetName(), obs);
										}
									}

									contents.AddCallback(SelectGroup);
									marqueePopup.onClose += ClearMarqueePopup;
								}
							}
						}
						else
						{
							// A plain click picks a single actor, or the tile, under the cursor.
							SelectionRaycast(out ActorBehavior newBeh, out TilePos hitTilePos);

							// While an ability is being targeted, the click only offers the picked
							// actor as a target and never changes the selection.
							if (Manager<AbilityManager>.Instance.IsTargetingAbility())
							{
								if (newBeh != null)
								{
									Manager<AbilityManager>.Instance.TryTarget(newBeh.actor);
								}
							}
							else
							{
								if (newBeh != null)
								{
									// With the add modifier held, a click toggles the actor in or
									// out of the selection.
									if (AddToSelection())
									{
										if (selected.Contains(newBeh))
										{
											DeSelect(newBeh);
										}
										else
										{
											Manager<TipsManager>.Instance.PerformedAction(
												"Oct.Tips.Selection.MultiSelect");
											Select(newBeh, true);
										}
									}
									else if (Time.realtimeSinceStartup <= doubleClickTimer && selected.Contains(newBeh))
									{
										if (hitTilePos != prevSelPos)
										{
											prevSelPos = hitTilePos;
											prevSel.Clear();
											prevSel.Add(newBeh);
										}
										else
										{
											prevSel.Remove(newBeh);
											prevSel.Insert(0, newBeh);
										}

										Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Selection.DoubleClick");
										SelectAllVisible(newBeh.GetType());
									}
									else if (hitTilePos != prevSelPos)
									{
										Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Selection.Select");
										Select(newBeh, false, true, false);

										doubleClickTimer = Time.realtimeSinceStartup + 0.25f;

										if (hitTilePos != prevSelPos)
										{
											prevSelPos = hitTilePos;
											prevSel.Clear();
											prevSel.Add(newBeh);
										}
										else
										{
											prevSel.Remove(newBeh);
											prevSel.Insert(0, newBeh);
										}
									}
									else
									{
										doubleClickTimer = Time.realtimeSinceStartup + 0.25f;
										if (!selected.Contains(newBeh))
										{
											rotateSelectionTo = newBeh;
										}
									}
								}
								else
								{
									// Clicking empty space clears the selection. With the add
									// modifier held, the selection is kept and only the cycling
									// history is reset.
									if (!AddToSelection())
									{
										ClearSelection();
									}
									else
									{
										prevSelPos = TilePos.Invalid;
										prevSel.Clear();
										rotateSelectionTo = null;
									}
								}

								selecting = false;
							}
						}
					}
				}
				else if (Time.realtimeSinceStartup > doubleClickTimer && rotateSelectionTo != null)
				{
					Select(rotateSelectionTo, false, true, false);
					prevSel.Remove(rotateSelectionTo);
					prevSel.Insert(0, rotateSelectionTo);
					rotateSelectionTo = null;
				}

				// Right-click: updates the cycling history in the same way a left click does, then
				// either issues orders for a selected character or opens a context menu.
				if (Input.GetMouseButtonDown(1))
				{
					SelectionRaycast(out ActorBehavior selBeh, out TilePos selPos);
					
					if (selBeh != null)
					{
						if (selPos != prevSelPos)
						{
							prevSelPos = selPos;
							prevSel.Clear();
							prevSel.Add(selBeh);
						}
						else
						{
							prevSel.Remove(selBeh);
							prevSel.Insert(0, selBeh);
						}
					}
					else
					{
						prevSelPos = TilePos.Invalid;
						prevSel.Clear();
					}

					contextualInteractions.Clear();
					contextualFunctions.Clear();

					bool displayContextMenu = true;

					if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor)
					{
						displayContextMenu = false;
					}

					// Orders need a selection whose first entry is a character that can be
					// micro-managed, an open Orders gate and a target other than the sole selected
					// actor. selectedChar comes from index 0 only.
					Character selectedChar = GetSelectedCharacter();
					if (selected.Count == 0)
					{
						displayContextMenu = false;
					}
					else if (selected.Count > 0 && !(selected[0] is CharacterBehavior))
					{
						displayContextMenu = false;
					}
					else if (selected.Count == 1 && selected[0] == selBeh)
					{
						displayContextMenu = false;
					}
					else if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Orders"))
					{
						displayContextMenu = false;
					}
					else if (!selectedChar.CanMicro())
					{
						displayContextMenu = false;
					}

					// The loop breaks on its first pass in every path, so only the first selected
					// character decides whether the target is hostile. The resulting attack order
					// is then given to every selected character that can micro.
					if (displayContextMenu)
					{
						bool microFight = true;
						bool microNonFight = true;

						foreach (CharacterBehavior cbeh in selected)
						{
							Actor targeted = selBeh != null ? selBeh.actor : null;

							bool hasEnemy = false;

							Character targetCharacter = targeted as Character;
							// For enlisted characters, a hostile character or any non-humanoid of
							// another faction counts as an enemy. Targeting an enemy that has the
							// Ignored effect aborts the whole right-click with a notice.
							if (cbeh.character.enlisted)
							{
								if (targetCharacter != null)
								{
									if (cbeh.character.AreEnemies(targetCharacter))
									{
										hasEnemy = true;
									}
									else if (cbeh.character.faction != targetCharacter.faction &&
									         targetCharacter.type.genus != CharacterType.Genus.Humanoid)
									{
										hasEnemy = true;
									}

									if (hasEnemy)
									{
										if (targetCharacter.statusEffects.GetEffect("Ignored") != null)
										{
											DisplayNotice("Cannot target ignored characters!");
											return;
										}

										// Downed humanoid enemies are not attacked. The click then
										// falls through to the move and interaction handling.
										if (targetCharacter.type.genus == CharacterType.Genus.Humanoid)
										{
											if (targetCharacter.downed)
											{
												hasEnemy = false;
											}
										}
									}
								}
								else
								{
									// Props that are not of the player faction and have started
									// building can be attacked.
									PropActor propTarget = targeted as PropActor;
									if (propTarget != null && !Manager<FactionManager>.Instance.IsPlayerFaction(propTarget.faction) && propTarget.buildStarted)
									{
										hasEnemy = true;
									}
								}
							}
							else
							{
								// Characters that are not enlisted can only attack a closed breach
								// with less than 250 health, and only once the breach introduction
								// gate is open.
								if (targeted is BreachActor breachTarget && !breachTarget.open && Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Breaches.Introduction")
										&& breachTarget.health < 250f)
								{
									hasEnemy = true;
								}
							}

							if (!hasEnemy)
							{
								break;
							}

							// An attack order replaces both the move and the interaction handling
							// for this click.
							microFight = false;
							microNonFight = false;

							foreach (CharacterBehavior fighterBeh in selected)
							{
								if (fighterBeh.character.CanMicro())
								{
									FightCommand fight = new FightCommand(fighterBeh.character, (FightTarget) targeted, false);
									if (targetCharacter != null)
									{
										// The fight completes when the target goes down only if it
										// was standing when the order was given.
										fight.SetCompleteWhenTargetDowned(!targetCharacter.downed);
									}

									// Holding the queue binding appends the order instead of
									// replacing the current one. Either way a failure shows the
									// blocking reason as a notice.
									if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Orders.Queue"))
									{
										if (fighterBeh.character.commands.AttemptQueue(fight))
										{
											Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Combat.AttackTarget");
											Manager<SelectionManager>.Instance.SpawnCursor(targeted.GetTargetPos(),
												"Oct.Selection.Cursor.Attack");
										}
										else
										{
											ReportBlockingReason(fight, fighterBeh.character);
										}
									}
									else if (fighterBeh.character.commands.AttemptExecute(fight))
									{
										Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Combat.AttackTarget");
										Manager<SelectionManager>.Instance.SpawnCursor(targeted.GetTargetPos(),
											"Oct.Selection.Cursor.Attack");
									}
									else
									{
										ReportBlockingReason(fight, fighterBeh.character);
									}
								}
							}

							break;
						}

						// On a clicked actor, gathers interactions from its properties (for a
						// humanoid first selected character only) and from its micro-interactions.
						if (selBeh != null)
						{
							if (microNonFight)
							{
								if (selectedChar.type.genus == CharacterType.Genus.Humanoid)
								{
									contextualInteractionVisitor.target = selBeh.actor;
									selBeh.actor.VisitProperties(contextualInteractionVisitor);
								}

								contextualMicroInteractionVisitor.target = selBeh.actor;
								selBeh.actor.VisitMicroInteractions(contextualMicroInteractionVisitor);

								// A menu is built only when at least one interaction was found. Go
								// To is inserted at index 0, and Fight Fire At, when added, is
								// also inserted at index 0, so the order is Fight Fire At, Go To,
								// the gathered interactions, then Clean Debris At.
								if (contextualInteractions.Count > 0)
								{
									TilePos dontcare = TilePos.Zero;
									Vector3 hit = Vector3.zero;
									if (SelectGroundTile(Input.mousePosition, ref dontcare, ref hit))
									{
										contextualInteractions.Insert(0, new MicroCommandContextualInteraction(
											selBeh != null ? selBeh.actor : null, "Go To", (selChar) =>
											{
												// Floor, ramp and roof props are walked onto rather
												// than approached, so they become a null target and
												// the order uses the ground point instead.
												Actor targetActor = null;
												if (selBeh != null)
												{
													targetActor = selBeh.actor;
													if (targetActor is FloorPropActor)
													{
														targetActor = null;
													}
													else if (targetActor is RampPropActor)
													{
														targetActor = null;
													}
													else if (targetActor is RoofPropActor)
													{
														targetActor = null;
													}
												}

												// A character target passes 0.5 as the last
												// GotoCommand argument, any other target 0.25.
												GotoCommand comm;
												comm = new GotoCommand(selChar, targetActor, hit, false, null,
													selBeh is CharacterBehavior ? 0.5f : 0.25f);
												if (Manager<InputManager>.Instance.IsTriggered(
													"Oct.Settings.Global.Controls.Orders.Queue"))
												{
													if (selChar.commands.AttemptQueue(comm))
													{
														Manager<TipsManager>.Instance.PerformedAction(
															"Oct.Tips.Orders.Goto");
														Manager<SelectionManager>.Instance.SpawnCursor(
															targetActor != null
																? targetActor.GetTargetPos()
																: hit, "Oct.Selection.Cursor.GoTo");
													}
												}
												else
												{
													if (selChar.commands.AttemptExecute(comm))
													{
														Manager<TipsManager>.Instance.PerformedAction(
															"Oct.Tips.Orders.Goto");
														Manager<SelectionManager>.Instance.SpawnCursor(
															targetActor != null
																? targetActor.GetTargetPos()
																: hit, "Oct.Selection.Cursor.GoTo");
													}
												}

												return comm;
											}));

										if (selectedChar.type.genus == CharacterType.Genus.Humanoid)
										{
											if (Manager<FireManager>.Instance.NearbyFire(dontcare, out var used))
											{
												contextualInteractions.Insert(0, new MicroCommandContextualInteraction(
													null, "Fight Fire At", (selChar) =>
													{
														var com = new FightFireCommand(selChar, used);
														if (Manager<InputManager>.Instance.IsTriggered(
															"Oct.Settings.Global.Controls.Orders.Queue"))
														{
															selChar.commands.AttemptQueue(com);
														}
														else
														{
															selChar.commands.AttemptExecute(com);
														}

														return com;
													}));
											}
											else if (!IsTactical())
											{
												// Debris cleaning is offered only outside tactical
												// mode, that is, unless the whole selection is
												// characters with at least one enlisted.
												var debrisTile = Manager<DebrisManager>.Instance.GetDebrisTile(dontcare);
												if (debrisTile != null)
												{
													contextualInteractions.Add(
														new MicroCommandContextualInteraction(null, "Clean Debris At",
															(selChar) =>
															{
																CleanTileCommand comm;

																comm = new CleanTileCommand(selChar, debrisTile);
																if (Manager<InputManager>.Instance.IsTriggered(
																	"Oct.Settings.Global.Controls.Orders.Queue"))
																{
																	selChar.commands.AttemptQueue(comm);
																}
																else
																{
																	selChar.commands.AttemptExecute(comm);
																}

																return comm;
															}));
												}
											}
										}
									}

									Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Orders.ChooseOrder");
									UIWindowBehavior contextMenu =
										Manager<UIManager>.Instance.AddPopupWindow(true, false, false);
									contextualInteractionPopup =
										contextMenu.InstanceContents<UIContextualInteractionPopupWindowContents>();

									// Clearing microFight stops the ground-order and move handling
									// below from also running for this click.
									microFight = false;
								}
							}
						}

						// Without a menu yet, a ground point near fire, or with debris outside
						// tactical mode, still opens an order menu for a humanoid first character.
						// Any other ground point falls through to a plain move.
						if (microFight)
						{
							TilePos dontcare = TilePos.Zero;
							Vector3 hit = Vector3.zero;
							if (SelectGroundTile(Input.mousePosition, ref dontcare, ref hit))
							{
								bool addOrders = false;
								if (selectedChar.type.genus == CharacterType.Genus.Humanoid)
								{
									if (Manager<FireManager>.Instance.NearbyFire(dontcare, out var used))
									{
										addOrders = true;
									}
									else if (!IsTactical() && Manager<DebrisManager>.Instance.GetDebrisTile(dontcare) != null)
									{
										addOrders = true;
									}
								}

								if (addOrders)
								{
									contextualInteractions.Insert(0, new MicroCommandContextualInteraction(
										selBeh != null ? selBeh.actor : null, "Go To",
										(selChar) =>
										{
											Actor targetActor = null;
											if (selBeh != null)
											{
												targetActor = selBeh.actor;
												if (targetActor is FloorPropActor)
												{
													targetActor = null;
												}
												else if (targetActor is RampPropActor)
												{
													targetActor = null;
												}
												else if (targetActor is RoofPropActor)
												{
													targetActor = null;
												}
											}

											GotoCommand comm;
											comm = new GotoCommand(selChar, targetActor, hit, false, null,
												selBeh is CharacterBehavior ? 0.5f : 0.25f);
											if (Manager<InputManager>.Instance.IsTriggered(
												"Oct.Settings.Global.Controls.Orders.Queue"))
											{
												if (selChar.commands.AttemptQueue(comm))
												{
													Manager<TipsManager>.Instance.PerformedAction(
														"Oct.Tips.Orders.Goto");
													Manager<SelectionManager>.Instance.SpawnCursor(
														targetActor != null
															? targetActor.GetTargetPos()
															: hit, "Oct.Selection.Cursor.GoTo");
												}
											}
											else
											{
												if (selChar.commands.AttemptExecute(comm))
												{
													Manager<TipsManager>.Instance.PerformedAction(
														"Oct.Tips.Orders.Goto");
													Manager<SelectionManager>.Instance.SpawnCursor(
														targetActor != null
															? targetActor.GetTargetPos()
															: hit, "Oct.Selection.Cursor.GoTo");
												}
											}
											
											return comm;
										}));

									if (Manager<FireManager>.Instance.NearbyFire(dontcare, out var used))
									{
										contextualInteractions.Insert(0, new MicroCommandContextualInteraction(null,
											"Fight Fire At", (selChar) =>
											{
												var com = new FightFireCommand(selChar, used);
												if (Manager<InputManager>.Instance.IsTriggered(
													"Oct.Settings.Global.Controls.Orders.Queue"))
												{
													selChar.commands.AttemptQueue(com);
												}
												else
												{
													selChar.commands.AttemptExecute(com);
												}
												
												return com;
											}));
									}
									else if (!IsTactical())
									{
										var debrisTile = Manager<DebrisManager>.Instance.GetDebrisTile(dontcare);
										if (debrisTile != null)
										{
											contextualInteractions.Add(
												new MicroCommandContextualInteraction(null, "Clean Debris At",
													(selChar) =>
													{
														CleanTileCommand comm;

														comm = new CleanTileCommand(selChar, debrisTile);
														if (Manager<InputManager>.Instance.IsTriggered(
															"Oct.Settings.Global.Controls.Orders.Queue"))
														{
															selChar.commands.AttemptQueue(comm);
														}
														else
														{
															selChar.commands.AttemptExecute(comm);
														}
														
														return comm;
													}));
										}
									}

									Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Orders.ChooseOrder");
									UIWindowBehavior contextMenu =
										Manager<UIManager>.Instance.AddPopupWindow(true, false, false);
									contextualInteractionPopup =
										contextMenu.InstanceContents<UIContextualInteractionPopupWindowContents>();
									microFight = false;
								}
							}
						}

						// Plain move: spreads the selected characters around the clicked ground
						// point.
						if (microFight)
						{
							SpreadCharactersAnd((character, pos) =>
							{
								if (character == null)
								{
									return false;
								}

								// Enlisted characters move with a combat style, Ranged when their
								// Secondary slot is drawn and Melee otherwise. Other characters
								// pass a null style.
								string style = null;
								if (character.enlisted)
								{
									if (character.inventory != null && character.inventory.IsDrawn("Secondary"))
									{
										style = "Ranged";
									}
									else
									{
										style = "Melee";
									}
								}

								GotoCommand comm;

								comm = new GotoCommand(character, null, pos, true, style, 0.25f);
								if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Orders.Queue"))
								{
									if (character.commands.AttemptQueue(comm))
									{
										Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Orders.Goto");
										Manager<SelectionManager>.Instance
											.SpawnCursor(pos, "Oct.Selection.Cursor.GoTo");
									}
									else
									{
										Manager<SelectionManager>.Instance.ReportBlockingReason(comm, character);
									}
								}
								else
								{
									if (character.commands.AttemptExecute(comm))
									{
										Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Orders.Goto");
										Manager<SelectionManager>.Instance.SpawnCursor(pos, "Oct.Selection.Cursor.GoTo");
									}
									else
									{
										Manager<SelectionManager>.Instance.ReportBlockingReason(comm, character);
									}
								}

								// Returning true tells SpreadCharactersAnd to reserve this spot,
								// even when the order itself failed.
								return true;
							});
						}
					}
					else if (selBeh != null)
					{
						if (selBeh.actor != null)
						{
							selBeh.actor.VisitContextFunctions(contextualFunctionVisitor);
							if (contextualFunctions.Count > 0)
							{
								UIWindowBehavior contextMenu =
									Manager<UIManager>.Instance.AddPopupWindow(true, false, false);
								contextualFunctionPopup =
									contextMenu.InstanceContents<UIContextualFunctionPopupWindowContents>();
							}
						}
					}
					else
					{
						// With nothing clicked, the terrain's context functions for the ground
						// tile open a menu if any were found.
						TilePos dontcare = TilePos.Zero;
						Vector3 hit = Vector3.zero;
						if (SelectGroundTile(Input.mousePosition, ref dontcare, ref hit))
						{
							Manager<TerrainManager>.Instance.VisitContextFunctions(dontcare, contextualFunctionVisitor);
							if (contextualFunctions.Count > 0)
							{
								UIWindowBehavior contextMenu =
									Manager<UIManager>.Instance.AddPopupWindow(true, false, false);
								contextualFunctionPopup =
									contextMenu.InstanceContents<UIContextualFunctionPopupWindowContents>();
							}
						}
					}
				}
				else if (!selectionAllowed)
				{
					ClearSelection();
				}

				// Refreshes the coordinate label each handled tick. The label keeps its old text
				// when no ground is under the cursor.
				cursorCoords = TilePos.Zero;
				Vector3 exact = Vector3.zero;
				if (SelectGroundTile(Input.mousePosition, ref cursorCoords, ref exact))
				{
					coordinates.SetText("Coords: " + cursorCoords);
				}
			}
		}

		// Prop mouse handling runs on every tick that is not stopped by the marquee popup, whether
		// or not selection is allowed.
		Manager<PropManager>.Instance.HandleMouse();

		bool refresh = false;
		// The rebuild is postponed while a UI element is being dragged, because it destroys and
		// recreates the details window.
		if (selectionDirty && Manager<UIManager>.Instance.draggingElement == null)
		{
			refresh = true;
		}

		if (refresh)
		{
			selectionDirty = false;
			
			BuildSelectedDetails();
			ManagerBehavior.Instance.SelectionChanged();
		}
		else if (uiWindow && selected.Count > 0)
		{
			RefreshSelectedDetails();
		}
	}

	/// <summary>
	/// Shows a notice only when the command is actually blocked for this character. An explicit
	/// reason text takes precedence over the text looked up from the block code.
	/// </summary>
	public void ReportBlockingReason(Command command, Character character)
	{
		var blocked = command.GetBlockedRecord(character.commands);
		if (blocked.blocked)
		{
			if (blocked.reason != null)
			{
				Manager<SelectionManager>.Instance.DisplayNotice("Cannot Order: " + blocked.reason);
			}
			else
			{
				Manager<SelectionManager>.Instance.DisplayNotice(
					"Cannot Order: " + command.GetBlockedReason(blocked.code));
			}
		}
	}

	/// <summary>
	/// Destroys the popup window only. The field stays set until ClearContextualInteractionPopup is
	/// called.
	/// </summary>
	public void CloseContextualInteractionPopup()
	{
		if (contextualInteractionPopup != null)
		{
			UnityEngine.Object.Destroy(contextualInteractionPopup.window.gameObject);
		}
	}

	public void ClearContextualInteractionPopup()
	{
		contextualInteractionPopup = null;
	}

	/// <summary>
	/// Destroys the popup window only. The field stays set until ClearContextualFunctionPopup is
	/// called.
	/// </summary>
	public void CloseContextualFunctionPopup()
	{
		if (contextualFunctionPopup != null)
		{
			UnityEngine.Object.Destroy(contextualFunctionPopup.window.gameObject);
		}
	}

	public void ClearContextualFunctionPopup()
	{
		contextualFunctionPopup = null;
	}

	public delegate bool SelectGroundTileExpansionRule(TilePos tile);

	public delegate bool SpreadCharactersCallback(Character character, Vector3 position);

	/// <summary>
	/// Finds the ground point under the mouse and gives each selected, micro-capable character its
	/// own destination through the callback. Nothing happens when no ground is found.
	/// </summary>
	public void SpreadCharactersAnd(SpreadCharactersCallback callback)
	{
		TilePos dontcare = TilePos.Zero;
		Vector3 hit = Vector3.zero;
		if (SelectGroundTile(Input.mousePosition, ref dontcare, ref hit))
		{
			if (selected.Count == 1)
			{
				if (selected[0] is CharacterBehavior cbeh)
				{
					if (cbeh.character.CanMicro())
					{
						// A single character aimed at an unreachable point is moved to a nearby
						// navigation spot. When none exists, the order is dropped with an
						// Unreachable notice.
						if (!Manager<PathingManager>.Instance.IsWalkableAndReachable(cbeh.character, hit))
						{
							TilePos nudged = hit;
							if (!Manager<PathingManager>.Instance.CloseNavSpot(cbeh.character, nudged, ref nudged,
								BlockingQuery.Movement, false))
							{
								DisplayNotice("Cannot Order: Unreachable");
								return;
							}

							hit = nudged;
						}

						callback(cbeh.character, hit);
					}
				}
			}
			else
			{
				// Several characters each get a separate quarter tile near the point. A spot
				// counts as taken only after the callback accepts it, and the quarter tile reaches
				// the callback through its conversion to Vector3.
				List<QtrTilePos> positions = new List<QtrTilePos>();
				foreach (ActorBehavior beh in selected)
				{
					if (beh is CharacterBehavior cbeh)
					{
						Character selChar = cbeh.character;
						if (selChar.CanMicro())
						{
							QtrTilePos potential = QtrTilePos.Invalid;
							if (Manager<PathingManager>.Instance.FindSuitableNavQtrTile(beh.actor, hit, ref potential, BlockingQuery.Movement,
								    pot => { return !positions.Contains(pot); }))
							{
								if (callback.Invoke(selChar, potential))
								{
									positions.Add(potential);
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Walks the mouse ray through the grid and returns the first tile on the given level whose
	/// bottom plane the ray crosses inside the tile's footprint. It returns false after 128 steps
	/// or after leaving the world bounds.
	/// </summary>
	public bool SelectTile(ref TilePos tile, int level)
	{
		Vector3 pos = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.nearClipPlane));
		Vector3 dir = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.farClipPlane)) - pos;
		dir.Normalize();
		
		// In third-person view, the walk starts at the point on the ray closest to the followed
		// target instead of at the near clip plane.
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Vector3 delta = Manager<CameraManager>.Instance.thirdPersonTarget.pos - pos;
			float proj = Vector3.Dot(dir, delta);
			pos = pos + dir * proj;
		}
		
		int step = 0;
		while (StepRay(ref pos, dir, ref tile, ref step))
		{
			if (step > 128 || SteppedOutOfBounds(tile, dir))
			{
				break;
			}

			if (tile.IsInBounds())
			{
				// Finds where the ray meets the plane y = tile.y. Starting from pos.y = 5 with
				// tile.y = 3 and dir.y = -0.5, the distance is -2 / -0.5 = 4 along the ray.
				float requiredDist = tile.y - pos.y;
				Vector3 exact = pos + dir * (requiredDist / dir.y);
				if (exact.x >= tile.x && exact.x <= tile.x + 1 && exact.z >= tile.z && exact.z <= tile.z + 1 &&
					tile.y == level)
				{
					return true;
				}
			}
		}

		return false;
	}
	
	/// <summary>
	/// Same walk as SelectTile, but it returns the crossing point itself, converted to a
	/// quarter-tile position.
	/// </summary>
	public bool SelectQtrTile(ref QtrTilePos qtr, int level)
	{
		Vector3 Pos = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.nearClipPlane));
		Vector3 Dir = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.farClipPlane)) - Pos;
		Dir.Normalize();
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Vector3 delta = Manager<CameraManager>.Instance.thirdPersonTarget.pos - Pos;
			float proj = Vector3.Dot(Dir, delta);
			Pos = Pos + Dir * proj;
		}
		
		int step = 0;
		TilePos tile = TilePos.Invalid;
		Vector3 exact = Vector3.zero;

		while (StepRay(ref Pos, Dir, ref tile, ref step))
		{
			if (step > 128 || SteppedOutOfBounds(tile, Dir))
			{
				break;
			}

			if (tile.IsInBounds())
			{
				float requiredDist = tile.y - Pos.y;
				exact = Pos + Dir * (requiredDist / Dir.y);
				if (exact.x >= tile.x && exact.x <= tile.x + 1 && exact.z >= tile.z && exact.z <= tile.z + 1 &&
					tile.y == level)
				{
					qtr = exact;
					return true;
				}
			}
		}

		return false;
	}
	
	/// <summary>
	/// One step of a grid traversal. The first call only sets tile from pos. Each later call moves
	/// pos to the nearest tile boundary along dir and steps tile one cell across that boundary. A
	/// zero direction returns false, which ends every caller's loop.
	/// </summary>
	public static bool StepRay(ref Vector3 pos, Vector3 dir, ref TilePos tile, ref int step)
	{
		if (dir.sqrMagnitude > 0)
		{
			step++;
			if (step > 1)
			{
				// Distance to the next boundary on each axis. When pos sits exactly on the tile's
				// own coordinate, a whole cell of 1 or -1 is used. With dir.x > 0, tile.x = 3 and
				// pos.x = 3.4, the distance is 0.6.
				Vector3 tileDist = new Vector3(dir.x > 0
						? tile.x != pos.x ? (tile.x + 1) - pos.x : 1
						: tile.x != pos.x
							? tile.x - pos.x
							: -1, dir.y > 0
						? tile.y != pos.y ? (tile.y + 1) - pos.y : 1
						: tile.y != pos.y
							? tile.y - pos.y
							: -1, dir.z > 0
						? tile.z != pos.z ? (tile.z + 1) - pos.z : 1
						: tile.z != pos.z
							? tile.z - pos.z
							: -1);
				// Converts boundary distances into ray lengths; an axis that the ray does not move
				// along can never be chosen. With a distance of 0.6 and dir.x = 0.5, the ray must
				// travel 1.2 to cross in x.
				Vector3 stepDist = new Vector3(dir.x != 0 ? tileDist.x / dir.x : float.MaxValue,
					dir.y != 0 ? tileDist.y / dir.y : float.MaxValue,
					dir.z != 0 ? tileDist.z / dir.z : float.MaxValue);
				float delta;

				// The shortest ray length picks the axis to step. Ties go to x over y and z, and
				// to y over z.
				if (stepDist.x <= stepDist.y)
				{
					if (stepDist.x <= stepDist.z)
					{
						delta = stepDist.x;
						tile.x += dir.x > 0 ? 1 : -1;
					}
					else
					{
						delta = stepDist.z;
						tile.z += dir.z > 0 ? 1 : -1;
					}
				}
				else
				{
					if (stepDist.y <= stepDist.z)
					{
						delta = stepDist.y;
						tile.y += dir.y > 0 ? 1 : -1;
					}
					else
					{
						delta = stepDist.z;
						tile.z += dir.z > 0 ? 1 : -1;
					}
				}

				pos = pos + dir * delta;
			}
			else
			{
				tile = pos;
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns the first walkable surface under the screen position, setting tile to the cell that
	/// stands on it and exact to the crossing point. Both are written through ref while the walk
	/// runs, even when it fails. The includeTopLayer, includeSlopes and rule parameters widen what
	/// counts as ground.
	/// </summary>
	public bool SelectGroundTile(Vector3 position, ref TilePos tile, ref Vector3 exact,
		SelectGroundTileExpansionRule rule = null, bool includeTopLayer = false, bool includeSlopes = false)
	{
		Vector3 pos = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(position.x,
			position.y, CameraController.Instance.camera.nearClipPlane));
		Vector3 dir = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(position.x,
			position.y, CameraController.Instance.camera.farClipPlane)) - pos;
		dir.Normalize();
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Vector3 delta = Manager<CameraManager>.Instance.thirdPersonTarget.pos - pos;
			float proj = Vector3.Dot(dir, delta);
			pos = pos + dir * proj;
		}
		
		int step = 0;
		while (StepRay(ref pos, dir, ref tile, ref step))
		{
			if (step > 128 || SteppedOutOfBounds(tile, dir))
			{
				break;
			}

			if (tile.IsInBounds())
			{
				float requiredDist = tile.y - pos.y;
				exact = pos + dir * (requiredDist / dir.y);

				if (exact.x >= tile.x && exact.x <= tile.x + 1 && exact.z >= tile.z && exact.z <= tile.z + 1)
				{
					// The cell below, whose terrain decides whether the current cell stands on
					// solid ground.
					TilePos floorTile = tile + TilePos.StepYNeg;
					if (Manager<PropManager>.Instance.LayerHidden(tile))
					{
						// A hidden cell is skipped unless top-layer picking is on, the cell is
						// exactly one level above the visible layer and its floor cell is not
						// hollow.
						if (tile.y != Manager<PropManager>.Instance.layer + 1 || !includeTopLayer ||
						    Manager<TerrainManager>.Instance.TileType(floorTile) == TerrainTileType.Hollow)
						{
							continue;
						}

						if (Manager<WaterManager>.Instance.WaterAt(tile))
						{
							return false;
						}
					}
					else
					{
						// Water under the ray ends the search with no result instead of passing
						// through to the terrain below.
						if (Manager<WaterManager>.Instance.WaterAt(tile))
						{
							return false;
						}

						TerrainTileType tT = Manager<TerrainManager>.Instance.TileType(tile);
						switch (tT)
						{
							// An empty or hollow cell counts at once when it holds a floor prop,
							// or a roof prop while roofs are visible. Otherwise the floor check
							// below decides.
							case TerrainTileType.Empty:
							case TerrainTileType.Hollow:
							{
								if(Manager<PropManager>.Instance.PropCategoryPresent(tile,
									       "Oct.Props.Categories.Floors"))
								{
									return true;
								}

								if (Manager<PropManager>.Instance.PropCategoryPresent(
									    tile, "Oct.Props.Categories.Roofs") && Manager<PropManager>.Instance.IsVisible("Roofs"))
								{
									return true;
								}
							}
								break;

							// A full cell means the ray hit a solid block's top, so the cell above
							// is returned. Tile (4,2,7) becomes (4,3,7) and exact rises by 1. The
							// result is false when that cell's layer is hidden.
							case TerrainTileType.Full:
								exact += Vector3.up;
								tile.y += 1;
								return !Manager<PropManager>.Instance.LayerHidden(tile);

							default:
							{
								// Any other tile type is a slope. It counts as solid only with
								// includeSlopes and otherwise is handled like an empty cell.
								if (!includeSlopes)
								{
									goto case TerrainTileType.Empty;
								}

								exact += Vector3.up;
								tile.y += 1;
								return !Manager<PropManager>.Instance.LayerHidden(tile);
							}
						}
					}

					// The cell counts as ground when the terrain below is full or hollow, or a
					// slope while includeSlopes is set.
					TerrainTileType type = Manager<TerrainManager>.Instance.TileType(floorTile);
					switch (type)
					{
						case TerrainTileType.Empty:
							break;
						case TerrainTileType.Full:
						case TerrainTileType.Hollow: 
						{
							return true;
						}
						default:
						{
							if (includeSlopes)
							{
								return true;
							}
						}
							break;
					}
					
					// The optional rule gets the last say on cells that the terrain checks
					// rejected. When it returns false, the walk continues.
					if (rule != null && rule.Invoke(tile))
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Returns the tile corner on the given level nearest to where the ray crosses it, chosen by
	/// quadrant. A crossing at fractions (0.7, 0.2) of tile (5, y, 3) gives corner (6, y, 3).
	/// </summary>
	public bool SelectCorner(ref CornerPos corner, int level)
	{
		Vector3 pos = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.nearClipPlane));
		Vector3 dir = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.farClipPlane)) - pos;
		dir.Normalize();
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Vector3 delta = Manager<CameraManager>.Instance.thirdPersonTarget.pos - pos;
			float proj = Vector3.Dot(dir, delta);
			pos = pos + dir * proj;
		}
		
		TilePos tile = TilePos.Zero;
		int step = 0;
		while (StepRay(ref pos, dir, ref tile, ref step))
		{
			if (step > 128 || SteppedOutOfBounds(tile, dir))
			{
				break;
			}

			if (tile.IsInBounds())
			{
				float requiredDist = tile.y - pos.y;
				Vector3 exact = pos + dir * (requiredDist / dir.y);

				if (exact.x >= tile.x && exact.x <= tile.x + 1 && exact.z >= tile.z && exact.z <= tile.z + 1 &&
					tile.y == level)
				{
					corner.x = tile.x;
					corner.y = tile.y;
					corner.z = tile.z;

					if (exact.x - tile.x < 0.5f)
					{
						if (exact.z - tile.z < 0.5f)
						{
							return true;
						}
						else
						{
							corner.z += 1;
							return true;
						}
					}
					else
					{
						if (exact.z - tile.z < 0.5f)
						{
							corner.x += 1;
							return true;
						}
						else
						{
							corner.x += 1;
							corner.z += 1;
							return true;
						}
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Stops the walk only when the tile is past ±128 in x or z, or ±16 in y, and the ray is still
	/// heading further out. A ray that is coming back inwards keeps walking.
	/// </summary>
	public bool SteppedOutOfBounds(TilePos tile, Vector3 dir)
	{
		if (tile.x <= -128 && dir.x < 0)
		{
			return true;
		}

		if (tile.x >= 128 && dir.x > 0)
		{
			return true;
		}

		if (tile.z <= -128 && dir.z < 0)
		{
			return true;
		}

		if (tile.z >= 128 && dir.z > 0)
		{
			return true;
		}

		if (tile.y <= -16 && dir.y < 0)
		{
			return true;
		}

		if (tile.y >= 16 && dir.y > 0)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Scores a point by its distance from the ray, removing only 97.5% of the along-ray part so
	/// that 2.5% of the depth remains and nearer points win otherwise-equal cases. A point 10 along
	/// the ray and 1 to the side keeps 0.25 along, so its score is √(1 + 0.0625), about 1.031.
	/// </summary>
	public float ScorePoint(Vector3 start, Vector3 dir, Vector3 point)
	{
		Vector3 delta = point - start;
		float dot = Vector3.Dot(delta, dir);
		delta -= dot * 0.975f * dir;
		return delta.magnitude;
	}

	/// <summary>
	/// Collects candidate corners along the mouse ray and returns the one with the lowest
	/// ScorePoint. Candidates are the corners of visible floor tiles, the navigation corners of
	/// walkable tiles, and, once the Layers gate is open, wall posts and the ends of tall walls
	/// near each tile.
	/// </summary>
	public bool SelectGroundCorner(ref CornerPos Corner)
	{
		Vector3 start;
		Vector3 dir;
		TilePos tile;
		int step;
		CornerPos newCorner;
		CornerPos bestPos;
		float bestScore;

		start = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.nearClipPlane));
		Vector3 pos = start;
		dir = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.farClipPlane)) - pos;
		dir.Normalize();
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Vector3 delta = Manager<CameraManager>.Instance.thirdPersonTarget.pos - pos;
			float proj = Vector3.Dot(dir, delta);
			pos = pos + dir * proj;
		}

		tile = TilePos.Zero;
		step = 0;
		newCorner = CornerPos.Invalid;
		bestPos = CornerPos.Invalid;
		bestScore = float.MaxValue;
		while (StepRay(ref pos, dir, ref tile, ref step))
		{
			if (step > 128 || SteppedOutOfBounds(tile, dir))
			{
				break;
			}

			if (tile.IsInBounds())
			{
				float requiredDist = tile.y - pos.y;
				Vector3 exact = pos + dir * (requiredDist / dir.y);

				// Each call writes the shared newCorner. The wall-post code below relies on this
				// when it adds 1 to newCorner.y to test the corner above the post.
				void TestCorner(Vector3 candidate)
				{
					newCorner = candidate;
					float score = ScorePoint(start, dir, newCorner);
					if (score < bestScore)
					{
						bestPos = newCorner;
						bestScore = score;
					}
				}

				if (exact.x >= tile.x && exact.x <= tile.x + 1 && exact.z >= tile.z && exact.z <= tile.z + 1)
				{
					if (!Manager<PropManager>.Instance.LayerHidden(tile))
					{
						TilePos navPos = Manager<PathingManager>.Instance.ResolveNavPos(tile, null, BlockingQuery.Pathing);
						// ResolveNavPos is taken with y lowered by one before the terrain corner
						// lookups use it.
						navPos.y -= 1;

						if (Manager<PropManager>.Instance.PropCategoryPresent(tile, "Oct.Props.Categories.Floors"))
						{
							newCorner.y = tile.y;
							for (int xi = 0; xi <= 1; xi++)
							{
								for (int zi = 0; zi <= 1; zi++)
								{
									newCorner.x = tile.x + xi;
									newCorner.z = tile.z + zi;
									float score = ScorePoint(start, dir, newCorner);
									if (score < bestScore)
									{
										bestPos = newCorner;
										bestScore = score;
									}
								}
							}

							// The first visible floor tile ends the walk after its four corners
							// are scored, so floors hide any candidates behind them.
							break;
						}
						else if (Manager<PathingManager>.Instance.IsWalkable(null, tile, BlockingQuery.Movement))
						{
							newCorner.y = tile.y;
							TestCorner(Manager<TerrainManager>.Instance.NegXNegZCorner(navPos));
							TestCorner(Manager<TerrainManager>.Instance.NegXPosZCorner(navPos));
							TestCorner(Manager<TerrainManager>.Instance.PosXNegZCorner(navPos));
							TestCorner(Manager<TerrainManager>.Instance.PosXPosZCorner(navPos));
						}

						if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Layers"))
						{
							// The predicate returns false for every prop and is used only for its
							// TestCorner calls, so it scores every placed, started or completed
							// prop in a visible layer.
							Manager<PropManager>.Instance.PropByPred((prop) =>
							{
								if (Manager<PropManager>.Instance.LayerHidden(prop.tilePos))
								{
									return false;
								}

								WallPostPropActor postProp = prop as WallPostPropActor;
								if (postProp != null)
								{
									TestCorner(postProp.corner);
									newCorner.y += 1;
									if (!Manager<PropManager>.Instance.LayerHidden(newCorner))
									{
										TestCorner(newCorner);
									}
								}
								else
								{
									WallPropActor wallProp = prop as WallPropActor;
									if (wallProp != null)
									{
										if (wallProp.IsShortWall())
										{
											return false;
										}

										// Only walls within one tile of the current cell in every
										// axis are scored. A positive yaw tests corners offset
										// along z, any other yaw corners offset along x, each at
										// the wall's base and, when not hidden, one level up.
										if (prop.tilePos.x >= tile.x - 1 && prop.tilePos.x <= tile.x + 1
										                                 && prop.tilePos.y >= tile.y - 1 &&
										                                 prop.tilePos.y <= tile.y + 1
										                                 && prop.tilePos.z >= tile.z - 1 &&
										                                 prop.tilePos.z <= tile.z + 1)
										{
											if (prop.rot.iyaw > 0)
											{
												newCorner.x = prop.tilePos.x + 0;
												newCorner.y = prop.tilePos.y + 0;
												newCorner.z = prop.tilePos.z + 0;
												TestCorner(newCorner);

												newCorner.x = prop.tilePos.x + 0;
												newCorner.y = prop.tilePos.y + 0;
												newCorner.z = prop.tilePos.z + 1;
												TestCorner(newCorner);

												newCorner.x = prop.tilePos.x + 0;
												newCorner.y = prop.tilePos.y + 1;
												newCorner.z = prop.tilePos.z + 0;
												if (!Manager<PropManager>.Instance.LayerHidden(newCorner))
												{
													TestCorner(newCorner);
												}

												newCorner.x = prop.tilePos.x + 0;
												newCorner.y = prop.tilePos.y + 1;
												newCorner.z = prop.tilePos.z + 1;
												if (!Manager<PropManager>.Instance.LayerHidden(newCorner))
												{
													TestCorner(newCorner);
												}
											}
											else
											{
												newCorner.x = prop.tilePos.x + 0;
												newCorner.y = prop.tilePos.y + 0;
												newCorner.z = prop.tilePos.z + 0;
												TestCorner(newCorner);

												newCorner.x = prop.tilePos.x + 1;
												newCorner.y = prop.tilePos.y + 0;
												newCorner.z = prop.tilePos.z + 0;
												TestCorner(newCorner);

												newCorner.x = prop.tilePos.x + 0;
												newCorner.y = prop.tilePos.y + 1;
												newCorner.z = prop.tilePos.z + 0;
												if (!Manager<PropManager>.Instance.LayerHidden(newCorner))
												{
													TestCorner(newCorner);
												}

												newCorner.x = prop.tilePos.x + 1;
												newCorner.y = prop.tilePos.y + 1;
												newCorner.z = prop.tilePos.z + 0;
												if (!Manager<PropManager>.Instance.LayerHidden(newCorner))
												{
													TestCorner(newCorner);
												}
											}
										}
									}
								}

								return false;
							}, PropState.PlacedStartedOrCompleted);
						}
					}
				}
			}
		}

		// CornerPos.Invalid remains only when no candidate was scored. Corner is left untouched in
		// that case.
		if (bestPos != CornerPos.Invalid)
		{
			Corner = bestPos;
			return true;
		}

		return false;
	}

	public delegate void CollectVisitor(TilePos tile, List<TilePos> hits);

	/// <summary>
	/// Clears hits and passes every in-bounds tile along the mouse ray to the visitor, which
	/// decides what to add. A ray that is level or pointing up yields nothing.
	/// </summary>
	public void CollectHits(CollectVisitor visitor, List<TilePos> hits)
	{
		hits.Clear();
		
		Vector3 pos = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.nearClipPlane));
		Vector3 dir = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.farClipPlane)) - pos;
		dir.Normalize();
		
		if (dir.y >= 0)
		{
			return;
		}
		
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Vector3 delta = Manager<CameraManager>.Instance.thirdPersonTarget.pos - pos;
			float proj = Vector3.Dot(dir, delta);
			pos = pos + dir * proj;
		}
		
		int step = 0;
		TilePos tile = TilePos.Zero;
		while (StepRay(ref pos, dir, ref tile, ref step))
		{
			if (step > 128 || SteppedOutOfBounds(tile, dir))
			{
				break;
			}

			if (tile.IsInBounds())
			{
				visitor(tile, hits);
			}
		}
	}

	/// <summary>
	/// Picks the wall slot nearest the mouse ray. It runs its own grid walk so that it knows which
	/// tile face the ray leaves through. Existing walls, terrain faces, spots above posts or tall
	/// walls, and buildable floor edges are scored with ScorePoint, and it returns false when
	/// nothing was scored.
	/// </summary>
	public bool SelectWall(ref WallPos wallPos, bool includeTerrain, bool includePotential)
	{
		// A cell is a buildable spot when it holds a floor prop, or when it is empty or hollow and
		// sits on full or hollow terrain.
		bool IsPotentialSpot(TilePos tile)
		{
			if (!tile.IsInBounds())
			{
				return false;
			}

			if (Manager<PropManager>.Instance.PropCategoryPresent(tile, "Oct.Props.Categories.Floors",
				PropState.PlacedStartedOrCompleted))
			{
				return true;
			}
			else
			{
				TilePos under = tile + TilePos.StepYNeg;
				if (!under.IsInBounds())
				{
					return false;
				}

				TerrainTileType ttT = Manager<TerrainManager>.Instance.TileType(tile);
				if (ttT == TerrainTileType.Empty || ttT == TerrainTileType.Hollow)
				{
					TerrainTileType ttUT = Manager<TerrainManager>.Instance.TileType(under);
					if (ttUT == TerrainTileType.Full || ttUT == TerrainTileType.Hollow)
					{
						return true;
					}
				}
			}

			return false;
		}

		Vector3 start;
		Vector3 dir;
		Vector3 pos;
		WallPos tile;
		float bestScore;
		int step;
		WallPos bestPos;

		start = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.nearClipPlane));
		pos = start;
		dir = CameraController.Instance.camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x,
			Input.mousePosition.y, CameraController.Instance.camera.farClipPlane)) - pos;
		dir.Normalize();
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Vector3 delta = Manager<CameraManager>.Instance.thirdPersonTarget.pos - pos;
			float proj = Vector3.Dot(dir, delta);
			pos = pos + dir * proj;
		}

		bestPos = WallPos.Invalid;
		bestScore = float.MaxValue;
		// The slot starts at its default value and keeps it until the first horizontal crossing.
		tile = default(WallPos);
		tile.tilePos = pos;
		step = 0;
		while (true)
		{
			Vector3 tileDist = new Vector3(dir.x > 0
					? tile.tilePos.x != pos.x ? (tile.tilePos.x + 1) - pos.x : 1
					: tile.tilePos.x != pos.x
						? tile.tilePos.x - pos.x
						: -1, dir.y > 0
					? tile.tilePos.y != pos.y ? (tile.tilePos.y + 1) - pos.y : 1
					: tile.tilePos.y != pos.y
						? tile.tilePos.y - pos.y
						: -1, dir.z > 0
					? tile.tilePos.z != pos.z ? (tile.tilePos.z + 1) - pos.z : 1
					: tile.tilePos.z != pos.z
						? tile.tilePos.z - pos.z
						: -1);
			Vector3 distSteps = new Vector3(dir.x != 0 ? tileDist.x / dir.x : float.MaxValue,
				dir.y != 0 ? tileDist.y / dir.y : float.MaxValue,
				dir.z != 0 ? tileDist.z / dir.z : float.MaxValue);

			// The step limit and bounds are checked before the tile is examined, so at most 128
			// tiles are scored.
			if (++step > 128 || SteppedOutOfBounds(tile.tilePos, dir))
			{
				break;
			}

			bool hidden = Manager<PropManager>.Instance.LayerHidden(tile.tilePos);

			// The slot is the face on the axis of the next crossing. When the next crossing is
			// vertical, the slot from the previous step is kept.
			if (distSteps.x <= distSteps.y)
			{
				if (distSteps.x <= distSteps.z)
				{
					if (dir.x > 0)
					{
						tile.slot = WallPos.WallSlot.PosX;
					}
					else
					{
						tile.slot = WallPos.WallSlot.NegX;
					}
				}
				else
				{
					if (dir.z > 0)
					{
						tile.slot = WallPos.WallSlot.PosZ;
					}
					else
					{
						tile.slot = WallPos.WallSlot.NegZ;
					}
				}
			}
			else
			{
				if (distSteps.z <= distSteps.y)
				{
					if (dir.z > 0)
					{
						tile.slot = WallPos.WallSlot.PosZ;
					}
					else
					{
						tile.slot = WallPos.WallSlot.NegZ;
					}
				}
			}

			if (Manager<PropManager>.Instance.LayerHidden(tile.tilePos))
			{
				hidden = true;
			}

			if (!hidden)
			{
				TerrainTileType type = Manager<TerrainManager>.Instance.TileType(tile.tilePos);
				// Water ends the walk, so no slot beyond it can be picked.
				if (Manager<WaterManager>.Instance.WaterAt(tile.tilePos))
				{
					break;
				}

				if (Manager<PropManager>.Instance.WallPresent(tile, WallTypes.All,
					PropState.PlacedStartedOrCompleted))
				{
					// Every candidate is scored at the slot's midpoint raised by 0.5, roughly the
					// middle of a wall face.
					float score = ScorePoint(start, dir, tile.pos + Vector3.up * 0.5f);
					if (score < bestScore)
					{
						bestPos = tile;
						bestScore = score;
					}
				}

				// The neighbouring cell across the chosen face.
				TilePos PosX = tile.tilePos;
				switch (tile.slot)
				{
					case WallPos.WallSlot.NegX:
						PosX.x -= 1;
						break;
					case WallPos.WallSlot.PosX:
						PosX.x += 1;
						break;
					case WallPos.WallSlot.NegZ:
						PosX.z -= 1;
						break;
					case WallPos.WallSlot.PosZ:
						PosX.z += 1;
						break;
				}

				// With includeTerrain, the face of a full terrain neighbour counts when the
				// current cell is empty or hollow.
				if (PosX.IsInBounds() && Manager<TerrainManager>.Instance.TileType(PosX) == TerrainTileType.Full)
				{
					if (includeTerrain)
					{
						if (Manager<TerrainManager>.Instance.IsEmptyOrHollow(tile.tilePos))
						{
							float score = ScorePoint(start, dir, tile.pos + Vector3.up * 0.5f);
							if (score < bestScore)
							{
								bestPos = tile;
								bestScore = score;
							}
						}
					}
				}

				if (includePotential)
				{
					if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Layers"))
					{
						// A slot above a wall post at either end, or above a tall wall, door or
						// doorway, is a place to stack a new wall.
						WallPos under = tile.ClampedAdd(TilePos.StepYNeg);
						if (Manager<PropManager>.Instance.WallPostAt(under.corner1) != null)
						{
							float score = ScorePoint(start, dir, tile.pos + Vector3.up * 0.5f);
							if (score < bestScore)
							{
								bestPos = tile;
								bestScore = score;
							}
						}
						else if (Manager<PropManager>.Instance.WallPostAt(under.corner2) != null)
						{
							float score = ScorePoint(start, dir, tile.pos + Vector3.up * 0.5f);
							if (score < bestScore)
							{
								bestPos = tile;
								bestScore = score;
							}
						}
						else if (Manager<PropManager>.Instance.WallPresent(under, WallTypes.TallAndDoorsAndDoorways,
							PropState.PlacedStartedOrCompleted))
						{
							float score = ScorePoint(start, dir, tile.pos + Vector3.up * 0.5f);
							if (score < bestScore)
							{
								bestPos = tile;
								bestScore = score;
							}
						}
					}

					if (IsPotentialSpot(tile.tilePos) || IsPotentialSpot(PosX))
					{
						// Buildable-spot scores are doubled so that existing walls and stack
						// points win at a similar distance.
						float score = ScorePoint(start, dir, tile.pos + Vector3.up * 0.5f) * 2;
						if (score < bestScore)
						{
							bestPos = tile;
							bestScore = score;
						}
					}
				}
			}

			// Advances exactly as StepRay does, reusing the ray lengths computed above.
			float delta;
			if (distSteps.x <= distSteps.y)
			{
				if (distSteps.x <= distSteps.z)
				{
					delta = distSteps.x;
					tile.tilePos.x += dir.x > 0 ? 1 : -1;
				}
				else
				{
					delta = distSteps.z;
					tile.tilePos.z += dir.z > 0 ? 1 : -1;
				}
			}
			else
			{
				if (distSteps.y <= distSteps.z)
				{
					delta = distSteps.y;
					tile.tilePos.y += dir.y > 0 ? 1 : -1;
				}
				else
				{
					delta = distSteps.z;
					tile.tilePos.z += dir.z > 0 ? 1 : -1;
				}
			}

			pos = pos + dir * delta;
		}

		wallPos = bestPos;
		return bestScore < float.MaxValue;
	}

	/// <summary>
	/// Single-value properties exist only when exactly one actor is selected. An existing entry is
	/// overwritten on each pass; outside seeding, an unknown name marks the selection dirty so that
	/// the next tick rebuilds the window with it.
	/// </summary>
	public void AddSelectedSingleIntProperty(string name, int value)
	{
		if (selected.Count == 1)
		{
			SingleIntSelectedProperty prop = GetSelectedProperty<SingleIntSelectedProperty>(name);
			if (prop != null)
			{
				prop.count = 1;
				prop.value = value;
				prop.order = propertyOrder++;
			}
			else
			{
				if (seedingProperties)
				{
					prop = new SingleIntSelectedProperty();
					prop.name = name;
					prop.count = 1;
					prop.value = value;
					prop.order = propertyOrder++;
					properties.Add(prop);
				}
				else
				{
					selectionDirty = true;
				}
			}
		}
	}

	public void AddSelectedSingleTextProperty(string name, string text)
	{
		if (selected.Count == 1)
		{
			SingleTextSelectedProperty prop = GetSelectedProperty<SingleTextSelectedProperty>(name);
			if (prop != null)
			{
				prop.count = 1;
				prop.text = text;
				prop.order = propertyOrder++;
			}
			else
			{
				if (seedingProperties)
				{
					prop = new SingleTextSelectedProperty();
					prop.name = name;
					prop.count = 1;
					prop.text = text;
					prop.order = propertyOrder++;
					properties.Add(prop);
				}
				else
				{
					selectionDirty = true;
				}
			}
		}
	}

	public void AddSelectedSingleSubjectProperty(string name, ISubject subject)
	{
		if (selected.Count == 1)
		{
			SingleSubjectSelectedProperty prop = GetSelectedProperty<SingleSubjectSelectedProperty>(name);
			if (prop != null)
			{
				prop.count = 1;
				prop.subject = subject;
				prop.order = propertyOrder++;
			}
			else
			{
				if (seedingProperties)
				{
					prop = new SingleSubjectSelectedProperty();
					prop.name = name;
					prop.count = 1;
					prop.subject = subject;
					prop.order = propertyOrder++;
					properties.Add(prop);
				}
				else
				{
					selectionDirty = true;
				}
			}
		}
	}

	/// <summary>
	/// Each call appends one more line. An entry keeps its first order across refresh passes unless
	/// that order is int.MaxValue, in which case it gets the next counter value.
	/// </summary>
	public void AddSelectedMultipleTextProperty(string name, string text)
	{
		if (selected.Count == 1)
		{
			MultipleTextSelectedProperty prop = GetSelectedProperty<MultipleTextSelectedProperty>(name);
			if (prop != null)
			{
				if (prop.order == int.MaxValue)
				{
					prop.order = propertyOrder++;
				}

				prop.count++;
				prop.values.Add(text);
			}
			else
			{
				if (seedingProperties)
				{
					prop = new MultipleTextSelectedProperty();
					prop.name = name;
					prop.order = propertyOrder++;
					prop.count = 1;
					prop.values.Add(text);
					properties.Add(prop);
				}
				else
				{
					selectionDirty = true;
				}
			}
		}
	}

	/// <summary>
	/// Works for any selection size and adds up the values from all actors. Three actors reporting
	/// 5, 7 and 0 give a count of 3 and a value of 12. approx is taken only from the first actor.
	/// </summary>
	public void AddSelectedSummedIntProperty(string name, int value, bool approx = false)
	{
		SummedIntSelectedProperty prop = GetSelectedProperty<SummedIntSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			prop.count++;
			prop.value += value;
		}
		else
		{
			if (seedingProperties)
			{
				prop = new SummedIntSelectedProperty();
				prop.name = name;
				prop.order = propertyOrder++;
				prop.approx = approx;
				prop.count = 1;
				prop.value = value;
				properties.Add(prop);
			}
			else
			{
				selectionDirty = true;
			}
		}
	}

	/// <summary>
	/// Adds up the values and combines the onChange handlers, so one slider change reaches every
	/// contributing actor. An unavailable actor is skipped, and when it is the first, the entry is
	/// created with count 0.
	/// </summary>
	public void AddSelectedSharedSliderProperty(string name, float value, Action<float> onChange, float min, float max, Func<float, bool, string> formatFunc = null, bool available = true)
	{
		SharedSliderSelectedProperty prop = GetSelectedProperty<SharedSliderSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			if (available)
			{
				prop.count++;
				prop.value += value;
				prop.onChange += onChange;
			}
			else
			{
				return;
			}
		}
		else
		{
			if (seedingProperties)
			{
				prop = new SharedSliderSelectedProperty();
				prop.name = name;
				prop.min = min;
				prop.max = max;
				prop.formatFunc = formatFunc;
				prop.order = propertyOrder++;
				if (available)
				{
					prop.count++;
					prop.value += value;
					prop.onChange += onChange;
				}

				properties.Add(prop);
			}
			else
			{
				selectionDirty = true;
			}
		}
	}

	/// <summary>
	/// toggled counts the actors that report true, out of count. Unlike the single and summed
	/// properties, an unknown name outside seeding is ignored and does not mark the selection
	/// dirty.
	/// </summary>
	public void AddSelectedSharedToggleProperty(string name, bool value, Action<bool> onToggle, bool available = true)
	{
		SharedToggleSelectedProperty prop = GetSelectedProperty<SharedToggleSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			if (available)
			{
				prop.count++;
				if (value)
				{
					prop.toggled++;
				}

				prop.onToggle += onToggle;
			}
			else
			{
				return;
			}
		}
		else
		{
			if (seedingProperties)
			{
				prop = new SharedToggleSelectedProperty();
				prop.name = name;
				prop.order = propertyOrder++;
				if (available)
				{
					prop.count++;
					if (value)
					{
						prop.toggled++;
					}

					prop.onToggle += onToggle;
				}

				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// Combines the onPress handlers of all available actors, so one press triggers each of them.
	/// </summary>
	public void AddSelectedSharedButtonProperty(string name, Action onPress, bool available = true)
	{
		SharedButtonSelectedProperty prop = GetSelectedProperty<SharedButtonSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			if (available)
			{
				prop.count++;
				prop.onPress += onPress;
			}
			else
			{
				return;
			}
		}
		else
		{
			if (seedingProperties)
			{
				prop = new SharedButtonSelectedProperty();
				prop.name = name;
				prop.order = propertyOrder++;
				if (available)
				{
					prop.count = 1;
					prop.onPress += onPress;
				}

				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// enabled is the AND over all actors, and differing values show as "Multiple". Values A, A, B
	/// give A, A, Multiple. Only the creating actor's onClick is kept.
	/// </summary>
	public void AddSelectedSharedChoiceProperty(string name, string value, Action onClick, bool enabled = true, bool available = true)
	{
		SharedChoiceSelectedProperty prop = GetSelectedProperty<SharedChoiceSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			if (available)
			{
				prop.enabled &= enabled;
				prop.count++;
				if (prop.count > 1)
				{
					if (value != prop.value)
					{
						prop.value = "Multiple";
					}
					else
					{
						prop.value = value;
					}
				}
				else
				{
					prop.value = value;
				}
			}
			else
			{
				return;
			}
		}
		else
		{
			if (seedingProperties)
			{
				prop = new SharedChoiceSelectedProperty();
				prop.name = name;
				prop.order = propertyOrder++;
				prop.enabled = true;
				if (available)
				{
					prop.enabled = enabled;
					prop.count = 1;
					prop.value = value;
					prop.onClick = onClick;
				}

				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// Mixed values show "Multiple" and disable cycling. Only the creating actor's click handlers
	/// are kept.
	/// </summary>
	public void AddSelectedSharedCycleProperty(string name, string value, Action onLeftClick, Action onRightClick, bool available = true)
	{
		SharedCycleSelectedProperty prop = GetSelectedProperty<SharedCycleSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			if (available)
			{
				prop.count++;
				if (prop.count > 1)
				{
					if (value != prop.value)
					{
						prop.value = "Multiple";
						prop.enabled = false;
					}
					else
					{
						prop.value = value;
						prop.enabled = true;
					}
				}
				else
				{
					prop.value = value;
					prop.enabled = true;
				}
			}
			else
			{
				return;
			}
		}
		else
		{
			if (seedingProperties)
			{
				prop = new SharedCycleSelectedProperty();
				prop.enabled = true;
				prop.name = name;
				prop.order = propertyOrder++;
				if (available)
				{
					prop.count = 1;
					prop.value = value;
					prop.onLeftClick = onLeftClick;
					prop.onRightClick = onRightClick;
				}

				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// A non-zero order overrides the counter, which lets command buttons keep a fixed position.
	/// The issue delegates are combined and the existing commands of all actors are collected; the
	/// icon-toggle settings used by SelectedCommand are set only at creation.
	/// </summary>
	public void AddSelectedSharedCommandProperty(string name, CommandGetOrIssueDelegate getOrIssue, Command existing, bool available = true, CommandType commandType = null, int order = 0, bool includeIconToggle = false, string iconToggleHotkey = null)
	{
		SharedCommandSelectedProperty prop = GetSelectedProperty<SharedCommandSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				if (order != 0)
				{
					prop.order = order;
				}
				else
				{
					prop.order = propertyOrder++;
				}
			}

			if (available)
			{
				prop.count++;
				if (getOrIssue != null)
				{
					prop.getOrIssue += getOrIssue;
				}
				if (existing != null)
				{
					prop.existing.Add(existing);
				}
			}
			else
			{
				return;
			}
		}
		else
		{
			if (seedingProperties)
			{
				prop = new SharedCommandSelectedProperty();
				prop.name = name;
				prop.commandType = commandType;
				prop.includeIconToggle = includeIconToggle;
				prop.iconToggleHotkey = iconToggleHotkey;
				if (order != 0)
				{
					prop.order = order;
				}
				else
				{
					prop.order = propertyOrder++;
				}
				if (available)
				{
					prop.count = 1;
					if (getOrIssue != null)
					{
						prop.getOrIssue += getOrIssue;
					}
					if (existing != null)
					{
						prop.existing.Add(existing);
					}
				}

				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// Mixed colours show as Color.clear. The palette comes only from the creating actor, while the
	/// onChange handlers of all actors are combined.
	/// </summary>
	public void AddSelectedSharedColorProperty(string name, UnityEngine.Color value, List<UnityEngine.Color> values,
		Action<UnityEngine.Color> onChange, bool available = true, int priority = 0)
	{
		SharedColorSelectedProperty prop = GetSelectedProperty<SharedColorSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			if (available)
			{
				prop.count++;
				prop.onChange += onChange;
				if (prop.count > 1)
				{
					if (value != prop.value)
					{
						prop.value = UnityEngine.Color.clear;
					}
					else
					{
						prop.value = value;
					}
				}
				else
				{
					prop.value = value;
				}
			}
			else
			{
				return;
			}
		}
		else
		{
			if (seedingProperties)
			{
				prop = new SharedColorSelectedProperty();
				prop.name = name;
				prop.order = propertyOrder++;
				prop.values = values;
				if (available)
				{
					prop.count = 1;
					prop.value = value;
					prop.onChange += onChange;
				}

				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// Exists only when exactly one actor is selected. The order used is always the counter value,
	/// and the press handler comes from the creating actor.
	/// </summary>
	public void AddSelectedSingleIconButtonProperty(string name, UnityEngine.Texture icon, Action onPress, bool available = true, int order = 0)
	{
		if (selected.Count == 1)
		{
			IconButtonSelectedProperty prop = GetSelectedProperty<IconButtonSelectedProperty>(name);
			if (prop != null)
			{
				if (prop.order == int.MaxValue)
				{
					prop.order = propertyOrder++;
				}

				if (available)
				{
					prop.count++;
				}
				else
				{
					return;
				}
			}
			else
			{
				if (seedingProperties)
				{
					prop = new IconButtonSelectedProperty();
					prop.name = name;
					prop.icon = icon;
					if (available)
					{
						prop.count = 1;
					}

					prop.order = order;
					prop.onPress = onPress;
					prop.order = propertyOrder++;
					properties.Add(prop);
				}
			}
		}
	}

	/// <summary>
	/// Shared across the selection, but only the creating actor's icon and press handler are kept;
	/// later actors only raise the count.
	/// </summary>
	public void AddSelectedSharedIconButtonProperty(string name, UnityEngine.Texture icon, Action onPress, bool available = true, int order = 0)
	{
		IconButtonSelectedProperty prop = GetSelectedProperty<IconButtonSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			if (available)
			{
				prop.count++;
			}
			else
			{
				return;
			}
		}
		else
		{
			if (seedingProperties)
			{
				prop = new IconButtonSelectedProperty();
				prop.name = name;
				prop.icon = icon;
				if (available)
				{
					prop.count = 1;
				}

				prop.order = order;
				prop.onPress = onPress;
				prop.order = propertyOrder++;
				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// toggled counts the actors that report true. The icon, press handler and hotkey come from the
	/// creating actor.
	/// </summary>
	public void AddSelectedSharedIconToggleProperty(string name, UnityEngine.Texture icon, Action onPress, bool value = false, bool available = true, string hotkey = null)
	{
		IconToggleSelectedProperty prop = GetSelectedProperty<IconToggleSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			if (available)
			{
				prop.count++;
				if (value)
				{
					prop.toggled++;
				}
			}
			else
			{
				return;
			}
		}
		else
		{
			if (seedingProperties)
			{
				prop = new IconToggleSelectedProperty();
				prop.name = name;
				prop.order = propertyOrder++;
				prop.icon = icon;
				if (available)
				{
					prop.count = 1;
					if (value)
					{
						prop.toggled++;
					}
				}

				prop.onPress = onPress;
				prop.hotkey = hotkey;
				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// The add and update callbacks come from the creating actor; later actors only raise the
	/// count.
	/// </summary>
	public void AddCustomSelectedProperty(string name, Action<UIWindowBehavior> add, Action<UIWindowBehavior> update)
	{
		CustomSelectedProperty prop = GetSelectedProperty<CustomSelectedProperty>(name);
		if (prop != null)
		{
			if (prop.order == int.MaxValue)
			{
				prop.order = propertyOrder++;
			}

			prop.count++;
		}
		else
		{
			if (seedingProperties)
			{
				prop = new CustomSelectedProperty();
				prop.name = name;
				prop.order = propertyOrder++;
				prop.add = add;
				prop.update = update;
				prop.count = 1;
				properties.Add(prop);
			}
		}
	}

	/// <summary>
	/// Drops all property entries and the old window, then builds a new window for the current
	/// selection. Nothing is shown for an empty selection or in third-person view without a cursor.
	/// </summary>
	public void BuildSelectedDetails()
	{
		properties.Clear();
		propertyOrder = 0;

		if (uiWindow)
		{
			bool destroyWindow = true;
			// A window whose contents report Persistent is hidden and detached instead of
			// destroyed, so its contents live on after it leaves the container.
			if (uiWindow.contents != null && uiWindow.contents.Persistent())
			{
				uiWindow.SetActive(false);
				destroyWindow = false;
			}

			// Detaching first takes the window out of the container at once. Destroy only acts at
			// the end of the frame.
			uiWindow.transform.SetParent(null, false);
			if (destroyWindow)
			{
				UnityEngine.Object.Destroy(uiWindow.gameObject);
			}

			uiWindow = null;
		}

		while (uiWindowContainer.transform.childCount > 0)
		{
			Transform child = uiWindowContainer.transform.GetChild(0);
			// The loop relies on detaching to lower childCount right away. Destroy alone would
			// leave the child in place until the end of the frame and the loop would never end.
			child.SetParent(null, false);
			UnityEngine.Object.Destroy(child.gameObject);
		}

		bool showDetails = true;
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor)
		{
			showDetails = false;
		}

		if (showDetails && selected.Count > 0)
		{
			UIElementBaseBehavior parent;
			if (propertiesInFront <= 0)
			{
				parent = uiWindowContainer;
			}
			else
			{
				parent = ManagerBehavior.Instance.frontBottomLeft;
			}

			// The first actor can provide its own window. When it returns null, the generic window
			// is built instead.
			if (selected[0].actor.UseCustomPropertiesWindow())
			{
				uiWindow = selected[0].actor.ShowCustomPropertiesWindow(parent);
				if (uiWindow != null)
				{
					uiWindow.SetAsFirst();
				}
			}

			if (uiWindow == null)
			{
				uiWindow = Manager<UIManager>.Instance.AddWindow(parent);
				uiWindow.SetAsFirst();

				string title;
				if (selected.Count > 1)
				{
					// Several actors show as the multiselect name with a count, for example "name
					// x3". A single actor shows its own name.
					title = selected[0].actor.GetMultiselectName() + " x" + selected.Count;
				}
				else
				{
					title = selected[0].actor.GetName();
				}

				Manager<UIManager>.Instance.AddLabel(uiWindow, title)
					.SetFontStyle(FontStyles.Bold)
					.SetAutoSize(true, 16, 22)
					.SetAlignment(TextAlignmentOptions.Center)
					.SetFontColor(ManagerBehavior.Instance.titleTextColor)
					.SetHeight(27)
					.SizeWidthToContent();

				AddGenericPropertyUI(uiWindow);
			}
		}
	}

	/// <summary>
	/// The seeding pass: every selected actor reports its properties, and entries that share a name
	/// and type merge. The entries are then sorted by type order and then by call order, and each
	/// one adds its UI to parent.
	/// </summary>
	public void AddGenericPropertyUI(UIElementBehavior parent)
	{
		// Must be reset to false after the visitors run, otherwise later refresh passes could add
		// entries that have no UI.
		seedingProperties = true;
		for (int ii = 0; ii < selected.Count; ii++)
		{
			selected[ii].actor.VisitProperties(genericPropertyDisplayVisitor);
		}

		seedingProperties = false;

		properties.Sort((a, b) =>
		{
			return a.typeOrder.CompareTo(b.typeOrder) * 2 + a.order.CompareTo(b.order);
		});

		foreach (SelectedProperty prop in properties)
		{
			prop.AddUI(parent);
		}
	}

	/// <summary>
	/// Updates the existing window without rebuilding it. Counts are reset, the same visitors run
	/// with seeding off so that only existing entries change, and entries that have UI redraw it.
	/// Skipped while the game is resetting.
	/// </summary>
	public void RefreshSelectedDetails()
	{
		if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Reseting)
		{
			return;
		}

		if (uiWindow != null)
		{
			if (properties.Count > 0)
			{
				foreach (SelectedProperty prop in properties)
				{
					prop.ResetCounts();
				}

				propertyOrder = 0;
				for (int ii = 0; ii < selected.Count; ii++)
				{
					// Actors that no longer have an actor object are skipped during the refresh
					// instead of being removed from the selection.
					if (selected[ii].actor != null)
					{
						selected[ii].actor.VisitProperties(genericPropertyDisplayVisitor);
					}
				}

				foreach (SelectedProperty prop in properties)
				{
					if (prop.HasUI())
					{
						prop.UpdateUI();
					}
				}
			}

			if (uiWindow.isActiveAndEnabled)
			{
				uiWindow.RefreshContents();
			}
		}
	}

	/// <summary>
	/// Deselects every actor, cancels ability targeting and marks the window for rebuild. Passing
	/// false keeps the click-cycling history, which Select relies on when it replaces the selection
	/// during cycling.
	/// </summary>
	public void ClearSelection(bool clearPrevSel = true)
	{
		if (clearPrevSel)
		{
			prevSelPos = TilePos.Invalid;
			prevSel.Clear();
			rotateSelectionTo = null;
		}

		// Walks backwards so that removing entries never shifts an entry that has not been visited
		// yet.
		for (int ii = selected.Count - 1; ii >= 0; ii--)
		{
			ActorBehavior beh = selected[ii];
			selected.Remove(beh);
			CameraController.Instance.selectedOverlay.RemoveBehavior(beh);
			beh.RefreshUI();
			beh.Deselected();
		}

		Manager<AbilityManager>.Instance.CancelTargeting();
		selectionDirty = true;
	}

	/// <summary>
	/// Does nothing when the behaviour is not selected, so the overlay and the deselect callback
	/// run at most once.
	/// </summary>
	public void DeSelect(ActorBehavior beh)
	{
		if (selected.Remove(beh))
		{
			CameraController.Instance.selectedOverlay.RemoveBehavior(beh);
			beh.RefreshUI();
			beh.Deselected();
			selectionDirty = true;
		}
	}

	public void MarkSelectionDirty()
	{
		selectionDirty = true;
	}

	/// <summary>
	/// Adds every registered actor of exactly this runtime type, so subclasses do not match, that
	/// lies within 50 units of the camera pivot and inside the viewport.
	/// </summary>
	public void SelectAllVisible(Type type)
	{
		foreach (ActorBehavior beh in behaviors)
		{
			if (beh.CanSelect(null) && beh.GetType() == type)
			{
				Vector3 delta = CameraController.Instance.transform.parent.position - beh.transform.position;
				if (delta.magnitude <= 50f)
				{
					Vector3 viewportCoord = CameraController.Instance.camera.WorldToViewportPoint(beh.transform.position);
					if (viewportCoord.x >= 0 && viewportCoord.x <= 1 && viewportCoord.y >= 0 && viewportCoord.y <= 1)
					{
						Select(beh.Select(), true, false);
					}
				}
			}
		}

		selectionDirty = true;
	}

	/// <summary>
	/// Ignores null and actorless behaviours. In add mode it rejects duplicates and actors that
	/// cannot join the first selected one; otherwise it replaces the selection, except when
	/// newSelection is already the sole selected actor, in which case Selected is not fired again.
	/// </summary>
	public void Select(ActorBehavior newSelection, bool addToSelection = false, bool refreshDetails = true, bool clearPrevSel = true)
	{
		if (newSelection == null)
		{
			return;
		}

		if (newSelection.actor == null)
		{
			return;
		}

		if (addToSelection)
		{
			if (selected.Count > 0 && !newSelection.actor.CanAddToSelection(selected[0].actor))
			{
				return;
			}

			if (selected.Contains(newSelection))
			{
				return;
			}

			selected.Add(newSelection);
			CameraController.Instance.selectedOverlay.AddBehavior(newSelection);
			newSelection.RefreshUI();
		}
		else
		{
			if (selected.Count == 1 && selected[0] == newSelection)
			{
				return;
			}

			ClearSelection(clearPrevSel);
			selected.Add(newSelection);
			CameraController.Instance.selectedOverlay.AddBehavior(newSelection);
			newSelection.RefreshUI();
		}

		newSelection.Selected();
		// Opening a selection closes the active tools, except while the research tree or the
		// belongings list is showing.
		if (Manager<ResearchManager>.Instance.researchTree == null
		    && Manager<BelongingsManager>.Instance.belongingsList == null)
		{
			Manager<ToolsManager>.Instance.DeactivateAll();
		}

		// Callers that add many actors in a loop pass false and set selectionDirty once
		// afterwards.
		if (refreshDetails)
		{
			selectionDirty = true;
		}
	}

	public void AddContextualInteraction(ContextualInteraction interaction)
	{
		contextualInteractions.Add(interaction);
	}

	public void VisitContextualInteractions(ContextualInteractionVisitor visitor)
	{
		foreach (ContextualInteraction interaction in contextualInteractions)
		{
			visitor(interaction);
		}
	}

	public void AddContextualFunction(ContextualFunction function)
	{
		contextualFunctions.Add(function);
	}

	public void VisitContextualFunctions(ContextualFunctionVisitor visitor)
	{
		foreach (ContextualFunction function in contextualFunctions)
		{
			visitor(function);
		}
	}

	/// <summary>
	/// Plays the notice sound and shows the text until length seconds of real time have passed. A
	/// newer notice replaces the text and restarts the timeout.
	/// </summary>
	public void DisplayNotice(string notice, float length = 1.0f)
	{
		Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.@global.GetHandle("Notice"), 1f);
		noticeLabel.SetText(notice);
		noticeTimeout = Time.realtimeSinceStartup + length;
	}

	/// <summary>
	/// True when the last handled tick found blocking UI under the pointer.
	/// </summary>
	[field: OctSaveIgnoreField]
	public bool overUI { get; private set; }
	[field: OctSaveIgnoreField]
	public bool marquee { get; private set; }
	/// <summary>
	/// True from a left-button press that selection could handle until that click or drag is
	/// resolved.
	/// </summary>
	[OctSaveIgnoreField]
	private bool selecting;
	[field: OctSaveIgnoreField]
	public Vector3 marqueeFrom { get; private set; }
	[field: OctSaveIgnoreField]
	public Vector3 marqueeTo { get; private set; }
	/// <summary>
	/// While this is non-null, Tick skips all input handling.
	/// </summary>
	[field: OctSaveIgnoreField]
	public UIWindowBehavior marqueePopup { get; private set; }

	/// <summary>
	/// Registered on the popup's onClose. It ends the marquee and lets Tick handle input again.
	/// </summary>
	private void ClearMarqueePopup()
	{
		marquee = false;
		selecting = false;
		marqueePopup = null;
	}

	/// <summary>
	/// Only destroys the popup window. The marquee state is reset by ClearMarqueePopup, which is
	/// registered on the window's onClose.
	/// </summary>
	public void CancelMarqueePopup()
	{
		if (marqueePopup != null)
		{
			UnityEngine.Object.Destroy(marqueePopup.gameObject);
		}
	}
}
