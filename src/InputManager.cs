/*
 * Maps key-binding settings to keyboard state each frame, runs registered hotkey callbacks, and
 * swaps key placeholders in text for readable key names. Tick rebuilds the modifier list, advances
 * hold timers, fires callbacks by signal type, then drops hold entries whose key or modifier is no
 * longer down. IsTriggered reads the same modifier list and hold entries, so callers get
 * consistent answers only after Tick has run for the frame. Rebind puts the manager in a capture
 * mode where Tick takes the next allowed key press as the new binding and hotkeys are not
 * processed.
 */
#define USE_ASSERTS

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

public class InputManager : Manager<InputManager>
{
    /// <summary>
    /// One entry per Hold or HoldDelay binding whose key is down with its modifier satisfied. Each
    /// entry carries the seconds held and whether its callback has fired. Entries are structs, so
    /// every change is written back by index.
    /// </summary>
    [OctSaveIgnoreField] private List<HeldKey> heldKeys = new List<HeldKey>();
    /// <summary>
    /// Rebuilt at the start of each normal Tick with LeftAlt and LeftCtrl, the only keys checked as
    /// modifiers, when they are down or were released this frame.
    /// </summary>
    [OctSaveIgnoreField] private List<Key> chords = new List<Key>();
    /// <summary>
    /// Each binding maps to one delegate, which may combine several callbacks added through
    /// AddHotKey.
    /// </summary>
    [OctSaveIgnoreField] public Dictionary<KeyBindingSettingDefinition, Action> hotkeys =
        new Dictionary<KeyBindingSettingDefinition, Action>();


    [OctSaveIgnoreField] private UIDismissPopupWindowContents rebindingPopup;
    /// <summary>
    /// Non-null while a rebind is waiting for a key press. Tick and IsTriggered both check it to
    /// suspend normal input.
    /// </summary>
    [OctSaveIgnoreField] private KeyBindingSettingDefinition rebinding;

    public void AddHotKey(string id, Action callback)
    {
        KeyBindingSettingDefinition def;
        // An id with no key-binding setting registers nothing.
        if ((def = Manager<SettingsManager>.Instance.GetSetting<KeyBindingSettingDefinition>(id)) != null)
        {
            AddHotKey(def, callback);
        }
    }

    public void AddHotKey(KeyBindingSettingDefinition binding, Action callback)
    {
        Action ifAny;
        // A second registration for the same binding is combined with the existing delegate, so
        // both callbacks run on trigger.
        if (hotkeys.TryGetValue(binding, out ifAny))
        {
            ifAny += callback;
            callback = ifAny;
        }

        hotkeys[binding] = callback;
    }

    public string InsertKeys(string source)
    {
        var word = source;
        // The lazy pattern takes each %...% token on its own, so "%A% or %B%" gives two matches,
        // not one. A null source has no matches and null is returned.
        for (var match = Regex.Match(source ?? "", "%.*?%"); match.Success; match = match.NextMatch())
        {
            var id = match.Value.Substring(1, match.Value.Length - 2);
            // The text after the first space holds options; only a "nodetails" option is
            // recognised, and it hides the binding's details.
            var comma = id.Split(' ');
            var rawId = comma[0];
            var details = true;
            if (comma.Length > 1 && OctoberUtils.CaseInsensitiveContains(comma[1], "nodetails", StringComparison.CurrentCultureIgnoreCase))
            {
                details = false;
            }

            KeyBindingSettingDefinition binding;
            if ((binding = Manager<SettingsManager>.Instance.GetSetting<KeyBindingSettingDefinition>(rawId)) != null)
            {
                // Replace swaps every copy of the token text, so a repeated placeholder is
                // resolved on its first match.
                word = word.Replace(match.Value, binding.GetKeyName(true, details));
            }
            else
            {
                // With no matching setting, the whole token text, options included, goes to
                // KeyName(string). For example, "%Space%" becomes the keyboard's display name for
                // Key.Space.
                word = word.Replace(match.Value, KeyName(id));
            }
        }

        return word;
    }

    public string GetBoundKeyName(string id, bool includeBrackets = true, bool includeDetails = true)
    {
        KeyBindingSettingDefinition binding;
        if ((binding = Manager<SettingsManager>.Instance.GetSetting<KeyBindingSettingDefinition>(id)) != null)
        {
            return binding.GetKeyName(includeBrackets, includeDetails);
        }

        // An id that is not a key binding is returned unchanged, so callers always get a printable
        // string.
        return id;
    }

