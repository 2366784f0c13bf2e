/*
 * Serves as the base for window contents components. It finds and caches the UIWindowBehavior on
 * the same object and offers overridable lifecycle and Refresh hooks, which are empty here.
 * RefreshAfter runs an IEnumerable as a coroutine and then calls Refresh.
 */
using UnityEngine;
using Ara;
using System.Collections;

public class UIWindowContents : MonoBehaviour
{
    private UIWindowBehavior cachedWindow;
	
	public UIWindowBehavior window
	{
		get
		{
			// Unity objects compare equal to null once destroyed, so a destroyed window triggers a
			// fresh GetComponent.
			if (this.cachedWindow == null)
			{
				this.cachedWindow = base.GetComponent<UIWindowBehavior>();
			}
			return this.cachedWindow;
		}
	}
	
	protected UILayoutBehavior AddLabeledRow(string caption, UILayoutBehavior parent = null)
	{
		// Without a parent the row goes straight into the window; the caption width is fixed at
		// 100.
		return Manager<UIManager>.Instance.AddLabeledRow((parent == null) ? window : parent, caption, 100f);
	}

    public virtual bool Persistent ()
    {
        return false;
    }

    // Events

    protected virtual void Awake () {}

    protected virtual void Start () {}
    
    protected virtual void Update () {}

    protected virtual void OnDisable () {}

    public virtual void Refresh () {}

    // --------------------------------------------------------------------------------
    // Utils
    
    public void RefreshAfter(IEnumerable enumerable)
    {
        // Refresh runs only after the whole enumerable has been stepped through, possibly over
        // several frames.
        StartCoroutine(RefreshThroughEnumerable(enumerable));
    }

    /// <summary>
    /// The enumerable is run as a nested coroutine, and Refresh runs after it completes.
    /// </summary>
    private IEnumerator RefreshThroughEnumerable(IEnumerable enumerable)
    {
        yield return StartCoroutine(enumerable.GetEnumerator());
        this.Refresh();
        yield return null;
    }
}
