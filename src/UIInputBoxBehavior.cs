/*
 * A text-input element that passes TMP_InputField value-change and end-edit events to handlers
 * added through chainable methods. OnValueChanged and OnEndEdit are the public entry points that
 * call those handlers.
 */
using TMPro;
using UnityEngine;

public class UIInputBoxBehavior : UITextBehavior {
  public TMP_InputField input;

  protected UIInputBoxBehaviorHandler valueChanged;
  protected UIInputBoxBehaviorHandler endEdit;

  public UIInputBoxBehavior AddValueChangedHandler(UIInputBoxBehaviorHandler handler) {
    this.valueChanged += handler;
    return this;
  }

  public UIInputBoxBehavior AddEndEditHandler(UIInputBoxBehaviorHandler handler) {
    this.endEdit += handler;
    return this;
  }

  public override UITextBehavior SetText(string text) {
    // Sets the text without notifying, so setting it from code fires no change handlers.
    this.input.SetTextWithoutNotify(text);
    return this;
  }

  public UIInputBoxBehavior SetContentType(TMP_InputField.ContentType contentType) {
    this.input.contentType = contentType;
    return this;
  }

  public void OnValueChanged(string value) {
    if (this.valueChanged != null) {
      // While the handlers run, current points to this box so they can tell which element raised
      // the event; it is cleared afterwards.
      UIElementBehavior.current = this;
      this.valueChanged(value);
      UIElementBehavior.current = null;
    }
  }

  public void OnEndEdit(string value) {
    if (this.endEdit != null) {
      UIElementBehavior.current = this;
      this.endEdit(value);
      UIElementBehavior.current = null;
    }
  }
}