    public static string KeyName(Key key, bool shortName=true)
    {
        if (key == Key.None)
        {
            return "None";
        }
        
        var keyControl = Keyboard.current[key];
        if (keyControl != null)
        {
            switch (key)
            {
                case Key.Backquote:
                    // The Backquote key shows as "~" only on this layout id. Other layouts fall
                    // through to the control's own name.
                    if (Keyboard.current.keyboardLayout == "00000409")
                    {
                        //default US English layout
                        return "~";
                    }

                    break;
                case Key.LeftAlt:
                    // Left modifiers get an "L" prefix only when the layout reports the bare
                    // generic name, so a localized name passes through unchanged.
                    if (keyControl.displayName == "Alt")
                    {
                        return "L Alt";
                    }
                    break;
                case Key.LeftShift:
                    if (keyControl.displayName == "Shift")
                    {
                        return "L Shift";
                    }
                    break;
                case Key.LeftCtrl:
                    if (keyControl.displayName == "Ctrl")
                    {
                        return "L Ctrl";
                    }
                    break;
                case Key.RightAlt:
                    if (keyControl.displayName == "Right Alt")
                    {
                        return "R Alt";
                    }
                    break;
                case Key.RightShift:
                    if (keyControl.displayName == "Right Shift")
                    {
                        return "R Shift";
                    }
                    break;
                case Key.RightCtrl:
                    if (keyControl.displayName == "Right Ctrl")
                    {
                        return "R Ctrl";
                    }
                    break;
            }

            // The short display name is preferred when requested and present; otherwise the full
            // display name is used.
            if (shortName && keyControl.shortDisplayName != null)
            {
                return keyControl.shortDisplayName;
            }
            return keyControl.displayName;
        }
        
        // With no control for this key on the current keyboard, the enum name is returned.
        return key.ToString();
    }
    
    
    public static string KeyName(string keyName)
{
    // Only the text before the first dot is parsed as a Key. For example, "A.x" resolves to Key.A,
    // and text that does not parse is returned as given.
    var lengths = keyName.Split('.');
    if (lengths.Length > 0 && Enum.TryParse(lengths[0], out Key key))
    {
        if (lengths.Length > 1)
        {
            return KeyName(key, true);
        }
        else
        {
            return KeyName(key);
        }
    }
    
    return keyName;
}
    
    /// <summary>
    /// Reports false for Key.None and while a TextMeshPro input field has focus, so typing never
    /// triggers bindings. GetKeyDown and GetKeyUp apply the same guard.
    /// </summary>
    private bool GetKey(Key key)
    {
        if (key == Key.None)
        {
            return false;
        }
        
        var selected = EventSystem.current.currentSelectedGameObject;
        if (selected != null)
        {
            var textEntry = selected.GetComponent<TMP_InputField>();
            if (textEntry != null && textEntry.isFocused)
            {
                return false;
            }
        }
        
        var keyControl = Keyboard.current[key];
        if (keyControl != null)
        {
            return keyControl.isPressed;
        }

        return false;
    }
    
    private bool GetKeyDown(Key key)
    {
        if (key == Key.None)
        {
            return false;
        }
        
        var selected = EventSystem.current.currentSelectedGameObject;
        if (selected != null)
        {
            var textEntry = selected.GetComponent<TMP_InputField>();
            if (textEntry != null && textEntry.isFocused)
            {
                return false;
            }
        }
        
        var keyControl = Keyboard.current[key];
        if (keyControl != null)
        {
            return keyControl.wasPressedThisFrame;
        }

        return false;
    }

    private bool GetKeyUp(Key key)
    {
        if (key == Key.None)
        {
            return false;
        }

        var selected = EventSystem.current.currentSelectedGameObject;
        if (selected != null)
        {
            var textEntry = selected.GetComponent<TMP_InputField>();
            if (textEntry != null && textEntry.isFocused)
            {
                return false;
            }
        }
        
        var keyControl = Keyboard.current[key];
        // A release is hidden when a hold entry on this key, either as its main key or its
        // modifier, has already fired. That keeps a hold action from also firing a release action
        // on the same key. It relies on entries surviving until the end of Tick on the release
        // frame.
        if (keyControl != null && keyControl.wasReleasedThisFrame)
        {
            foreach (var i in heldKeys)
            {
                if (i.key.GetKeyValue() == key)
                {
                    if (i.triggered)
                    {
                        return false;
                    }
                }
                else if (i.key.chord == key)
                {
                    if (i.triggered)
                    {
                        return false;
                    }
                }
            }
            
            return true;
        }

        return false;
    }

