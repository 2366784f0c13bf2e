/*
 * Wraps the Slider component on the same GameObject and relays its events to handlers registered
 * through the fluent methods. User-driven value changes reach onChange, and the end of a drag
 * reaches onDoneChanging with the final value. Assignments made through SetValue are suppressed so
 * they do not call onChange. While either kind of handler runs, current points at this slider and
 * is cleared afterward. Awake must run before any setter, because it fetches the slider.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;


public class UISliderBehavior : UIElementBehavior {
    /// <summary>
    /// Static and shared by every slider: it names the instance whose value SetValue is assigning
    /// right now, and is null otherwise.
    /// </summary>
    private static UISliderBehavior settingValue;
    public bool hidden { get; private set; }
    public bool usable { get; private set; } = true;
    protected Slider slider;
    public Image background, fill, handle;

    protected Action<float> onChange, onDoneChanging;

    protected override void Awake() {
        base.Awake();
        slider = GetComponent<Slider>();
        slider.onValueChanged.AddListener(ValueChanged);
        endDrag += DoneChanging;
    }

    public UISliderBehavior SetMinValue(float value) {
        slider.minValue = value;
        return this;
    }

    public UISliderBehavior SetMaxValue(float value) {
        slider.maxValue = value;
        return this;
    }

    public UISliderBehavior SetValue(float value) {
        settingValue = this;
        slider.value = value;
        settingValue = null;
        return this;
    }

    private void ValueChanged(float value) {
        // An assignment made through SetValue lands here from inside the slider.value setter, so
        // it returns early and onChange is not called.
        if (settingValue == this) {
            return;
        }
        if (onChange != null) {
            current = this;
            onChange(value);
            current = null;
        }
    }

    /// <summary>
    /// Subscribed to endDrag in Awake, so it fires once per drag, with the slider's value at that
    /// moment.
    /// </summary>
    private void DoneChanging() {
        if (onDoneChanging != null) {
            current = this;
            onDoneChanging(slider.value);
            current = null;
        }
    }

    public virtual UISliderBehavior SetHidden(bool hidden) {
        // Maybe there's a way to do this with the UI.Slider that acts on
        // all the children?
        this.hidden = hidden;
        // Hiding only disables the three images; the slider stays interactable unless
        // SetUsable(false) is also called.
        handle.enabled = !hidden;
        background.enabled = !hidden;
        fill.enabled = !hidden;
        return this;
    }

    public UISliderBehavior SetUsable(bool usable) {
        this.usable = usable;
        slider.interactable = usable;
        return this;
    }

    public UISliderBehavior AddValueChangedHandler(Action<float> handler) {
        onChange += handler;
        return this;
    }

    public UISliderBehavior AddDoneChangingHandler(Action<float> handler) {
        onDoneChanging += handler;
        return this;
    }

    public float GetValue() {
        return slider.value;
    }
}
