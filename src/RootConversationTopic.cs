/*
 * Top-level conversation menu that holds child topics and lists each by its own caption. Choosing
 * an entry either opens that topic as a submenu or lets it act directly. Each time the root is
 * chosen, it drops children that report they are no longer relevant.
 */
using System.Collections.Generic;

public class RootConversationTopic : ConversationTopic
{
    public List<ConversationTopic> topics
    {
        get;
        private set;
    } = new List<ConversationTopic>();

    public RootConversationTopic()
    {

    }

    public RootConversationTopic(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public void AddTopic(ConversationTopic topic)
    {
        topics.Add(topic);
    }

    public void RemoveTopic(ConversationTopic topic)
    {
        topics.Remove(topic);
    }

    public void ClearOptions()
    {
        topics.Clear();
    }
    
    public override int GetOptionCount()
    {
        return topics.Count;
    }

    public override string GetOptionCaption(int entry)
    {
        return topics[entry].GetCaption();
    }

    public override void OptionChosen(int entry)
    {
        // Topics that return false from PushWhenChosen, such as ImportantConversationTopic, act in
        // Chosen and stay in the list.
        if (topics[entry].PushWhenChosen())
        {
            Manager<ConversationManager>.Instance.PushTopic(topics[entry]);
        }
        else
        {
            topics[entry].Chosen();
        }
    }

    public override void Chosen()
    {
        base.Chosen();
        // The loop runs backwards so that RemoveAt does not shift entries that have not been
        // checked yet. For example, used Inspire or Recognize topics are removed here.
        for (int i=topics.Count-1; i>=0; --i)
        {
            if (topics[i].StillRelevant(Manager<ConversationManager>.Instance.context) == false)
            {
                topics.RemoveAt(i);
            }
        }
    }
}