    public bool IsTriggered(string id)
    {
        KeyBindingSettingDefinition binding;
        if ((binding = Manager<SettingsManager>.Instance.GetSetting<KeyBindingSettingDefinition>(id)) != null)
        {
            return IsTriggered(binding);
        }

        return false;
    }
    public bool IsTriggered(KeyBindingSettingDefinition binding)
    {
        // During a rebind every binding reads as untriggered except the UI Back binding, so the
        // rebind popup can still be closed.
        if (rebinding != null && binding.id != "Oct.Settings.Global.Controls.UI.Back")
        {
            return false;
        }

        if (binding.signal == InputKeySignal.Press)
        {
            if (GetKeyDown(binding.GetKeyValue()))
            {
                // A Press or Release binding with no modifier fires only when neither tracked
                // modifier is down, so plain A stays silent while Ctrl+A is held.
                if (binding.chord == Key.None)
                {
                    if (chords.Count == 0)
                    {
                        return true;
                    }
                }
                else if (chords.Contains(binding.chord))
                {
                    return true;
                }
            }
        }
        else if (binding.signal == InputKeySignal.Release)
        {
            if (GetKeyUp(binding.GetKeyValue()))
            {
                if (binding.chord == Key.None)
                {
                    if (chords.Count == 0)
                    {
                        return true;
                    }
                }
                else if (chords.Contains(binding.chord))
                {
                    return true;
                }
            }
        }
        else if (binding.signal == InputKeySignal.Hold)
        {
            // Hold counts the release frame as held. A hold with no modifier fires whether or not
            // a modifier is down.
            if (GetKey(binding.GetKeyValue())
                || GetKeyUp(binding.GetKeyValue())
                )
            {
                if (binding.chord == Key.None)
                {
                    return true;
                }
                
                if (chords.Contains(binding.chord))
                {
                    return true;
                }
            }
        }
        else if (binding.signal == InputKeySignal.HoldDelay)
        {
            // HoldDelay uses the flag Tick set on the hold entry, so it reports true from the
            // firing frame until the entry is removed.
            for (int i = 0;i < heldKeys.Count;i++)
            {
                var held = heldKeys[i];
                if (held.key == binding)
                {
                    return held.triggered;
                }
            }
        }
        
        return false;
    }

    public void Rebind(KeyBindingSettingDefinition binding)
    {
        rebinding = binding;
        var windowScene = Manager<UIManager>.Instance.PushScene<UIWindowScene>();
        // Capture mode lasts until Tick binds a key or CancelRebind clears the pending binding;
        // CancelRebind is attached to the window's onClose below.
        rebindingPopup = windowScene.window.InstanceContents<UIDismissPopupWindowContents>();
        rebindingPopup.SetTitle("Rebind " + binding.name);
        rebindingPopup.SetText("Press Key.<br>");
        rebindingPopup.SetDismissButton("Cancel", null);
        windowScene.window.onClose += CancelRebind;
    }

    private bool AllowedToBindTo(Key key)
    {
        // Meta keys and Escape cannot be bound. Pressing them during a rebind is ignored and
        // capture continues.
        if (key == Key.LeftMeta
            || key == Key.RightMeta
            || key == Key.Escape
           )
        {
            return false;
        }

        return true;
    }

