/*
 * Turns Unity pointer events into handler delegates that are registered through chained setters.
 * Any event this element does not handle is passed to the nearest UIElementBehavior above it.
 * Every handler runs with the static current set to the element that fired it, and it is cleared
 * afterwards. Hover and drag state is reported to UIManager so tooltips and the dragging element
 * stay correct. The size and position setters keep the optional LayoutElement and
 * ContentSizeFitter consistent with whatever they write to the RectTransform.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using System;
using System.Diagnostics;
using SimpleJSON;
using Debug = UnityEngine.Debug;

public class UIElementBehavior : UIElementBaseBehavior, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IScrollHandler {
    protected Action leftDown;
    protected Action left;
    protected Action middle;
    protected Action right;

    protected Action mouseEnter;
    protected Action mouseExit;

    protected Action<PointerEventData> onDrag;
    protected Action<PointerEventData> onScroll;
	
    protected Action beginDrag;
    protected Action endDrag;
    
    protected Action leftHeld;
    
    /// <summary>
    /// Shared by all elements and set on each pointer enter; OnDisable compares its enter target
    /// with this object.
    /// </summary>
    public static PointerEventData eventData;

    /// <summary>
    /// Set by EatClick and cleared by the next OnPointerUp on any element, which then dispatches no
    /// click.
    /// </summary>
    public static bool eatClick;
    
    private IEnumerator leftHeldCoroutine;
    /// <summary>
    /// Realtime of the left press; it drives both the repeat interval and the 0.25 s
    /// click-versus-hold cutoff.
    /// </summary>
    private float leftHeldTime;
    
    /// <summary>
    /// True only on the element that claimed the drag in OnBeginDrag; other elements forward drag
    /// events upward.
    /// </summary>
    private bool dragging;

    public static void EatClick() {
	    eatClick = true;
    }

    /// <summary>
    /// LayoutElement cached in Awake; it may be null, so every use checks it first.
    /// </summary>
    protected LayoutElement adb;

	public UIHotkeyBehavior hotkey { get; private set; }
	/// <summary>
	/// A non-null key builds the badge only when none exists yet; if one is present the call leaves
	/// it unchanged. Null destroys the badge.
	/// </summary>
	public UIElementBehavior SetHotkey(string key) {
		if (key != null) {
			if (hotkey == null) {
				GameObject hotkeyObject = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[60]);
				hotkeyObject.transform.SetParent(transform, false);
				hotkey = hotkeyObject.GetComponent<UIHotkeyBehavior>();
				hotkey.SetAnchoredPosition(new Vector3(5, -2));
				hotkey.SetKey(key);
			}
		} else if (hotkey != null) {
			GameObject.Destroy(hotkey.gameObject);
			hotkey = null;
		}
		
		return this;
	}
	
	/// <summary>
	/// Lets a handler shared by several elements tell which one fired it; it is null outside
	/// handler calls.
	/// </summary>
	public static UIElementBehavior current { get; protected set; }

    public float alphaScale { get; private set; } = 1.0f;

    public bool wantsTooltips { get; private set; }
    /// <summary>
    /// Turning tooltips off also ends any hover that is in progress for this element.
    /// </summary>
    public UIElementBehavior SetWantsTooltips(bool wantsTooltips) {
	    this.wantsTooltips = wantsTooltips;
	    if (!wantsTooltips) {
		    Manager<UIManager>.Instance.EndTooltipHover(this);
	    }
	    return this;
    }
    public UIElementBehaviorTooltipProvider tooltipProvider { get; private set; }
	
    /// <summary>
    /// The provider runs with current set to this element so it can read index or obj from it.
    /// </summary>
    public void ShowTooltip(UIWindowBehavior window) {
	    if (tooltipProvider != null) {
		    current = this;
		    tooltipProvider(window);
		    current = null;
	    }
    }

    public bool leftHeldDown { get; private set; }

	public bool hovering { get; private set; }
	protected virtual void SetHovering(bool hovering) {
		this.hovering = hovering;
	}

	public virtual UIElementBehavior SetAlphaScale(float fade) {
		alphaScale = fade;
		return this;
	}

	public int index { get; private set; }
	/// <summary>
	/// If this element is the manager's current tooltip element, a change restarts the hover. The
	/// cast makes the comparison use Unity's object equality.
	/// </summary>
	public UIElementBehavior SetIndex(int index) {
		if (index != this.index) {
			this.index = index;
			if ((UnityEngine.Object)Manager<UIManager>.Instance.tooltipElement == this) {
				Manager<UIManager>.Instance.ResetTooltipHover(this);
			}
		}
		return this;
	}

	public object obj { get; private set; }
	public UIElementBehavior SetObject(object obj) {
		// This is a reference comparison, so an equal but distinct object, or a freshly boxed
		// value, always counts as a change.
		if (obj != this.obj) {
			this.obj = obj;
			if ((UnityEngine.Object)Manager<UIManager>.Instance.tooltipElement == this) {
				Manager<UIManager>.Instance.ResetTooltipHover(this);
			}
		}
		return this;
	}

    public Vector3 GetAnchoredPosition() {
	    return (transform as RectTransform).anchoredPosition;
    }
    
    public void SetAsFirst() {
	    GetComponent<RectTransform>().SetAsFirstSibling();
    }
    
    public void SetAsLast() {
	    GetComponent<RectTransform>().SetAsLastSibling();
    }

    public int GetSiblingIndex() {
	    return transform.GetSiblingIndex();
    }

    public int GetSiblingCount() {
	    // Requires a parent; a root transform has none.
	    return transform.parent.childCount;
    }

    public void SetSiblingIndex(int index) {
	    transform.SetSiblingIndex(index);
    }

    /// <summary>
    /// Returns true if this element or any UIElementBehavior above it has a press, click, hold or
    /// drag handler. Enter, exit and scroll handlers do not count.
    /// </summary>
    public virtual bool BlockWorldClick() {
	    if (leftDown != null) {
		    return true;
	    }
	    
	    if (leftDown != null) {
		    return true;
	    }
	    
	    if (leftDown != null) {
		    return true;
	    }
	    
	    if (left != null) {
		    return true;
	    }
	    
	    if (leftHeld != null) {
		    return true;
	    }
	    
	    if (middle != null) {
		    return true;
	    }
	    
	    if (right != null) {
		    return true;
	    }
	    
	    if (beginDrag != null) {
		    return true;
	    }
	    
	    if (onDrag != null) {
		    return true;
	    }
	    
	    if (endDrag != null) {
		    return true;
	    }
	    
	    if (transform.parent != null) {
		    // GetComponentInParent on the parent starts the search at the parent, so this element
		    // is skipped.
		    UIElementBehavior behavior = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (behavior != null && behavior.BlockWorldClick()) {
			    return true;
		    }
	    }

	    return false;
    }

    public UIElementBehavior AddLeftDownHandler(Action handler) {
	    // Handlers are combined with +=, so adding the same one twice calls it twice; nothing here
	    // removes them.
	    leftDown += handler;
	    return this;
    }
    
    public UIElementBehavior AddLeftClickHandler(Action handler) {
	    left += handler;
	    return this;
    }
    
    public UIElementBehavior AddLeftHeldHandler(Action handler) {
	    leftHeld += handler;
	    return this;
    }

    public UIElementBehavior AddMiddleClickHandler(Action handler) {
	    middle += handler;
	    return this;
    }

    public UIElementBehavior AddRightClickHandler(Action handler) {
	    right += handler;
	    return this;
    }

    public UIElementBehavior AddMouseEnterHandler(Action handler) {
	    mouseEnter += handler;
	    return this;
    }

    public UIElementBehavior AddMouseExitHandler(Action handler) {
	    mouseExit += handler;
	    return this;
    }
    
    public UIElementBehavior AddBeginDragHandler(Action handler) {
	    beginDrag += handler;
	    return this;
    }
    
    public UIElementBehavior AddEndDragHandler(Action handler) {
	    endDrag += handler;
	    return this;
    }

    public UIElementBehavior AddOnDragHandler(Action<PointerEventData> handler) {
	    onDrag += handler;
	    return this;
    }

    public UIElementBehavior AddOnScrollHandler(Action<PointerEventData> handler) {
	    onScroll += handler;
	    return this;
    }

    /// <summary>
    /// Also turns tooltips on, and restarts the hover if this element is the current tooltip
    /// element so the new provider takes effect.
    /// </summary>
    public UIElementBehavior SetTooltipProvider(UIElementBehaviorTooltipProvider provider) {
	    tooltipProvider = provider;
	    SetWantsTooltips(true);
	    if ((UnityEngine.Object)Manager<UIManager>.Instance.tooltipElement == this) {
		    Manager<UIManager>.Instance.ResetTooltipHover(this);
	    }
	    return this;
    }

    public virtual UIElementBehavior SetRaycastTarget(bool enabled) {
	    // The base version only returns itself.
	    return this;
    }

    public UIElementBehavior Stretch() {
	    return Stretch(new RectOffset());
    }

    /// <summary>
    /// Takes the element out of layout-group control, frees any fitter, then anchors it to the
    /// parent's full rect with the given insets. Example: left 10 and top 5 give offsetMin (10,
    /// bottom) and offsetMax (-right, -5).
    /// </summary>
    public virtual UIElementBehavior Stretch(RectOffset offset) {
	    Transform transform = base.transform;
	    
	    if (adb != null) {
		    adb.ignoreLayout = true;
		    adb.enabled = false;
	    }
	    
	    ContentSizeFitter csf = GetComponent<ContentSizeFitter>();
	    if (csf != null) {
		    csf.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
		    csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
	    }
	    
	    RectTransform rectTransform = transform as RectTransform;
	    rectTransform.anchorMin = Vector2.zero;
	    rectTransform.anchorMax = Vector2.one;
	    rectTransform.anchoredPosition = Vector3.zero;
	    rectTransform.offsetMin = new Vector2(offset.left, offset.bottom);
	    rectTransform.offsetMax = new Vector2(-offset.right, -offset.top);
	    return this;
    }

    /// <summary>
    /// The LayoutElement min and preferred widths are set to the same value so a layout group keeps
    /// this width. The fitter is made unconstrained so it cannot resize the element again.
    /// </summary>
    public virtual UIElementBehavior SetWidth(float width) {
	    (transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
	    if (adb != null) {
		    adb.minWidth = width;
		    adb.preferredWidth = width;
	    }
	    ContentSizeFitter csf = GetComponent<ContentSizeFitter>();
	    if (csf != null) {
		    csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
	    }
	    return this;
    }

    public float GetWidth() {
	    return (transform as RectTransform).rect.width;
    }
    
    /// <summary>
    /// Height counterpart of SetWidth.
    /// </summary>
    public virtual UIElementBehavior SetHeight(float height) {
	    (transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
	    if (adb != null) {
		    adb.minHeight = height;
		    adb.preferredHeight = height;
	    }
	    ContentSizeFitter csf = GetComponent<ContentSizeFitter>();
	    if (csf != null) {
		    csf.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
	    }
	    return this;
    }
    
    public float GetHeight() {
	    return (transform as RectTransform).rect.height;
    }
    
    /// <summary>
    /// Placing an element by hand removes it from layout control. A fitter is added only if none
    /// exists, and it sizes each axis whose LayoutElement minimum is -1 (the content-sized marker
    /// written by SizeWidthToContent and SizeHeightToContent), so the element keeps its content
    /// size once layout stops sizing it.
    /// </summary>
    public virtual UIElementBehavior SetPosition(Vector3 position) {
	    if (adb != null) {
		    adb.ignoreLayout = true;
		    adb.enabled = false;

		    ContentSizeFitter csf = GetComponent<ContentSizeFitter>();
		    if (csf == null) {
			    csf = gameObject.AddComponent<ContentSizeFitter>();
			    if (adb.minWidth == -1) {
				    csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
			    }
			    if (adb.minHeight == -1) {
				    csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			    }
		    }
	    }

	    transform.position = position;
	    return this;
    }
	
    /// <summary>
    /// Same layout detach as SetPosition, but sets the anchored position instead of the world
    /// position.
    /// </summary>
    public virtual UIElementBehavior SetAnchoredPosition(Vector3 position) {
	    if (adb != null) {
		    adb.ignoreLayout = true;
		    adb.enabled = false;

		    ContentSizeFitter csf = GetComponent<ContentSizeFitter>();
		    if (csf == null) {
			    csf = gameObject.AddComponent<ContentSizeFitter>();
			    if (adb.minWidth == -1) {
				    csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
			    }
			    if (adb.minHeight == -1) {
				    csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			    }
		    }
	    }

	    (transform as RectTransform).anchoredPosition = position;
	    return this;
    }

    public virtual UIElementBehavior SetPivot(Vector2 pivot) {
	    (transform as RectTransform).pivot = pivot;
	    return this;
    }
	
    public virtual UIElementBehavior SetAnchoredPositionWithAnchors(Vector3 position, Vector2 anchorMin, Vector2 anchorMax) {
	    if (adb != null) {
		    adb.ignoreLayout = true;
		    adb.enabled = false;

		    ContentSizeFitter csf = GetComponent<ContentSizeFitter>();
		    if (csf == null) {
			    csf = gameObject.AddComponent<ContentSizeFitter>();
			    if (adb.minWidth == -1) {
				    csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
			    }
			    if (adb.minHeight == -1) {
				    csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			    }
		    }
	    }

	    RectTransform rectTransform = transform as RectTransform;
	    rectTransform.anchorMin = anchorMin;
	    rectTransform.anchorMax = anchorMax;
	    rectTransform.anchoredPosition = position;
	    // With full-stretch anchors, zeroing both offsets makes the rect exactly fill its parent.
	    if (anchorMin == Vector2.zero && anchorMax == Vector2.one) {
		    rectTransform.offsetMin = Vector3.zero;
		    rectTransform.offsetMax = Vector3.zero;   
	    }
	    return this;
    }

    public UIElementBehavior SetActive(bool active) {
	    // Unity's null check on gameObject is also true once the object has been destroyed.
	    if (gameObject != null) {
		    gameObject.SetActive(active);
	    }

	    return this;
    }

    protected override void Awake() {
	    base.Awake();
	    adb = GetComponent<LayoutElement>();
    }

    /// <summary>
    /// Ends hover and drag before disabling so UIManager does not keep pointing at an inactive
    /// element. The pointer target is cleared only if the last entered object was this one.
    /// </summary>
    protected override void OnDisable() {
	    if (hovering) {
		    if (wantsTooltips) {
			    Manager<UIManager>.Instance.EndTooltipHover(this);
		    }
		    SetHovering(false);

		    if (eventData.pointerEnter == gameObject) {
			    ManagerBehavior.Instance.ClearPointerTarget();
		    }
	    }
	    
	    if (dragging) {
		    Manager<UIManager>.Instance.SetDraggingElement(null);
		    dragging = false;
	    }
	    
	    base.OnDisable();
    }

    /// <summary>
    /// With an enabled LayoutElement, -1 leaves the width unset so the layout group uses the
    /// content's size; otherwise a ContentSizeFitter does the sizing.
    /// </summary>
    public virtual UIElementBehavior SizeWidthToContent() {
	    if (adb != null && adb.enabled) {
		    adb.preferredWidth = -1;
		    adb.minWidth = -1;
	    } else {
		    ContentSizeFitter csf = GetComponent<ContentSizeFitter>();
		    if (csf == null) {
			    csf = gameObject.AddComponent<ContentSizeFitter>();
		    }
		    csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
	    }
	    
	    return this;
    }

    /// <summary>
    /// Height counterpart of SizeWidthToContent.
    /// </summary>
    public virtual UIElementBehavior SizeHeightToContent() {
	    if (adb != null && adb.enabled) {
		    adb.preferredHeight = -1;
		    adb.minHeight = -1;
	    } else {
		    ContentSizeFitter csf = GetComponent<ContentSizeFitter>();
		    if (csf == null) {
			    csf = gameObject.AddComponent<ContentSizeFitter>();
		    }
		    csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
	    }
	    
	    return this;
    }

    public virtual float GetSortKey() {
	    // Default value; UIFloatingIconBehavior overrides it with a per-frame depth.
	    return 10000;
    }

    /// <summary>
    /// The event data is stored before any handler runs; no tooltip starts while this element is
    /// dragging.
    /// </summary>
    public virtual void OnPointerEnter(PointerEventData eventData) {
	    UIElementBehavior.eventData = eventData;
	    SetHovering(true);
	    if (mouseEnter != null) {
		    current = this;
		    mouseEnter();
		    current = null;
	    }

	    if (!dragging && wantsTooltips) {
		    Manager<UIManager>.Instance.BeginTooltipHover(this);
	    }
    }

    /// <summary>
    /// Runs in the reverse order of OnPointerEnter: the tooltip ends first, and hovering is cleared
    /// last.
    /// </summary>
    public virtual void OnPointerExit(PointerEventData eventData) {
	    if (!dragging && wantsTooltips) {
		    Manager<UIManager>.Instance.EndTooltipHover(this);
	    }

	    if (mouseExit != null) {
		    current = this;
		    mouseExit();
		    current = null;
	    }
	    SetHovering(false);
    }

    /// <summary>
    /// Each interval is computed before its wait, so the first repeat comes 0.25 s after the press,
    /// which is also the cutoff used in OnPointerUp. At 0.75 s the fraction is 0.5, giving about
    /// 0.133 s; from 3 s onward Lerp clamps it to 0.016 s.
    /// </summary>
    public IEnumerator LeftHeld() {
	    while (true) {
		    // fade from 1/4s to 1/64s over 3.0s
		    yield return new WaitForSecondsRealtime(Mathf.Lerp(0.25f, 0.016f, Mathf.Pow((Time.realtimeSinceStartup - leftHeldTime) / 3, 0.5f)));
		    current = this;
		    leftHeld();
		    current = null;
	    }
    }

    public void OnPointerDown(PointerEventData eventData) {
	    // Stays true when nothing here handles the press, which passes it to the parent; right and
	    // middle presses always go up.
	    bool processed = true;
	    if (eventData.button == PointerEventData.InputButton.Left) {
		    if (leftDown != null) {
			    current = this;
			    leftDown();
			    current = null;
			    processed = false;
		    }
		    
		    // Starts the repeat coroutine; OnPointerUp or ReleaseLeftHeld stops it.
		    if (leftHeld != null) {
			    leftHeldDown = true;
			    leftHeldTime = Time.realtimeSinceStartup;
			    leftHeldCoroutine = LeftHeld();
			    StartCoroutine(leftHeldCoroutine);    
			    processed = false;
		    }
	    }

	    if (processed && transform.parent != null) {
		    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (parent != null) {
			    parent.OnPointerDown(eventData);
		    }
	    }
    }

    public virtual bool InterceptLeftClick() {
	    return false;
    }

    public void OnPointerUp(PointerEventData eventData) {
	    // The repeat is stopped before the eatClick check, so a hold always ends even when the
	    // click is eaten.
	    if (eventData.button == PointerEventData.InputButton.Left && leftHeld != null) {
		    leftHeldDown = false;
		    StopCoroutine(leftHeldCoroutine);
	    } else if (eventData.button == PointerEventData.InputButton.Left && leftDown == null) {
		    // The press passed up to an ancestor, which may have started its repeat.
		    ReleaseLeftHeld();
	    }
	    
	    if (eatClick) {
		    eatClick = false;
		    return;
	    }
	    
	    // An element that is dragging dispatches no click on release.
	    if (!dragging) {
		    bool processed = true;
		    if (eventData.button == PointerEventData.InputButton.Left) {
			    // A hold of 0.25 s or more has already fired at least one repeat, so it is not
			    // also a click. For example, a release at 0.3 s fires no click.
			    if (leftHeld != null && Time.realtimeSinceStartup - leftHeldTime >= 0.25f) {
				    processed = false;
			    } else {
				    // Subclass hook: returning true while hovering consumes the click.
				    if (hovering && InterceptLeftClick()) {
					    processed = false;
				    }

				    if (processed && left != null) {
					    // The handler runs only if the pointer is still over the element, but the
					    // release is still not passed up.
					    if (hovering) {
						    LeftClick();
					    }
					    processed = false;
				    }
			    }
		    } else if (eventData.button == PointerEventData.InputButton.Right) {
			    if (right != null) {
				    if (hovering) {
					    RightClick();
				    }
				    processed = false;
			    }
		    } else if (eventData.button == PointerEventData.InputButton.Middle) {
			    if (middle != null) {
				    if (hovering) {
					    MiddleClick();
				    }
				    processed = false;
			    }
		    }

		    // Releases nothing here handled bubble up, matching how OnPointerDown bubbles.
		    if (processed && transform.parent != null) {
			    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
			    if (parent != null) {
				    parent.OnPointerUp(eventData);
			    }
		    }
	    }
    }

    /// <summary>
    /// Walks up until it reaches the element that kept the press in OnPointerDown, meaning one with
    /// leftHeld or leftDown, and stops that element's repeat if it is running.
    /// </summary>
    private void ReleaseLeftHeld() {
	    if (leftHeld != null) {
		    if (leftHeldDown) {
			    leftHeldDown = false;
			    StopCoroutine(leftHeldCoroutine);
		    }
	    } else if (leftDown == null && transform.parent != null) {
		    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (parent != null) {
			    parent.ReleaseLeftHeld();
		    }
	    }
    }

    /// <summary>
    /// Runs the handler on this element or on the nearest ancestor that has one. It is public, so
    /// code can trigger a click directly.
    /// </summary>
    public virtual void LeftClick() {
	    if (left != null) {
		    current = this;
		    left();
		    current = null;
	    } else if (transform.parent != null) {
		    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (parent != null) {
			    parent.LeftClick();
		    }
	    }
    }

    public virtual void MiddleClick() {
	    if (middle != null) {
		    current = this;
		    middle();
		    current = null;
	    } else if (transform.parent != null) {
		    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (parent != null) {
			    parent.MiddleClick();
		    }
	    }
    }

    public virtual void RightClick() {
	    if (right != null) {
		    current = this;
		    right();
		    current = null;
	    } else if (transform.parent != null) {
		    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (parent != null) {
			    parent.RightClick();
		    }
	    }
    }

    /// <summary>
    /// Scroll is passed upward until an element with a scroll handler consumes it.
    /// </summary>
    public virtual void OnScroll(PointerEventData data) {
	    if (onScroll != null) {
		    current = this;
		    onScroll(data);
		    current = null;
	    } else if (transform.parent != null) {
		    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (parent != null) {
			    parent.OnScroll(data);
		    }
	    }
    }

    /// <summary>
    /// The first element with any drag handler claims the drag; beginDrag runs only if that handler
    /// is present. The tooltip hover ends first and resumes in OnEndDrag.
    /// </summary>
    public virtual void OnBeginDrag(PointerEventData eventData) {
	    if (hovering && wantsTooltips) {
		    Manager<UIManager>.Instance.EndTooltipHover(this);
	    }
	    
	    if (beginDrag != null) {
		    current = this;
		    beginDrag();
		    current = null;
		    dragging = true;
		    Manager<UIManager>.Instance.SetDraggingElement(this);
		    return;
	    }

	    if (onDrag != null) {
		    dragging = true;
		    Manager<UIManager>.Instance.SetDraggingElement(this);
		    return;
	    }

	    if (endDrag != null) {
		    dragging = true;
		    Manager<UIManager>.Instance.SetDraggingElement(this);
		    return;
	    }

	    if (transform.parent != null) {
		    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (parent != null) {
			    parent.OnBeginDrag(eventData);
		    }
	    }
    }

    /// <summary>
    /// Forwarded upward until it reaches the element that claimed the drag; if none claimed it, the
    /// event stops at the top.
    /// </summary>
    public virtual void OnDrag(PointerEventData eventData) {
	    if (dragging) {
		    if (onDrag != null) {
			    current = this;
			    onDrag(eventData); 
			    current = null;
		    }
            
	    } else if (transform.parent != null) {
		    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (parent != null) {
			    parent.OnDrag(eventData);
		    }
	    }
    }

    public virtual void OnEndDrag(PointerEventData eventData) { 
	    if (dragging) {
		    // Dragging state is cleared before endDrag runs, so the handler sees the element as no
		    // longer dragging.
		    Manager<UIManager>.Instance.SetDraggingElement(null);
		    dragging = false;
		    
		    if (endDrag != null) {
			    current = this;
			    endDrag();
			    current = null;
		    }
	    } else if (transform.parent != null) {
		    UIElementBehavior parent = transform.parent.GetComponentInParent<UIElementBehavior>();
		    if (parent != null) {
			    parent.OnEndDrag(eventData);
		    }
	    }

	    // Restarts the tooltip if the pointer is still over the element when the drag ends.
	    if (hovering && wantsTooltips) {
		    Manager<UIManager>.Instance.BeginTooltipHover(this);
	    }
    }
}
