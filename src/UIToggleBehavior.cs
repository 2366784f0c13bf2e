/*
 * A three-state checkbox on top of the icon button: SetValue records Off, On or Mixed, marks the
 * button activated for anything but Off and shows a blank, check or tilde texture from
 * ManagerBehavior. A left click runs Toggle, which advances the state and then notifies the
 * onToggle listeners. Resizing keeps the button image square.
 */
using UnityEngine;
using UnityEngine.Events;

public class UIToggleBehavior : UIIconButtonBehavior {

	public enum Value {
		Off, On, Mixed
	}

    public Value value { get; private set; }
    public bool cycleThroughMixed = false;

	public UIToggleBehavior SetValue(Value value) {
		this.value = value;
		SetActivated(value != Value.Off);
		switch (value) {
			case Value.Off:
				icon.texture = ManagerBehavior.Instance.BlankTexture;
				break;
			case Value.On:				
				icon.texture = ManagerBehavior.Instance.checkUISprite.texture;
				break;
			case Value.Mixed:				
				icon.texture = ManagerBehavior.Instance.tildeUISprite.texture;
				break;
		}
		return this;
	}

	public UIToggleBehavior SetValue(bool value) {
		return SetValue(value ? Value.On : Value.Off);
	}
	
	public UIToggleBehavior SetCycleThroughMixed(bool cycleThroughMixed) {
		this.cycleThroughMixed = cycleThroughMixed;
		return this;
	}

    public UnityAction<Value> onToggle { get; private set; }

	public UIToggleBehavior AddOnToggle(UnityAction<Value> action) {
		// Delegates combine, so every added action runs on each toggle; adding one twice calls it
		// twice.
		onToggle += action;
		return this;
	}

	private void PositionButton() {
		var rt = buttonImage.transform as RectTransform;
		// Both sides take the smaller of adb's minimum width and height, keeping the image square.
		rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Min(adb.minWidth, adb.minHeight));
		rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(adb.minWidth, adb.minHeight));
	}

	public override UIElementBehavior SetWidth(float width) {
		base.SetWidth(width);
		PositionButton();
		return this;
	}

	public override UIElementBehavior SetHeight(float height) {
		base.SetHeight(height);
		PositionButton();
		return this;
	}	

	public void Toggle() {
		// Off goes to Mixed only when cycleThroughMixed is set; Mixed always goes to On and On
		// back to Off.
		switch (value) {
			case Value.Off:
				SetValue(cycleThroughMixed ? Value.Mixed : Value.On);
				break;
			case Value.Mixed:
				SetValue(Value.On);
				break;
			case Value.On:
				SetValue(Value.Off);
				break;
		}
		// Listeners run after SetValue and see the new value; calling SetValue directly raises no
		// onToggle.
		if (onToggle != null) { onToggle(value); }
	}

	protected override void Awake() {
		base.Awake();
		icon.texture = ManagerBehavior.Instance.BlankTexture;
		AddLeftClickHandler(Toggle);
	}
}
