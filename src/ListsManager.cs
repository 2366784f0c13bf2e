/*
 * Registers list types as they are built and, at initialization, lays out a column of icon tab
 * buttons beside a container for a single open list window. Clicking a tab opens that list, or
 * closes it if it is already open, and switching destroys the old window. Flow gates show or hide
 * tabs. Paired push and pop calls move the window container into a front layer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ListType : OctDatGlobal {
	public string name;
	public string gate;
	public string activatedTipAction;
	public string key;
	public Texture icon;
	public Type windowContents;
	public bool windowTransparent;

	public UIIconButtonBehavior button;

	public ListType(OctDatGlobalInitializer initializer) : base(initializer) {
		if (!initializer.forDefaults) {
			// Instances made for defaults are not registered, so they never get a tab.
			Manager<ListsManager>.Instance.AddListType(this);
		}
	}
}

public class VisitorListType : ListType {
	public bool canTrade { get; private set; } = true;

	public void SetCanTrade(bool canTrade) {
		this.canTrade = canTrade;

		// Only the list that is showing has a window, so contents are rebuilt only in that case.
		if (Manager<ListsManager>.Instance.currentList == this && Manager<ListsManager>.Instance.listWindow != null) {
			Manager<ListsManager>.Instance.listWindow.RefreshContents();
		}
	}

	public VisitorListType(OctDatGlobalInitializer initializer) : base(initializer) {
	}
}

public class ListsManager : Manager<ListsManager> {
	[OctSaveIgnoreField]
	public List<ListType> lists = new List<ListType>();

	UILayoutBehavior listHoriz;
	[field: OctSaveIgnoreField]
	public ListType currentList { get; private set; }
	UILayoutBehavior listContainer;
	UILayoutBehavior listButtonsContainer;
	public UIWindowBehavior listWindow { get; private set; }

	[OctSaveIgnoreField]
	int listInFront;

	public void AddListType(ListType list) {
		this.lists.Add(list);
	}
	public ListType GetListType(string id) {
		foreach(var type in lists) {
			if (type.id == id) {
				return type;
			}
		}
		return null;
	}

	/// <summary>
	/// Nested requests are counted, and the container is reparented only on the 0-to-1 and 1-to-0
	/// transitions, so every push needs a matching pop.
	/// </summary>
	public void PushListInFront() {
		if (++this.listInFront == 1) {
			listContainer.transform.SetParent(ManagerBehavior.Instance.frontUpperLeft.transform);
		}
	}
	public void PopListInFront() {
		if (--this.listInFront == 0) {
			listContainer.transform.SetParent(listHoriz.transform);
		}
	}

	public void SetList(ListType list) {
		// Setting the same list again does nothing, and passing null just closes the window.
		if (list != currentList) {
			if (currentList != null) {
				currentList.button.SetActivated(false);
				GameObject.Destroy(listWindow.gameObject);
			}

			currentList = list;

			if (currentList != null) {
				listWindow = Manager<UIManager>.Instance.AddWindow(listContainer);
				listWindow.SetBlockWorldClick(false);
				listWindow.SetSprite(ListUIAssets.Instance.listBackground);
				listWindow.SetColor(Color.white);
				listWindow.InstanceContents(list.windowContents);

				currentList.button.SetActivated(true);
			}
		}
	}

	void ShowList(ListType list, bool show) {
		list.button.SetActive(show);
		// A newly shown tab opens its list only when no list is open yet.
		if (list.button.active) {
			if (currentList == null) {
				this.SetList(list);
			}
		} else {
			if (currentList == list) {
				// Hide window
				this.SetList(null);

				// Falls back to the first still-visible tab in registration order, if there is
				// one.
				foreach(var type in lists) {
					if (type.button.active) {
						this.SetList(type);
						break;
					}
				}
			}
		}
	}

	public void SetListsVisible(bool visible) {
		listHoriz.SetActive(visible);
	}

	void ListClicked() {
		var list = UIElementBehavior.current.obj as ListType;
		if (list != null) {
			if (currentList == list) {
				this.SetList(null);
			} else {
				this.SetList(list);

				if (list.activatedTipAction != null) {
					Manager<TipsManager>.Instance.PerformedAction(list.activatedTipAction);
				}
			}
		}
	}

	public override void BeginInitialization () {
		base.BeginInitialization ();

		listHoriz = Manager<UIManager>.Instance.AddHorizontalGroup (ManagerBehavior.Instance.upperLeft).SetSpacing(4);
		listButtonsContainer = Manager<UIManager>.Instance.AddVerticalGroup(listHoriz).SetSpacing(4);
		listContainer = Manager<UIManager>.Instance.AddVerticalGroup(listHoriz);

		foreach(var list in lists) {
			// Buttons are created only here, so each ListType.button stays null until
			// initialization, and SetList and ShowList rely on it being set.
			list.button = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(listButtonsContainer, this.ListClicked)
				.SetIcon(list.icon)
				.SetButton(ListUIAssets.Instance.tabBackground)
				.SizeButtonToTexture(1)
				.SetObject(list)
				.SetTooltipProvider((popup) => TextTooltipWindowContents.InstanceTooltip(popup, list.name));

			if (list.key != null) {
				list.button.SetGlobalKey(list.key);
			}

			if (list.gate != null) {
				Manager<FlowManager>.Instance.AddGate(list.gate, (value) => this.ShowList(list, value));
			}
		}
	}

}
