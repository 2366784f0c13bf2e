/*
 * Shows a hotkey string; SetKey writes the text and returns itself for chaining.
 */
using TMPro;
using UnityEngine;

public class UIHotkeyBehavior : UIElementBehavior {

  public TextMeshProUGUI hotkey;

  public UIHotkeyBehavior SetKey(string hotkey) {
    this.hotkey.text = hotkey;
    return this;
  }

}
