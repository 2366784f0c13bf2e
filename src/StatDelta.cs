/*
 * A named stat change tied to a facet and a stat. When a positive lifetime is given, it carries a
 * timeout that many seconds past the current time, together with callbacks to run at that point.
 * Removed clears both references.
 */
using UnityEngine;

public class StatDelta
{
  public StatFacet facet { get; private set; }
  public Stat stat { get; private set; }

  public void Removed()
  {
    facet = null;
    stat = null;
  }

  public string name { get; private set; }
  public TimeStamp timeout { get; private set; }
  public StatDeltaCallback onTimeout { get; private set; }

  public void AddOnTimeout(StatDeltaCallback onTimeout)
  {
    // Callbacks are combined, so each call adds another handler rather than replacing the earlier
    // one.
    this.onTimeout += onTimeout;
  }

  public StatDelta(StatFacet facet, Stat stat, string name, float lifetime)
  {
    this.facet = facet;
    this.stat = stat;
    this.name = name;
    // A lifetime of zero or less leaves the timeout unset.
    if (lifetime > 0)
    {
      timeout = Manager<TimeManager>.Instance.seconds + lifetime;
    }
  }

  public StatDelta(OctSaveInitializer initializer)
  {

  }
}
