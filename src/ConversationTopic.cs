/*
 * Base menu topic for the conversation UI. It exposes a caption, a list of numbered options with
 * captions, tooltips and optional text filtering, and hooks for when the topic or one of its
 * options is chosen. StillRelevant lets a parent drop a topic once it has served its purpose. The
 * defaults describe an empty topic that is pushed when chosen and never filtered.
 */
using System;

public class ConversationTopic
{
    public ConversationTopic()
    {

    }

    public ConversationTopic(OctSaveInitializer initializer)
    {

    }

    /// <summary>
    /// True means the parent pushes this topic as a submenu. False means the parent calls Chosen on
    /// it instead.
    /// </summary>
    public virtual bool PushWhenChosen()
    {
        return true;
    }

    public virtual string GetCaption()
    {
        return null;
    }

    public virtual int GetOptionCount()
    {
        return 0;
    }

    public virtual void FilterOptions(string filter)
    {

    }

    public virtual string GetFilter()
    {
        return null;
    }

    public virtual bool CanFilterOptions()
    {
        return false;
    }

    public virtual string GetOptionCaption(int entry)
    {
        return null;
    }

    public virtual void DisplayOptionTooltip(UIWindowBehavior popup, int entry)
    {

    }

    /// <summary>
    /// An option is hidden unless its caption contains every space-separated word of the filter,
    /// ignoring case. For example, the filter "iron ore" hides "Inspire Mining Efforts" because
    /// "iron" is missing. With filtering disabled or a null filter, nothing is hidden.
    /// </summary>
    public virtual bool OptionFiltered(int entry)
    {
        if (CanFilterOptions() == false)
        {
            return false;
        }

        string filter = GetFilter();
        if (filter == null)
        {
            return false;
        }

        foreach (string subfilter in filter.Split(' '))
        {
            if (OctoberUtils.CaseInsensitiveContains(GetOptionCaption(entry), subfilter, StringComparison.CurrentCultureIgnoreCase) == false)
            {
                return true;
            }
        }

        return false;
    }

    public virtual void OptionChosen(int entry)
    {

    }

    public virtual void DoneWaiting()
    {

    }

    public virtual void Chosen()
    {

    }

    public virtual bool StillRelevant(OctScriptContext context)
    {
        return true;
    }
}
