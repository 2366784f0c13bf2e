/*
 * Builds the ruler's reply menu for a piece of information the conversation pawn raised. Candidate
 * replies are the pawn's suggested response, or a topic the ruler picks when there is none, along
 * with follow-up questions about each relevant subject and a generic "what else" entry. Each
 * candidate gets a score, and the list is sorted so the most fitting appears first. Reactions to a
 * reply are collected in advance from the pawn and nearby pawns, used for the tooltip preview, and
 * handed to RulerSpeak when the reply is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ResponseConversationTopic : ConversationTopic
{
    public Information information
    {
        get;
        private set;
    }

    /// <summary>
    /// Exactly one kind per entry: a response Information with its reactions, or a subject to ask
    /// about, or neither, which means asking what else is on the pawn's mind.
    /// </summary>
    public struct Response
    {
        public Information response;
        /// <summary>
        /// Keyed by the information reacted to (the response or its reason), then by reacting pawn.
        /// </summary>
        public Dictionary<Information, Dictionary<Pawn, List<InformationSubjectReaction>>> reactions;
        public ISubject subject;
        public float score;
    }

    /// <summary>
    /// Rebuilt from scratch on every SetInformation call. Option indices point into this list after
    /// sorting.
    /// </summary>
    private List<Response> responses = new List<Response>();

    public ResponseConversationTopic()
    {

    }

    public ResponseConversationTopic(OctSaveInitializer initializer) : base(initializer)
    {

    }

    /// <summary>
    /// Fills the reply candidates in score order. The asked-about subject gets 10000, the pawn's
    /// own suggested response 1, a ruler-chosen topic 0.5, the generic entry 0, and each other
    /// subject -1000 plus its relevance.
    /// </summary>
    public void SetInformation(Information information)
    {
        this.information = information;
        responses.Clear();
        if (information != null)
        {
            // This empty entry becomes "What else is on your mind?". It is added only when there
            // is information to respond to.
            responses.Add(default(Response));
            // Shared by both local functions. It stays null when nobody reacts, and the Response
            // then carries null reactions.
            Dictionary<Information, Dictionary<Pawn, List<InformationSubjectReaction>>> lockedInReactions = null;
            Information responseInfo = information.GetResponse(Manager<ConversationManager>.Instance.pawn, Manager<ConversationManager>.Instance.ruler);
            void collectReactions(Information info, Pawn pawn)
            {
                var reactions = Manager<InformationManager>.Instance.AllocReactionList();

                pawn.GetReactions(info, Manager<ConversationManager>.Instance.ruler, reactions);
                if (reactions.Count > 0)
                {
                    if (lockedInReactions == null)
                    {
                        lockedInReactions = new Dictionary<Information, Dictionary<Pawn, List<InformationSubjectReaction>>>();
                    }
                    Dictionary<Pawn, List<InformationSubjectReaction>> subreactions;
                    // Reactions to the reason are stored under a separate key from those to the
                    // response, so one pawn can have entries under both.
                    if (lockedInReactions.TryGetValue(info, out subreactions) == false)
                    {
                        subreactions = new Dictionary<Pawn, List<InformationSubjectReaction>>();
                        lockedInReactions[info] = subreactions;
                    }
                    subreactions[pawn] = reactions;
                }
                else
                {
                    // Empty lists go back to the InformationManager pool instead of being kept.
                    Manager<InformationManager>.Instance.FreeReactionList(reactions);
                }
            }
            void collectResponseReactions(Pawn pawn)
            {
                collectReactions(responseInfo, pawn);
                // The reason is included only if it exists, has not already come up in this
                // conversation, and IncludeReason allows it for the ruler in the current context.
                if (responseInfo.reason != null && Manager<ConversationManager>.Instance.WasDiscussedInConversation(responseInfo.reason) == false && responseInfo.IncludeReason(Manager<ConversationManager>.Instance.ruler, Manager<ConversationManager>.Instance.context))
                {
                    collectReactions(responseInfo.reason, Manager<ConversationManager>.Instance.pawn);
                }
            }
            // A response that was already discussed is dropped without a fallback, because the
            // ruler-chosen topic below is only tried when responseInfo is null.
            if (responseInfo != null && Manager<ConversationManager>.Instance.WasDiscussedInConversation(responseInfo) == false)
            {
                Response response = default(Response);
                response.response = responseInfo;
                collectResponseReactions(Manager<ConversationManager>.Instance.pawn);
                // Reactions come from the conversation pawn and from whatever VisitNearby reports
                // around it with the argument 5f.
                Manager<ConversationManager>.Instance.pawn.VisitNearby(collectResponseReactions, 5f);
                response.reactions = lockedInReactions;
                response.score = 1;
                responses.Add(response);
            }
            // When the pawn offers no response, the ruler picks a topic about the asked subject
            // instead. Scoring it at 0.5 keeps it below a direct response.
            if (responseInfo == null)
            {
                responseInfo = Manager<ConversationManager>.Instance.ruler.ChooseTopic(Manager<ConversationManager>.Instance.pawn, Manager<ConversationManager>.Instance.askedSubject, Pawn.LightTopics.Anything, Manager<ConversationManager>.Instance.ConversationRelevance, "ruler.response");
                if (responseInfo != null)
                {
                    Response response = default(Response);
                    response.response = responseInfo;
                    collectResponseReactions(Manager<ConversationManager>.Instance.pawn);
                    Manager<ConversationManager>.Instance.pawn.VisitNearby(collectResponseReactions, 5f);
                    response.reactions = lockedInReactions;
                    response.score = 0.5f;
                    responses.Add(response);
                }
            }
        }

        // ToList takes a copy of the keys so the dictionary can be indexed while iterating. The
        // ruler is skipped as a subject.
        foreach (var subject in Manager<ConversationManager>.Instance.subjectRelevance.Keys.ToList())
        {
            if (subject != Manager<ConversationManager>.Instance.ruler)
            {
                Response response = default(Response);
                response.subject = subject;
                // The -1000 base puts every subject question below the response entries. Within
                // that group, relevance orders them, so relevance 3 scores -997.
                response.score = -1000f + Manager<ConversationManager>.Instance.subjectRelevance[subject];
                responses.Add(response);
            }
        }

        bool addedCurrentSubject = false;
        // Only entries with no response can match. When askedSubject is null, the generic entry's
        // null subject matches, and that entry is promoted to 10000.
        for (int i = 0; i < responses.Count; ++i)
        {
            if (responses[i].response == null && responses[i].subject == Manager<ConversationManager>.Instance.askedSubject)
            {
                var response = responses[i];
                response.score = 10000;
                responses[i] = response;
                addedCurrentSubject = true;
                break;
            }
        }
        // With no match, for example when information was null and no generic entry exists, a new
        // entry for the asked subject is added at 10000, so the asked subject always tops the
        // list.
        if (addedCurrentSubject == false)
        {
            Response response = default(Response);
            response.subject = Manager<ConversationManager>.Instance.askedSubject;
            response.score = 10000f;
            responses.Add(response);
        }

        // The sort is descending by score. List.Sort is not stable, so entries with equal scores
        // may come out in any order.
        responses.Sort((a, b) =>
        {
            return b.score.CompareTo(a.score);
        });
    }

    public override string GetCaption()
    {
        return "Respond with...";
    }

    public override int GetOptionCount()
    {
        return responses.Count;
    }

    /// <summary>
    /// Only response entries get a reaction preview. Subject and generic entries fall back to the
    /// base tooltip, which shows nothing.
    /// </summary>
    public override void DisplayOptionTooltip(UIWindowBehavior popup, int entry)
    {
        if (responses[entry].response != null)
        {
            // Collects each pawn that reacted to any of the entry's infos exactly once, to list as
            // reactors.
            List<Pawn> reactors = new List<Pawn>();
            if (responses[entry].reactions != null)
            {
                foreach (var subreactions in responses[entry].reactions)
                {
                    foreach (var subreaction in subreactions.Value)
                    {
                        if (reactors.Contains(subreaction.Key) == false)
                        {
                            reactors.Add(subreaction.Key);
                        }
                    }
                }
            }
            // For each reactor, sums opinion and obedience changes across all infos, counting only
            // reactions whose subject is the ruler.
            ReactionTooltipWindowContents.BucketReactions((Pawn from, OctScriptContext context) =>
            {
                InformationReaction total = InformationReaction.None;
                if (responses[entry].reactions != null)
                {
                    foreach (var subreactions in responses[entry].reactions)
                    {
                        if (subreactions.Value.TryGetValue(from, out List<InformationSubjectReaction> reactions))
                        {
                            foreach (var subreaction in reactions)
                            {
                                if (subreaction.subject == Manager<ConversationManager>.Instance.ruler)
                                {
                                    total.deltaOpinion += subreaction.reaction.deltaOpinion;
                                    total.deltaObedience += subreaction.reaction.deltaObedience;
                                }
                            }
                        }
                    }
                }
                return total;
            }, Manager<ConversationManager>.Instance.context, reactors, false);
            popup.InstanceContents<ReactionTooltipWindowContents>();
        }
        else
        {
            base.DisplayOptionTooltip(popup, entry);
        }
    }

    public override string GetOptionCaption(int entry)
    {
        if (responses[entry].response != null)
        {
            // When the reason was already discussed, the skipreason flag is set only for the
            // GetDetails call and removed right after, so it does not leak into other text.
            if (responses[entry].response.reason != null && Manager<ConversationManager>.Instance.WasDiscussedInConversation(responses[entry].response.reason))
            {
                Manager<ConversationManager>.Instance.context.SetValue("information.skipreason", true);
            }

            var details = responses[entry].response.GetDetails(Manager<ConversationManager>.Instance.ruler, Manager<ConversationManager>.Instance.pawn, Manager<ConversationManager>.Instance.context);
            Manager<ConversationManager>.Instance.context.RemoveValue("information.skipreason");

            return details;
        }
        else if (responses[entry].subject != null)
        {
            // NameVariant uses "me" or "yourself" when the subject is one of the speakers.
            return "What else can you tell me about " + Information.NameVariant(Manager<ConversationManager>.Instance.ruler, Manager<ConversationManager>.Instance.pawn, responses[entry].subject, "me", "yourself", "{subject}", null, null) + "?";
        }
        else
        {
            return "What else is on your mind?";
        }
    }

    /// <summary>
    /// Branches are checked in order: a response is spoken with its pre-collected reactions; the
    /// asked subject is continued with a random line from continues; another subject gets an
    /// explicit question; with no subject, a random continue line or a fixed question is used. Both
    /// random branches require continues to be non-empty.
    /// </summary>
    public override void OptionChosen(int entry)
    {
        if (responses[entry].response != null)
        {
            Manager<ConversationManager>.Instance.RulerSpeak(responses[entry].response, responses[entry].reactions);
        }
        else if (Manager<ConversationManager>.Instance.askedSubject != null && responses[entry].subject == Manager<ConversationManager>.Instance.askedSubject)
        {
            Manager<ConversationManager>.Instance.AskAbout(responses[entry].subject, Manager<ConversationManager>.Instance.continues[UnityEngine.Random.Range(0, Manager<ConversationManager>.Instance.continues.Count)]);
        }
        else if (responses[entry].subject != null)
        {
            Manager<ConversationManager>.Instance.AskAbout(responses[entry].subject, "What else can you tell me about " + Information.NameVariant(Manager<ConversationManager>.Instance.ruler, Manager<ConversationManager>.Instance.pawn, responses[entry].subject, "me", "yourself", "{subject}", null, null) + "?");
        }
        else if (Manager<ConversationManager>.Instance.askedSubject == null)
        {
            Manager<ConversationManager>.Instance.AskForSubject(Manager<ConversationManager>.Instance.continues[UnityEngine.Random.Range(0, Manager<ConversationManager>.Instance.continues.Count)]);
        }
        else
        {
            Manager<ConversationManager>.Instance.AskForSubject("What else is on your mind?");
        }
    }
}
