/*
 * Keeps a UI element's optional global key in step with UIManager's global registry. The element
 * is registered under its key only while the key is non-null and the GameObject is active, and it
 * is deregistered when disabled, destroyed or given a new key.
 */
using SimpleJSON;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.Networking;

public class UIElementBaseBehavior : MonoBehaviour {
	public bool active {
		get {
			return gameObject.activeSelf;
		}
	}

	public string globalKey { get; private set; }
	/// <summary>
	/// Deregisters under the old key before storing the new one, then registers again, so the
	/// registry never holds the element twice; an inactive element is left for OnEnable to
	/// register.
	/// </summary>
	public UIElementBaseBehavior SetGlobalKey(string globalKey) {
		if (this.globalKey != null && active) {
			Manager<UIManager>.Instance.DeregisterGlobal(this);
		}
		this.globalKey = globalKey;
		if (globalKey != null && active) {
			Manager<UIManager>.Instance.RegisterGlobal(this);
		}
		return this;
	}
    
	protected virtual void Awake() {
		
	}

	protected virtual void Start() {

	}

	protected virtual void OnEnable() {
		if (globalKey != null) {
			Manager<UIManager>.Instance.RegisterGlobal(this);
		}
	}
	
    protected virtual void OnDisable() {
		if (globalKey != null) {
			Manager<UIManager>.Instance.DeregisterGlobal(this);
		}
    }
    
    protected virtual void OnDestroy() {
	    // The manager is checked first because it may be null during teardown.
	    if (Manager<UIManager>.Instance != null && globalKey != null) {
			Manager<UIManager>.Instance.DeregisterGlobal(this);
		}
    }

    public virtual Vector3 GetUpdatesAnchor() {
	    RectTransform rectTransform = transform as RectTransform;
	    // Example: position (100, 200), rect xMax 50 and yMin -20 give (144, 214).
	    return new Vector3(rectTransform.position.x + rectTransform.rect.xMax - 6,
		    rectTransform.position.y - rectTransform.rect.yMin - 6);
    }
}