    public void CancelRebind()
    {
        rebinding = null;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (rebinding != null)
        {
            // The first allowed key pressed this frame becomes the binding and the popup is
            // closed. Normal processing is skipped for the whole frame.
            foreach (var key in Keyboard.current.allKeys)
            {
                {
                    if (key != null && key.wasPressedThisFrame && AllowedToBindTo((Key)key.keyCode))
                    {
                        rebinding.SetKeyValue((Key)key.keyCode);
                        rebindingPopup.window.Close();
                        break;
                    }
                }
            }

            return;
        }

        var selected = EventSystem.current.currentSelectedGameObject;
        if (selected != null)
        {
            var textEntry = selected.GetComponent<TMP_InputField>();
            if (textEntry != null && textEntry.isFocused)
            {
                // Hold progress is dropped while typing, so a HoldDelay timer restarts from zero
                // once focus leaves the field.
                heldKeys.Clear();
                return;
            }
        }

        chords.Clear();
        
        var leftAlt = Keyboard.current.leftAltKey;
        if (leftAlt != null)
        {
            if (leftAlt.isPressed || leftAlt.wasReleasedThisFrame)
            {
                chords.Add(Key.LeftAlt);
            }
        }
        var leftCtrl = Keyboard.current.leftCtrlKey;
        if (leftCtrl != null)
        {
            if (leftCtrl.isPressed || leftCtrl.wasReleasedThisFrame)
            {
                chords.Add(Key.LeftCtrl);
            }
        }
        
        for (var i = 0; i < heldKeys.Count; i++)
        {
            var held = heldKeys[i];
            var keyControl = Keyboard.current[held.key.GetKeyValue()];
            if (keyControl != null)
            {
                var canTick = false;
                // Timers advance only when the binding's modifier rule matches this frame, the
                // same rule Press and Release use. Unscaled time keeps the 0.25 second threshold
                // independent of time scale.
                if (keyControl.isPressed || keyControl.wasReleasedThisFrame)
                {
                    if (held.key.chord == Key.None)
                    {
                        if (chords.Count == 0)
                        {
                            canTick = true;
                        }
                    }
                    else if (chords.Contains(held.key.chord))
                    {
                        canTick = true;
                    }
                }

                if (canTick)
                {
                    held.length += Time.unscaledDeltaTime;
                    heldKeys[i] = held;
                }
            }
        }

        // Hold entries are created in this loop, after the timer pass above, so a new entry starts
        // at zero and gains time from the next frame on.
        foreach (var hotkey in hotkeys)
        {
            if (hotkey.Key.signal == InputKeySignal.Press)
            {
                // The Press and Release branches defer to IsTriggered, so they follow its modifier
                // and release-suppression rules.
                if (hotkey.Value != null && IsTriggered(hotkey.Key))
                {
                    hotkey.Value();
                }
            }
            else if (hotkey.Key.signal == InputKeySignal.Release)
            {
                if (hotkey.Value != null && IsTriggered(hotkey.Key))
                {
                    hotkey.Value();
                }
            }
            else if (hotkey.Key.signal == InputKeySignal.Hold)
            {
                if (GetKey(hotkey.Key.GetKeyValue())
                    || GetKeyUp(hotkey.Key.GetKeyValue())
                   )
                {
                    var canTick = false;
                    if (hotkey.Key.chord == Key.None)
                    {
                        canTick = true;
                    }
                    else if (chords.Contains(hotkey.Key.chord))
                    {
                        canTick = true;
                    }

                    if (canTick)
                    {
                        // Hold fires once per hold, on the frame after the entry is created. The
                        // first frame only adds an untriggered entry, and the next frame with the
                        // key still down runs the callback and sets the flag.
                        var found = false;
                        for (int i = 0;i < heldKeys.Count;i++)
                        {
                            var held = heldKeys[i];
                            if (held.key == hotkey.Key)
                            {
                                if (held.triggered == false)
                                {
                                    if (hotkey.Value != null)
                                    {
                                        hotkey.Value();
                                    }

                                    held.triggered = true;
                                    heldKeys[i] = held;
                                }
                                found = true;
                                break;
                            }
                        }

                        if (found == false)
                        {
                            HeldKey newHeld = default(HeldKey);
                            newHeld.key = hotkey.Key;
                            heldKeys.Add(newHeld);
                        }
                    }
                }
            }
            else if (hotkey.Key.signal == InputKeySignal.HoldDelay)
            {
                if (GetKey(hotkey.Key.GetKeyValue())
                    || GetKeyUp(hotkey.Key.GetKeyValue())
                   )
                {
                    var canTick = false;
                    if (hotkey.Key.chord == Key.None)
                    {
                        canTick = true;
                    }
                    else if (chords.Contains(hotkey.Key.chord))
                    {
                        canTick = true;
                    }

                    if (canTick)
                    {
                        var found = false;
                        for (int i = 0;i < heldKeys.Count;i++)
                        {
                            var held = heldKeys[i];
                            if (held.key == hotkey.Key)
                            {
                                // HoldDelay fires once the timer reaches 0.25 seconds. At 60
                                // frames per second, about 16 frames of deltas are needed after
                                // the entry appears before the callback runs.
                                if (held.triggered == false && held.length >= .25f)
                                {
                                    if (hotkey.Value != null)
                                    {
                                        hotkey.Value();
                                    }

                                    held.triggered = true;
                                    heldKeys[i] = held;
                                }
                                found = true;
                                break;
                            }
                        }

                        if (found == false)
                        {
                            HeldKey newHeld = default(HeldKey);
                            newHeld.key = hotkey.Key;
                            heldKeys.Add(newHeld);
                        }
                    }
                }
            }
        }
        
        // Walking backwards keeps indexes valid while removing. An entry stays only while its key
        // is down or just released and its modifier rule holds. A Hold entry with no modifier
        // survives a modifier press; other entries without a modifier do not. A fired entry is
        // removed on its release frame because GetKeyUp then hides the release.
        for (int i = heldKeys.Count - 1;i >= 0;i--)
        {
            var held = heldKeys[i];
            if (!((GetKey(held.key.GetKeyValue()) || GetKeyUp(held.key.GetKeyValue()))
                && (
                    (held.key.chord == Key.None && (chords.Count == 0 || held.key.signal == InputKeySignal.Hold))
                    || chords.Contains(held.key.chord)
                ))
               )
            {
                heldKeys.RemoveAt(i);
            }
        }
    }
}
