/*
 * Shows a fixed number of display slots over a larger list of entries: callers give the entry
 * count, a filter that hides entries, and callbacks that fill a slot with an entry or leave it
 * blank. scrollIndex is the entry in the first slot, or in the last slot when the list runs bottom
 * to top. The wheel, ScrollUp, ScrollDown and dragging the scrollbar move scrollIndex; Refresh
 * then clamps it, works out whether the view can move either way, calls a callback for each slot
 * and recolours the arrows and handle. In the auto-scroll directions autoScroll keeps the view on
 * the last entry until the user scrolls away.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIVerticalScrollList : UILayoutBehavior {

	public enum Direction {
		TopToBottom, TopToBottomAutoScrollDown, BottomToTopAutoScrollDown
	}

	public Image upArrow;
	public Image downArrow;
	public Image scrollHandle;
	public LayoutElement arrowContainer;
	public Image arrowHover;
	public Image scrollCast;	
	/// <summary>
	/// Set when the scrollbar had no height yet; Update calls PositionScrollTick again until layout
	/// gives it one.
	/// </summary>
	private bool needToPositionScrollbarTick = false;

	public UIVerticalScrollListScrollbarBehavior scrollbar;

	private Direction direction = Direction.TopToBottom;
	private bool rightAlign;
	/// <summary>
	/// Slot count, displayRows times displaysPerRow; displaysPerRow alone sets how many entries one
	/// scroll step moves.
	/// </summary>
	private int displays = 0;
	private int displayRows = 0;
	private int displaysPerRow = 1;
	private int entries = 0;
	/// <summary>
	/// When set, the arrows and handle are hidden and take no raycasts unless the list can scroll.
	/// </summary>
	private bool jitScrollbars = false;
	private bool leftArrows = false;
	/// <summary>
	/// While true, Refresh moves scrollIndex to the last entry; scrolling away clears it and
	/// reaching the end sets it again in the auto-scroll directions.
	/// </summary>
	private bool autoScroll = true;
	private bool canScrollUp;
	private bool canScrollDown;
	private bool hoveringScrollbar;

	/// <summary>
	/// Returns true for entries to skip; null shows every entry.
	/// </summary>
	private UIVerticalScrollListEntryFilter entryFilter;
	/// <summary>
	/// Called with a slot index and an entry index for each filled slot.
	/// </summary>
	private UIVerticalScrollListEntryDisplayCallback displayEntry;
	/// <summary>
	/// Called with a slot index for each slot left empty.
	/// </summary>
	private UIVerticalScrollListBlankDisplayCallback displayBlank;

	/// <summary>
	/// Becomes -1 when there are no entries and the view sits at the end.
	/// </summary>
	public int scrollIndex { get; private set; } = 0;

	public void SetHoveringScrollBar(bool hoveringScrollbar) {
		this.hoveringScrollbar = hoveringScrollbar;
	}

	public UIVerticalScrollList SetDisplays(int displayRows, int displaysPerRow = 1) {
		this.displayRows = displayRows;
		this.displaysPerRow = displaysPerRow;
		displays = displayRows * displaysPerRow;
		return this;
	}

	public UIVerticalScrollList SetEntries(int entries) {		
		// Redraws at once, so the slot count and both display callbacks must be set before this
		// call.
		Refresh(entries);
		return this;
	}

	public UIVerticalScrollList SetJitScrollbars(bool jitScrollbars) {
		this.jitScrollbars = jitScrollbars;
		arrowContainer.enabled = !jitScrollbars;
		arrowHover.raycastTarget = !jitScrollbars;
		return this;
	}

	public UIVerticalScrollList SetArrowsLeft(bool leftArrows) {
		this.leftArrows = leftArrows;
		if (leftArrows) {
			// As first sibling the arrow column comes before the list in the layout group.
			arrowContainer.GetComponent<RectTransform>().SetAsFirstSibling();
			scrollbar.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 16);
			upArrow.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 16);
			scrollHandle.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 16);
			downArrow.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 16);
		} else {
			arrowContainer.GetComponent<RectTransform>().SetAsLastSibling();
			scrollbar.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Right, 0, 16);
			upArrow.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Right, 0, 16);
			scrollHandle.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 16);
			downArrow.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Right, 0, 16);
		}
		return this;
	}

	public UIVerticalScrollList SetDirection(Direction direction) {
		this.direction = direction;
		// Only plain TopToBottom starts without auto-scroll; Reset then places the index at the
		// start or the end to match.
		autoScroll = direction != Direction.TopToBottom;
		Reset();
		return this;
	}

	public UIVerticalScrollList SetRightAlign(bool rightAlign) {
		this.rightAlign = rightAlign;
		// Anchors upper right or upper left according to the rightAlign argument.
		GetComponent<HorizontalOrVerticalLayoutGroup>().childAlignment = rightAlign ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
		return this;
	}

	public UIVerticalScrollList SetEntryFilter(UIVerticalScrollListEntryFilter entryFilter) {
		this.entryFilter = entryFilter;
		return this;
	}

	public UIVerticalScrollList SetEntryDisplayCallback(UIVerticalScrollListEntryDisplayCallback displayEntry) {
		this.displayEntry = displayEntry;
		return this;
	} 

	public UIVerticalScrollList SetBlankDisplayCallback(UIVerticalScrollListBlankDisplayCallback displayBlank) {
		this.displayBlank = displayBlank;
		return this;
	}
	
	public override UIElementBehavior SetRaycastTarget(bool enabled) {
		base.SetRaycastTarget(enabled);
		scrollCast.raycastTarget = enabled;
		return this;
	}

	protected override void Awake() {
		base.Awake();
		// Arrows and handle stay invisible until Refresh or Update colours them.
		upArrow.color = Color.clear;
		scrollHandle.color = Color.clear;
		downArrow.color = Color.clear;
		scrollbar.AddBeginDragHandler(BeginScroll);
		scrollbar.AddOnDragHandler(Scroll);
		scrollbar.AddEndDragHandler(EndScroll);	}

	protected override void OnEnable() {
		base.OnEnable();
		upArrow.gameObject.SetActive(true);
		scrollHandle.gameObject.SetActive(true);
		downArrow.gameObject.SetActive(true);
		arrowContainer.gameObject.SetActive(true);
		arrowHover.gameObject.SetActive(true);
	}

	protected override void OnDisable() {
		base.OnDisable();
		upArrow.gameObject.SetActive(false);
		scrollHandle.gameObject.SetActive(false);
		downArrow.gameObject.SetActive(false);
		arrowContainer.gameObject.SetActive(false);
		arrowHover.gameObject.SetActive(false);
	}

	public override UIElementBehavior SetWidth(float width) {
		return this;
	}

	public override UIElementBehavior SetAnchoredPosition(Vector3 position) {
		(transform.parent as RectTransform).anchoredPosition = position;
		return this;
	}

	public override UIElementBehavior SetAnchoredPositionWithAnchors(Vector3 position, Vector2 anchorMin, Vector2 anchorMax) {
		var rt = transform.parent as RectTransform;
		rt.anchoredPosition = position;
		rt.anchorMin = anchorMin;
		rt.anchorMax = anchorMax;
		return this;
	}

	public override UIElementBehavior SetPivot(Vector2 pivot) {
		(transform.parent as RectTransform).pivot = pivot;
		return this;
	}

	public void Reset() {
		// Not redrawn until the next Refresh; uses the entry count Refresh last stored.
		scrollIndex = direction == Direction.TopToBottom ? 0 : entries - 1;
	}

	public bool ScrollUp() {
		// Returns false without moving when the last Refresh found nothing above; callers redraw
		// only on true.
		if (!canScrollUp) { return false; }
		if (direction == Direction.BottomToTopAutoScrollDown) {
			int newScrollIndex = scrollIndex;
			int rowsLeft = displaysPerRow;
			// scrollIndex counts as the first unfiltered entry, so the (displaysPerRow+1)th
			// unfiltered entry at or below it becomes the new index; with one per row and no
			// filter, 10 goes to 9. If too few exist the index stays put.
			for (int i = scrollIndex; i >= 0; i--) {
				if (entryFilter == null || !entryFilter(i)) {
					rowsLeft -= 1;
					if (rowsLeft < 0) { newScrollIndex = i; break; }
				}
			}
			scrollIndex = newScrollIndex;
			autoScroll = false;
			return true;
	    }
		if (direction == Direction.TopToBottomAutoScrollDown) {
			int rowsLeft = displaysPerRow;
			// Steps back displaysPerRow unfiltered entries from just above scrollIndex; e.g. 12
			// goes to 10 with two per row and no filter.
			int i = scrollIndex - 1;
			for (; i >=0 && rowsLeft > 0; i--) {
				if (entryFilter == null || !entryFilter(i)) {
					scrollIndex = i;
					rowsLeft -= 1;
					if (rowsLeft == 0) { break; }
				}
			}
			// When the loop breaks, i still equals the new index, so the check below starts just
			// past it.
			autoScroll = true;
			// check if we are scrolling all the way down
			for (i++; i < entries; i++) {
				if (entryFilter == null || !entryFilter(i)) {
					autoScroll = false;
					break;
				}
			}
			return true;
		}
		// Plain TopToBottom: same backward step, and scrolling up always ends auto-scroll.
		int rowsLeft2 = displaysPerRow;
		for (int i = scrollIndex - 1; i >= 0 && rowsLeft2 > 0; i--) {
			if (entryFilter == null || !entryFilter(i)) {
				scrollIndex = i;
				rowsLeft2 -= 1;
				if (rowsLeft2 == 0) { break; }
			}
		}
		autoScroll = false;
		return true;
	}

	public bool ScrollDown() {
		if (!canScrollDown) { return false; }
		if (direction == Direction.BottomToTopAutoScrollDown) {
			// Forward counterpart of the bottom-to-top step up: with one per row and no filter, 9
			// goes to 10.
			int rowsLeft = displaysPerRow;
			int newScrollIndex = scrollIndex;
			int i = scrollIndex;
			for (; i < entries; i++) {
				if (entryFilter == null || !entryFilter(i)) {
					rowsLeft -= 1;
					if (rowsLeft < 0) { newScrollIndex = i; break; }
				}
			}
			scrollIndex = newScrollIndex;
			autoScroll = true;
			// check if we are scrolling all the way down
			for (i++; i < entries; i++) {
				if (entryFilter == null || !entryFilter(i)) {
					autoScroll = false;
					break;
				}
			}
			return true;
		}

		if (direction == Direction.TopToBottomAutoScrollDown) {
			int rowsLeft = displaysPerRow;
			int i = scrollIndex;
			for (; i < entries; i++) {
				if (entryFilter == null || !entryFilter(i)) {
					rowsLeft -= 1;
					if (rowsLeft < 0) {
						scrollIndex = i;
						break;
					}
				}
			}
			autoScroll = true;
			// autoScroll clears only if at least displays unfiltered entries lie beyond the new
			// index, so a full final page counts as the bottom.
			int visible = displays - 1;
			for (i++; i < entries; i++) {
				if (entryFilter == null || !entryFilter(i)) {
					visible -= 1;
					if (visible < 0) {
						autoScroll = false;
						break;
					}
				}
			}
			return true;
		}

		// Moves forward by displaysPerRow unfiltered entries; if fewer follow, the index does not
		// change.
		int rowsLeft2 = displaysPerRow;
		for (int i = scrollIndex; i < entries; i++) {
			if (entryFilter == null || !entryFilter(i)) {
				rowsLeft2 -= 1;
				if (rowsLeft2 < 0) {
					scrollIndex = i;
					break;
				}
			}
		}
		autoScroll = false;
		return true;
	}

	private void BeginScroll() {
	}

	private void Scroll(PointerEventData eventData) {		
		var oldScrollIndex = scrollIndex;
		// The 16-unit ends of the track are left out, so ratio 0 is the top and 1 the bottom; e.g.
		// a track from y 0 to 232 with the pointer at y 116 gives 1 - (116 - 16) / 200 = 0.5.
		var rt = scrollbar.GetComponent<RectTransform>().rect;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(scrollbar.GetComponent<RectTransform>(), eventData.position, null, out var localMousePosition);
		var ratio = 1f - Mathf.Clamp((localMousePosition.y - (rt.min.y + 16f)) / (rt.max.y - rt.min.y - 32f), 0f, 1f);
		scrollIndex = RatioToIndex(ratio);
		// Searches outward from the mapped index, testing i entries after before i entries before,
		// so the nearest unfiltered entry wins and a tie goes to the higher index.
		for (int i = 0; i < entries; i++) {
			if (scrollIndex + i < entries && (entryFilter == null || !entryFilter(scrollIndex + i))) {
				scrollIndex += i;
				break;
			}
			if (scrollIndex - i >= 0 && (entryFilter == null || !entryFilter(scrollIndex - i))) {
				scrollIndex -= i;
				break;
			}
		}
		// autoScroll is cleared first so Refresh keeps the dragged index instead of jumping to the
		// last entry; afterwards the auto-scroll directions turn it back on only when nothing lies
		// below.
		if (scrollIndex != oldScrollIndex) {
			autoScroll = false;
			Refresh(entries);
			if (direction == Direction.BottomToTopAutoScrollDown) {
				autoScroll = !canScrollDown;
			} else if (direction == Direction.TopToBottomAutoScrollDown) {
				autoScroll = !canScrollDown;
			}
		}
	}

	private void EndScroll() {
	}

	/// <summary>
	/// Bottom to top the index is the last slot's entry, so the range is shifted by displays-1;
	/// with 50 entries, 10 slots and ratio 0.5 that gives round(9 + 40 * 0.5) = 29, and top to
	/// bottom round(40 * 0.5) = 20, both clamped to 0..entries-1.
	/// </summary>
	private int RatioToIndex(float ratio) {
		if (direction == Direction.BottomToTopAutoScrollDown) {
			return Mathf.Clamp(Mathf.RoundToInt(((displays - 1)) + (entries - displays) * ratio), 0, entries - 1);
		}
		return Mathf.Clamp(Mathf.RoundToInt((entries - displays) * ratio), 0, entries - 1);
	}

	/// <summary>
	/// Inverse of RatioToIndex on raw entry counts, so filtered entries still take track length;
	/// index 20 of 50 entries with 10 slots gives 0.5.
	/// </summary>
	private float IndexToRatio(int index) {
		if (direction == Direction.BottomToTopAutoScrollDown) {
			return ((index) - (displays - 1)) * 1f / (entries - displays);
		}
		return (index) * 1f / (entries - displays);
	}

	public void Update() {
		// Wheel input counts only while the pointer is over the list or scrollbar; each notch is
		// one step with a redraw after each that moved, and a fractional delta such as 0.5 still
		// takes one step.
		if (hovering || hoveringScrollbar) {
			if (Input.mouseScrollDelta.y > 0) {
				for (int i = 0; i < Input.mouseScrollDelta.y; i++) {
					if (ScrollUp()) {
						Refresh(entries);
					}
				}
			} else if (Input.mouseScrollDelta.y < 0) {
				for (int i = 0; i < -Input.mouseScrollDelta.y; i++) {
					if (ScrollDown()) {
						Refresh(entries);
					}
				}
			}
			// Full strength while hovered and half alpha otherwise; with jitScrollbars and nothing
			// to scroll the colours stay cleared as Refresh left them.
			if (!jitScrollbars || canScrollUp || canScrollDown) {						
				upArrow.color = canScrollUp ? ManagerBehavior.Instance.headerTextColor : ManagerBehavior.Instance.buttonDisabledColor;
				scrollHandle.color = canScrollUp || canScrollDown ? ManagerBehavior.Instance.headerTextColor.WithAlpha(hoveringScrollbar ? 1f : 0.5f) : Color.clear;
				downArrow.color = canScrollDown ? ManagerBehavior.Instance.headerTextColor : ManagerBehavior.Instance.buttonDisabledColor;
			}
		} else {
			if (!jitScrollbars || canScrollUp || canScrollDown) {
				upArrow.color = (canScrollUp ? ManagerBehavior.Instance.headerTextColor : ManagerBehavior.Instance.buttonDisabledColor).WithAlpha(0.5f);
				scrollHandle.color = canScrollUp || canScrollDown ? ManagerBehavior.Instance.headerTextColor.WithAlpha(0.5f) : Color.clear;
				downArrow.color = (canScrollDown ? ManagerBehavior.Instance.headerTextColor : ManagerBehavior.Instance.buttonDisabledColor).WithAlpha(0.5f);
			}
		}
		if (needToPositionScrollbarTick) {
			PositionScrollTick();
		}
	}

	/// <summary>
	/// dispIndex is an entry index. Above scrollIndex it becomes the first entry; otherwise
	/// unfiltered entries are counted from it back toward scrollIndex and the one that reaches
	/// displays becomes scrollIndex, e.g. 10 slots, scrollIndex 0, target 25, no filter gives 16.
	/// Refresh must be called to redraw.
	/// </summary>
	public UIVerticalScrollList EnsureVisible(int dispIndex) {
		if (dispIndex < scrollIndex) {
			scrollIndex = dispIndex;
		}  else {
			int elementsBelowVisible = 0;
			for (int i = dispIndex; i >= 0 && i > scrollIndex; i--) {
				if (entryFilter == null || !entryFilter(i)) {
					elementsBelowVisible++;
					if (elementsBelowVisible == displays) {
						scrollIndex = i;
						break;
					}
				}
			}
		}
		return this;
	}

	private void PositionScrollTick() {
		var rt = scrollbar.GetComponent<RectTransform>().rect;
		if (rt.height > 0) {
			needToPositionScrollbarTick = false;
			float ratio = IndexToRatio(scrollIndex);
			if (!canScrollDown) { ratio = 1f; } else if (!canScrollUp) { ratio = 0f; }
			// Usable track is height minus 40: 16 at each end plus the 8-high handle; height 240
			// and ratio 0.5 put the handle 116 from the top. The end states above override the
			// ratio so the handle sits flush when filtering skews it.
			scrollHandle.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 16 + (rt.height - 40) * ratio, 8);
			if (canScrollDown || canScrollUp) {
				scrollHandle.color = ManagerBehavior.Instance.headerTextColor.WithAlpha(hoveringScrollbar ? 1f : 0.5f);
			} else {
				scrollHandle.color = Color.clear;
			}
		} else {
			// Before layout the rect has no height, so the handle is hidden until Update tries
			// again.
			scrollHandle.color = Color.clear;
			needToPositionScrollbarTick = true;
		}
	}

	public UIVerticalScrollList Refresh(int entries) {
		this.entries = entries;
		// With autoScroll the view jumps to the last entry; otherwise scrollIndex is clamped into
		// range, and -1 left from an empty list moves to 0 once entries exist.
		if (autoScroll) {
			scrollIndex = entries - 1;
		} else {
			if (scrollIndex > entries - 1) {
				scrollIndex = entries - 1;
			} else if (scrollIndex == -1 && entries > 0) {
				scrollIndex = 0;
			}
		}
		// Bottom to top fills slots from the last one down while walking entries downward, so both
		// steps are -1.
		var dispIncrement = direction == Direction.BottomToTopAutoScrollDown ? -1 : 1;
		var increment = direction == Direction.BottomToTopAutoScrollDown ? -1 : 1;
		canScrollUp = false;
		canScrollDown = false;
		int dispIndex = direction == Direction.BottomToTopAutoScrollDown ? (displays - 1) : 0;
		// First pass walks from scrollIndex in fill order, snapping scrollIndex to the first
		// unfiltered entry and setting the forward flag once more unfiltered entries exist than
		// slots; dispIndex ends at the number of slots filled. E.g. top to bottom with 10 slots,
		// 25 entries and scrollIndex 20, dispIndex ends at 5 and canScrollDown stays false.
		for (int i = scrollIndex; i >= 0 && i <= entries - 1; i += increment) {
			if (entryFilter == null || !entryFilter(i)) {
				if (direction == Direction.BottomToTopAutoScrollDown) {
					if (dispIndex == (displays - 1)) {
						scrollIndex = i;
					} else if (dispIndex == -1) {						
						canScrollUp = true;
						break;
					}
				} else {
					if (dispIndex == 0) {
						scrollIndex = i;
					} else if (dispIndex == displays) {
						canScrollDown = true;
						break;
					}
				}
				dispIndex += dispIncrement;
			}
		}
		// Second pass walks the other way from just before scrollIndex, pulling scrollIndex back
		// one unfiltered entry per empty slot so the last page is full; in the example scrollIndex
		// moves from 20 to 15, and entry 14 being left over sets canScrollUp.
		for (int i = scrollIndex - increment; i >= 0 && i <= entries - 1; i -= increment) {
			if (entryFilter == null || !entryFilter(i)) {
				if (direction == Direction.BottomToTopAutoScrollDown) {
					if (dispIndex == -1) {
						canScrollDown = true;
						break;
					}
				} else {
					if (dispIndex >= displays - (displaysPerRow - 1)) {
						canScrollUp = true;
						break;
					}
				}
				scrollIndex = i;
				dispIndex += dispIncrement;
			}
		}

		// Third pass fills slots in order from the settled scrollIndex, then blanks the rest, so
		// every slot gets exactly one callback.
		dispIndex = direction == Direction.BottomToTopAutoScrollDown ? (displays - 1) : 0;
		for (int i = scrollIndex; i >= 0 && i <= entries - 1 && dispIndex >= 0 && dispIndex <= displays - 1; i += increment) {
			if (entryFilter == null || !entryFilter(i)) {
				displayEntry(dispIndex, i);
				dispIndex += dispIncrement;
			}
		}
		while (dispIndex >= 0 && dispIndex < displays) {
			displayBlank(dispIndex);
			dispIndex += dispIncrement;
		}

		// With jitScrollbars and nothing to scroll, the arrow column is hidden and stops taking
		// raycasts.
		if (!jitScrollbars || canScrollUp || canScrollDown) {
			upArrow.color = (canScrollUp ? ManagerBehavior.Instance.headerTextColor : ManagerBehavior.Instance.buttonDisabledColor).WithAlpha(hovering || hoveringScrollbar ? 1f : 0.5f);
			downArrow.color = (canScrollDown ? ManagerBehavior.Instance.headerTextColor : ManagerBehavior.Instance.buttonDisabledColor).WithAlpha(hovering || hoveringScrollbar ? 1f : 0.5f);
			PositionScrollTick();
			arrowContainer.enabled = true;
			arrowHover.raycastTarget = true;
		} else {
			upArrow.color = Color.clear;
			downArrow.color = Color.clear;
			scrollHandle.color = Color.clear;
			arrowContainer.enabled = false;
			arrowHover.raycastTarget = false;
		}
		return this;
	}
}
