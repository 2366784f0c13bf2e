/*
 * Runs the player ruler's dialogue with one other pawn, a ruler's speech, single cinematic lines
 * and queued scripted conversations, gated by the inConversation, inSpeech and inCinematicLine
 * flags and by scriptableInstance. Each Begin method sets the participants, the script context,
 * the sorted subject list and the root topic's options, and opens the window; the matching End
 * method clears that state and destroys the window. Ruler actions such as RulerSpeak, AskAbout and
 * AskForSubject speak at once and store a pending reply, which ConversationRelevance chooses from
 * decaying subject weights and the discussion history. Tick then plays that reply, a fallback line
 * or queued lines one at a time, waiting for the current text to finish, and ends the mode when a
 * participant dies or leaves the map.
 */
using Oct;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ConversationManager : Manager<ConversationManager>
{
	public const bool DebugTopics = false;

	/// <summary>
	/// Conversations registered through AddScriptableConversation; excluded from saving, and
	/// scanned by BeginConversation for ones to offer as root topics.
	/// </summary>
	[OctSaveIgnoreField]
	private List<ScriptableConversation> scriptableConversations = new List<ScriptableConversation>();

	/// <summary>
	/// Script variable store passed to Information.Speak, GetLines and topic checks; the Begin
	/// methods fill it and every End method clears it.
	/// </summary>
	public OctScriptContext context { get; private set; } = new OctScriptContext();

	public void AddScriptableConversation(ScriptableConversation conversation)
	{
		scriptableConversations.Add(conversation);
	}

	/// <summary>
	/// Linear search returning the first conversation with a matching id, or null when none
	/// matches.
	/// </summary>
	public ScriptableConversation GetScriptableConversation(string id)
	{
		foreach (ScriptableConversation conv in scriptableConversations)
		{
			if (conv.id == id)
			{
				return conv;
			}
		}

		return null;
	}

	/// <summary>
	/// Topic pushed to show the pawn's reply; Tick hands it the spoken information through
	/// SetInformation, and ResetGame replaces it with a fresh instance.
	/// </summary>
	public ResponseConversationTopic responseTopic { get; private set; } = new ResponseConversationTopic();

	public bool inSpeech { get; private set; }

	public bool speechFinished { get; private set; }

	public bool inConversation { get; private set; }

	public bool inCinematicLine { get; private set; }

	public Pawn ruler { get; private set; }

	public Pawn pawn { get; private set; }

	public List<ImportantConversation> importantConversations = new List<ImportantConversation>();

	/// <summary>
	/// One entry per spoken line, added by Log and cleared when a conversation or speech ends.
	/// </summary>
	private List<ConversationSpokenWords> log = new List<ConversationSpokenWords>();

	/// <summary>
	/// Weight per subject used by ConversationRelevance; bumps set 1.0, decay halves, and AskAbout
	/// sets 4.0 for the asked subject.
	/// </summary>
	public Dictionary<ISubject, float> subjectRelevance { get; private set; } = new Dictionary<ISubject, float>();

	public ConversationHistory conversationHistory = new ConversationHistory();

	/// <summary>
	/// Everything said in the current conversation, kept until EndConversation, while
	/// conversationHistory answers WasDiscussedRecently for scoring.
	/// </summary>
	private HashSet<Information> discussedInConversation = new HashSet<Information>();

	[OctSaveIgnoreInStartup]
	public ConversationHistory worldHistory = new ConversationHistory();

	[OctSaveIgnoreField]
	private List<Information> expiredRecent = new List<Information>();

	[OctSaveIgnoreField]
	public List<string> continues = new List<string>();

	/// <summary>
	/// Lines waiting to be spoken in order; Tick removes the front entry only after the current
	/// line finishes and no response or responseLine is pending.
	/// </summary>
	private List<QueuedResponse> queuedResponses = new List<QueuedResponse>();

	/// <summary>
	/// Pending pawn reply chosen by RulerSpeak, AskAbout or AskForSubject; Tick speaks it once the
	/// current line finishes and then clears it. responseLine is the plain fallback used when no
	/// Information was found.
	/// </summary>
	private Information response;

	private string responseLine;

	public static float SecondsBetweenLines = 3.0f;

	public void AddImportantConversation(ImportantConversation conversation)
	{
		importantConversations.Add(conversation);
	}

	/// <summary>
	/// Also removes the first matching ImportantConversationTopic from the root options; the loop
	/// breaks right after RemoveTopic so the changed topic list is not enumerated further.
	/// </summary>
	public void RemoveImportantConversation(ImportantConversation conversation)
	{
		importantConversations.Remove(conversation);

		if (rootTopic != null)
		{
			foreach (ConversationTopic topic in rootTopic.topics)
			{
				if (topic is ImportantConversationTopic importantConversationTopic)
				{
					if (importantConversationTopic.importantConversation == conversation)
					{
						rootTopic.RemoveTopic(importantConversationTopic);
						break;
					}
				}
			}
		}
	}

	public int GetLogCount()
	{
		return log.Count;
	}

	public ConversationSpokenWords GetLogEntry(int entry)
	{
		return log[entry];
	}

	/// <summary>
	/// Subject last asked about through AskAbout; AskForSubject resets it to null, and RulerSpeak
	/// uses it to steer its fallback reply.
	/// </summary>
	public ISubject askedSubject { get; private set; }

	/// <summary>
	/// The attribute targets the backing field, so the list is not saved and PostLoad rebuilds it.
	/// </summary>
	[field: OctSaveIgnoreField]
	public List<ISubject> subjects { get; private set; } = new List<ISubject>();

	public RootConversationTopic rootTopic { get; private set; } = new RootConversationTopic();

	/// <summary>
	/// Holds the ask- and share-subject topics added once in BeginInitialization, and is added
	/// under the root topic at each BeginConversation.
	/// </summary>
	private AdvancedConversationTopic advancedTopic = new AdvancedConversationTopic();

	/// <summary>
	/// Previously current topics; PushTopic stores the current topic here and PopTopic restores the
	/// most recent one.
	/// </summary>
	private List<ConversationTopic> topicStack = new List<ConversationTopic>();

	/// <summary>
	/// Halves every weight and drops subjects that fall below 0.125; keys are copied into
	/// conversationSubjects first because entries are removed during the loop. A subject at 1.0
	/// goes 0.5, 0.25, 0.125 and is removed on the fourth decay; an asked subject at 4.0 is removed
	/// on the sixth.
	/// </summary>
	public void DecaySubjectRelevance()
	{
		conversationSubjects = subjectRelevance.Keys.ToList();

		foreach (ISubject subject in conversationSubjects)
		{
			var newRelevance = subjectRelevance[subject] * 0.5f;

			if (newRelevance < 0.125f)
			{
				subjectRelevance.Remove(subject);
			}
			else
			{
				subjectRelevance[subject] = newRelevance;
			}
		}
	}

	/// <summary>
	/// Raises each subject of the information to at least 1.0 without lowering a higher weight, so
	/// an asked subject's 4.0 survives; the two participants never get a weight.
	/// </summary>
	public void BumpSubjectRelevance(Information info)
	{
		info.VisitSubjects(subject => {
			// The ruler and the pawn we are talking to are not relevant at all.
			if (subject == ruler)
			{
				return;
			}

			if (subject == pawn)
			{
				return;
			}

			if (subjectRelevance.TryGetValue(subject, out float relevance))
			{
				if (relevance < 1.0f)
				{
					subjectRelevance[subject] = 1.0f;
				}
			}
			else
			{
				subjectRelevance[subject] = 1.0f;
			}
		});
	}

	public void ClampSubjectRelevance()
	{
		// Assigning an existing key while enumerating the dictionary can invalidate the enumerator
		// on some runtimes, so this iterates over a copy.
		foreach (var kp in subjectRelevance.ToList())
		{
			if (kp.Value > 1.0f)
			{
				subjectRelevance[kp.Key] = 1.0f;
			}
		}
	}

	public bool WasDiscussedInConversation(Information info)
	{
		return discussedInConversation.Contains(info);
	}

	/// <summary>
	/// Marks the information both in the whole-conversation set and in the recent history that
	/// ConversationRelevance and FilterReason check.
	/// </summary>
	public void DiscussedInConversation(Information info)
	{
		discussedInConversation.Add(info);
		conversationHistory.Discussed(info);
	}

	/// <summary>
	/// worldHistory outlives single conversations and is reset only by ResetGame.
	/// </summary>
	public void DiscussedInWorld(Information info)
	{
		worldHistory.Discussed(info);
	}

	/// <summary>
	/// Character whose line is on screen; Tick waits for its letter-by-letter text and then clears
	/// it.
	/// </summary>
	public Character speaker { get; private set; }

	public ConversationTopic topic { get; private set; }

	public void Speak(Pawn speaker, Pawn listener, string line)
	{
		if (inConversation == false && inSpeech == false)
		{
			return;
		}

		// The previous speaker is cleared before its RefreshUI, so that refresh runs with it no
		// longer recorded as speaker; the new speaker is then set and refreshed.
		if (this.speaker != null)
		{
			Character temp = this.speaker;
			this.speaker = null;

			if (temp != null && temp.charBeh != null)
			{
				temp.charBeh.RefreshUI();
			}
		}

		this.speaker = speaker.character;
		this.speaker.charBeh.RefreshUI();


		speaker.Speak(line, listener, (Information)null, false);

		Log(speaker, listener, (Information)null, line);

		// Puts the speaker's letter-by-letter text in UI mode; Tick later polls it through Done
		// and FadeRemaining.
		this.speaker.charBeh.letterByLetter.SetIsUI(true);

		contents.Refresh();
	}

	/// <summary>
	/// Same as the string overload, but the text comes from Info.Speak with the shared context and
	/// informNearby, and the Information is kept in the log entry.
	/// </summary>
	public void Speak(Pawn speaker, Pawn listener, Information Info, bool informNearby = true)
	{
		if (inConversation == false && inSpeech == false)
		{
			return;
		}

		if (this.speaker != null)
		{
			Character temp = this.speaker;
			this.speaker = null;

			if (temp != null && temp.charBeh != null)
			{
				temp.charBeh.RefreshUI();
			}
		}

		this.speaker = speaker.character;
		this.speaker.charBeh.RefreshUI();

		var line = Info.Speak(speaker, listener, context, informNearby);

		Log(speaker, listener, Info, line);

		this.speaker.charBeh.letterByLetter.SetIsUI(true);

		contents.Refresh();
	}

	/// <summary>
	/// Lines queued outside a conversation or speech are dropped.
	/// </summary>
	public void QueueLine(Pawn speaker, string line)
	{
		if (inConversation == false && inSpeech == false)
		{
			return;
		}

		queuedResponses.Add(new QueuedResponse(speaker, line, null));
	}

	/// <summary>
	/// Returns true for null information or for information the conversation history marks as
	/// recently discussed.
	/// </summary>
	bool FilterReason(Information info)
	{
		if (info == null)
		{
			return true;
		}

		if (conversationHistory.WasDiscussedRecently(info))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Scores how worth saying info is for speaker to listener, and serves as the scoring callback
	/// of Pawn.ChooseTopic. Null or recently discussed information scores 0. The base is the sum of
	/// its subjects' weights, or 1.0 when no weights exist, plus the recursive score of its reason
	/// when IncludeReason allows it.
	/// </summary>
	public float ConversationRelevance(Pawn speaker, Pawn listener, Information info)
	{
		if (info == null)
		{
			return 0.0f;
		}

		if (conversationHistory.WasDiscussedRecently(info))
		{
			return 0.0f;
		}

		float mod = 0.0f;

		if (subjectRelevance.Count > 0)
		{
			info.VisitSubjects(subj => {
				if (subjectRelevance.TryGetValue(subj, out float relevance))
				{
					mod += relevance;
				}
			});
		}
		else
		{
			mod = 1.0f;
		}

		if (info.IncludeReason(speaker))
		{
			mod += ConversationRelevance(speaker, listener, info.reason);
		}

		// Only a positive base is scaled; a base of 0, such as when weights exist but none match,
		// is returned unchanged.
		if (mod > 0.0f)
		{
			// Story value counts only when the conversation pawn is the speaker; otherwise
			// personalScore stays 0.
			var personalScore = 0.0f;

			if (speaker == pawn)
			{
				personalScore += info.GetStoryValue();

				var interesting = false;
				// A pawn subject makes the information interesting if it is the conversation pawn,
				// a ruler, important, in the ruler's kingdom, or has diplomacy info with the
				// player kingdom; with none of these the score drops to a tenth.
				info.VisitSubjects(subject => {
					if (subject is Pawn subjectPawn)
					{
						if (subjectPawn == pawn)
						{
							interesting = true;
						}
						else if (subjectPawn.title.type == PawnTitleType.Ruler)
						{
							interesting = true;
						}
						else if (subjectPawn.important == true)
						{
							interesting = true;
						}
						else if (subjectPawn.title.kingdom == ruler.title.kingdom)
						{
							interesting = true;
						}
						else if (Manager<KingdomManager>.Instance.playerKingdom.GetDiplomacyInfo(subjectPawn) != null)
						{
							interesting = true;
						}
					}
				});

				if (interesting == false)
				{
					mod *= 0.1f;
				}
			}

			var found = false;

			// Doubled when the need is current and again when the listener is its warden, then
			// scaled by satisfaction; a current unmet need with the listener as warden gives 1.0
			// times 2 times 2 times 0.5, which is 2.0.
			if (info is NeedInformation nInfo)
			{
				if (nInfo.current)
				{
					mod *= 2.0f;
				}

				if (nInfo.warden == listener)
				{
					mod *= 2.0f;
				}

				switch (nInfo.satisfaction)
				{
				case CharacterNeedSatisfaction.Exceeded:
					mod *= 0.25f;
					found = true;
					break;
				case CharacterNeedSatisfaction.Met:
					mod *= 0.125f;
					found = true;
					break;
				case CharacterNeedSatisfaction.Unmet:
					mod *= 0.5f;
					found = true;
					break;
				case CharacterNeedSatisfaction.Subceeded:
					mod *= 1.0f;
					found = true;
					break;
				}
			}
			else
			{
				// Other information counts by the reply it would draw, unless the speaker already
				// holds that reply in short-term memory. A gain counts fully and a loss at an
				// eighth: deltaOpinion 0.3 multiplies by 1.6, while -0.3 gives 0.0375, below the
				// 0.05 cutoff, so nothing is found.
				var response = info.GetResponse(speaker, listener);
				if (response != null && speaker.HasShortTermMemory(response) == false)
				{
					var reaction = response.GetInitialReaction(speaker, listener);
					response.ScaleReaction(ref reaction);

					var value = Mathf.Abs(reaction.deltaOpinion);
					if (reaction.deltaOpinion < 0.0f)
					{
						value *= 0.125f;
					}

					if (value > 0.05f)
					{
						mod *= 1.0f + value * 2.0f;
						found = true;
					}
				}
			}

			// With no need or reaction match, a positive story value scales the score, otherwise
			// it drops to a hundredth.
			if (found == false)
			{
				if (personalScore > 0.0f)
				{
					mod *= personalScore;
				}
				else
				{
					mod *= 0.01f;
				}
			}
		}

		return mod;
	}

	/// <summary>
	/// Handles a change in pawn's opinion of subject, only during a conversation or speech and only
	/// for pawns on the map.
	/// </summary>
	public void ShowReactionToNewSpeechInformation(Pawn pawn, ISubject subject, float delta, FeelingReason reason)
	{
		if (inConversation == false && inSpeech == false)
		{
			return;
		}

		if (pawn.character.offMap)
		{
			return;
		}

		// For minting information about the ruler heard by someone else, a change of size 0.25 or
		// more queues an esteem popup, and a gain of 0.25 or more also makes the pawn celebrate.
		if (pawn != ruler && subject == ruler && reason.info == Information.mintingInformation)
		{
			var showDelta = false;
			if (Mathf.Abs(delta) >= 0.25f)
			{
				showDelta = true;
			}

			if (delta >= 0.25f)
			{
				pawn.character.Celebrate(5.0f, 10.0f);
			}

			if (showDelta)
			{
				contents.QueueEsteemChange(pawn, delta);
			}
		}

		// The chance of a spoken reaction equals the size of the change: 0.4 gives 40 percent, and
		// 1.0 or more always reacts; the pawn then queues the lines of the information behind its
		// opinion.
		if (UnityEngine.Random.value < Mathf.Abs(delta))
		{
			var opinion = pawn.GetOpinion(subject);
			if (opinion != null)
			{
				var info = opinion.information;
				if (info != null)
				{
					queuedResponses.Add(new QueuedResponse(pawn, info.GetLines(pawn, ruler, context), info));
				}
			}
		}
	}

	/// <summary>
	/// The ruler tells the pawn info; reactions, when given, supplies per-pawn reactions for info
	/// and its reason, and its presence turns off informNearby in Speak.
	/// </summary>
	public void RulerSpeak(Information info, Dictionary<Information, Dictionary<Pawn, List<InformationSubjectReaction>>> reactions = null)
	{
		if (inConversation == false && inSpeech == false)
		{
			return;
		}

		// Registered only around AddInformation and Speak, so that esteem changes toward the ruler
		// caused by this info or its reason appear as popups.
		PawnOpinionDeltaCallback showEsteemChange = (listener, subject, delta, reason) => {
			if (subject == ruler)
			{
				if (reason.info == info || reason.info == info.reason)
				{
					contents.QueueEsteemChange(listener, delta);
				}
			}
		};

		Manager<PawnManager>.Instance.RegisterDeltaCallback(showEsteemChange);

		// Decay runs before the bump so the new subjects sit at 1.0 while older ones fade.
		DecaySubjectRelevance();

		BumpSubjectRelevance(info);
		DiscussedInConversation(info);
		info.VisitImplied(DiscussedInConversation);

		// With reactions, only the pawns listed for info receive it with their reactions; with no
		// entry for info, or no reactions at all, only the conversation pawn receives it.
		if (reactions != null)
		{
			if (reactions.TryGetValue(info, out var pawnInfo))
			{
				foreach (var kp in pawnInfo)
				{
					kp.Key.AddInformation(info, Manager<ConversationManager>.Instance.ruler, kp.Value);
				}
			}
			else
			{
				pawn.AddInformation(info, Manager<ConversationManager>.Instance.ruler);
			}
		}
		else
		{
			pawn.AddInformation(info, Manager<ConversationManager>.Instance.ruler);
		}

		// When the reason was already said, information.skipreason is set before IncludeReason and
		// Speak, which both receive the context, and removed after Speak.
		if (info.reason != null)
		{
			if (WasDiscussedInConversation(info.reason))
			{
				context.SetValue("information.skipreason", true);
			}

			if (info.IncludeReason(ruler, context))
			{
				BumpSubjectRelevance(info.reason);
				DiscussedInConversation(info.reason);
				info.reason.VisitImplied(DiscussedInConversation);

				if (reactions != null && reactions.TryGetValue(info.reason, out var pawnInfo))
				{
					foreach (var kp in pawnInfo)
					{
						kp.Key.AddInformation(info.reason, Manager<ConversationManager>.Instance.ruler, kp.Value);
					}
				}
			}
		}

		Speak(ruler, pawn, info, reactions == null);
		context.RemoveValue("information.skipreason");

		Manager<PawnManager>.Instance.DeregisterDeltaCallback(showEsteemChange);

		// Reply choice falls through: the direct response unless already discussed, then any topic
		// scored by ConversationRelevance, then one about askedSubject if set, else one from the
		// pawn's mind with all weights cleared so every candidate starts from 1.0.
		response = info.GetResponse(Manager<ConversationManager>.Instance.ruler, Manager<ConversationManager>.Instance.pawn);
		if (response != null && Manager<ConversationManager>.Instance.WasDiscussedInConversation(response))
		{
			response = null;
		}

		if (response == null)
		{
			response = pawn.ChooseTopic(ruler, null, Pawn.LightTopics.Anything, ConversationRelevance, "pawn.response");
		}

		if (askedSubject != null)
		{
			if (response == null)
			{
				response = pawn.ChooseTopic(ruler, askedSubject, Pawn.LightTopics.Anything, ConversationRelevance, "pawn.subject");
			}
		}
		else
		{
			if (response == null)
			{
				subjectRelevance.Clear();
				response = pawn.ChooseTopic(ruler, null, Pawn.LightTopics.Anything, ConversationRelevance, "pawn.mind");
			}
		}

		// A found reply pushes responseTopic unless it or a
		// ShareSubjectInformationConversationTopic is already current; without a reply, Tick
		// speaks the ellipsis line.
		if (response != null)
		{
			if ((topic is ShareSubjectInformationConversationTopic) == false && topic != responseTopic)
			{
				PushTopic(responseTopic);
			}
		}
		else
		{
			responseLine = "...";
		}

		contents.Refresh();
	}

	/// <summary>
	/// The asked subject's weight is set to 4.0 after decay so ConversationRelevance favours
	/// information about it; a chosen reply that does not include the subject is discarded for a
	/// fallback line.
	/// </summary>
	public void AskAbout(ISubject subject, string line)
	{
		if (inConversation == false && inSpeech == false)
		{
			return;
		}

		Speak(ruler, pawn, line);

		DecaySubjectRelevance();
		askedSubject = subject;
		subjectRelevance[subject] = 4.0f;

		response = pawn.ChooseTopic(ruler, subject, Pawn.LightTopics.Anything, ConversationRelevance, "pawn.subject");
		if (response != null)
		{
			if (response.IncludesSubject(subject))
			{
				if (topic != responseTopic)
				{
					PushTopic(responseTopic);
				}
			}
			else
			{
				response = null;
				responseLine = "Nothing.";
			}
		}
		else
		{
			responseLine = "Nothing.";
		}
	}

	/// <summary>
	/// Clearing all weights makes ConversationRelevance start every candidate at 1.0 instead of
	/// favouring recent subjects.
	/// </summary>
	public void AskForSubject(string line)
	{
		if (inConversation == false && inSpeech == false)
		{
			return;
		}

		Speak(ruler, pawn, line);

		askedSubject = null;
		subjectRelevance.Clear();
		response = pawn.ChooseTopic(ruler, null, Pawn.LightTopics.Anything, ConversationRelevance, "pawn.mind");
		if (response != null)
		{
			if (topic != responseTopic)
			{
				PushTopic(responseTopic);
			}
		}
		else
		{
			responseLine = "Nothing comes to mind.";
		}
	}

	/// <summary>
	/// Chosen is called on the new topic before it becomes current; the previous current topic goes
	/// on the stack.
	/// </summary>
	public void PushTopic(ConversationTopic topic)
	{
		if (inConversation == false && inSpeech == false)
		{
			return;
		}

		topic.Chosen();

		if (inConversation || inSpeech)
		{
			topicStack.Add(this.topic);

			this.topic = topic;

			contents.Refresh();
		}
	}

	/// <summary>
	/// The root topic is never popped; any other topic is replaced by the top of the stack, which
	/// then gets Chosen again.
	/// </summary>
	public void PopTopic()
	{
		if (inConversation == false && inSpeech == false)
		{
			return;
		}

		if (topic != rootTopic)
		{
			topic = topicStack[topicStack.Count - 1];
			topicStack.RemoveAt(topicStack.Count - 1);

			topic.Chosen();
		}
	}

	public bool HasTopicsOnStack()
	{
		return topicStack.Count > 0;
	}

	/// <summary>
	/// Compares against the stored participants only, so during a speech it is true for the ruler,
	/// whose field is set there too.
	/// </summary>
	public bool InConversation(Pawn pawn)
	{
		if (this.ruler == pawn || this.pawn == pawn)
		{
			return true;
		}

		return false;
	}

	private UIConversationWindowContents contents;

	/// <summary>
	/// Creates the window at the bottom centre and calls SetAsFirst on it; contents is the only
	/// handle kept, and the End methods destroy its object.
	/// </summary>
	private void SetupWindow()
	{
		var window = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.bottomCenter);
		window.SetAsFirst();

		contents = window.InstanceContents<UIConversationWindowContents>();
	}

	/// <summary>
	/// Opens a conversation unless a startup save is in progress, a speech or conversation is open,
	/// or the two are enemies; an open cinematic line is closed first.
	/// </summary>
	public void BeginConversation(Pawn ruler, Pawn pawn)
	{
		if (Manager<KingdomManager>.Instance.startupSave)
		{
			return;
		}
		if (inSpeech)
		{
			return;
		}

		if (inConversation)
		{
			return;
		}

		if (pawn.character.AreEnemies(ruler.character))
		{
			return;
		}

		if (inCinematicLine)
		{
			EndCinematicLine();
		}

		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Speaking.SpeakTo");

		if (pawn.character.faction != ruler.character.faction)
		{
			Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Visitors.SpeakTo");
		}

		Manager<KingdomManager>.Instance.playerKingdom.Meet(pawn);

		// Subjects are the player kingdom's known subjects minus both participants, plus any
		// kingdom-manager subject the kingdom HasKnown that the list lacks, sorted by name.
		subjects = Manager<KingdomManager>.Instance.playerKingdom.GetKnownSubjects();
		subjects.Remove(ruler);
		subjects.Remove(pawn);
		foreach (var subject in Manager<KingdomManager>.Instance.subjects)
		{
			if (subjects.Contains(subject) == false)
			{
				if (Manager<KingdomManager>.Instance.playerKingdom.HasKnown(subject))
				{
					subjects.Add(subject);
				}
			}
		}

		subjects.Sort((a, b) => a.GetName().CompareTo(b.GetName()));

		context.SetValue("ruler", ruler);
		if (ruler.title.kingdom != null)
		{
			context.SetValue("speakerRuler", ruler.title.kingdom.ruler);
		}
		context.SetValue("pawn", pawn);
		if (pawn.title.kingdom != null)
		{
			context.SetValue("speakingToRuler", pawn.title.kingdom.ruler);
		}
		context.SetValue("test", pawn.title.type);

		inConversation = true;
		this.ruler = ruler;
		this.pawn = pawn;

		Manager<SelectionManager>.Instance.ClearSelection(true);

		// Root options are added after the context is filled, since scriptable conversations are
		// scored against it: ask for a subject, the advanced topic, trade for pawns outside the
		// player kingdom, the pawn's important conversations, and scriptable ones that are not
		// important-only and score above 0.
		rootTopic.AddTopic(new AskForSubjectConversationTopic());
		rootTopic.AddTopic(advancedTopic);

		pawn.character.portrait.SetLive(pawn.character.WantsPortrait());

		if (Manager<KingdomManager>.Instance.IsPlayerKingdom(pawn.title.kingdom) == false)
		{
			rootTopic.AddTopic(new TradeConversationTopic());
		}

		foreach (var conv in pawn.importantConversations)
		{
			rootTopic.AddTopic(new ImportantConversationTopic(conv));
		}

		foreach (var conv in scriptableConversations)
		{
			if (conv.importantOnly == false && conv.Score(context) > 0.0f)
			{
				rootTopic.AddTopic(new ScriptableConversationTopic(conv));
			}
		}

		topic = rootTopic;

		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Manager<CameraManager>.Instance.SetThirdPersonCursor(true);
		}

		if (contents == null)
		{
			SetupWindow();
		}
	}

	public void EndConversation()
	{
		if (inConversation)
		{
			if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
			{
				Manager<CameraManager>.Instance.SetThirdPersonCursor(false);
			}

			if (ruler.character != null && ruler.character.commands != null)
			{
				if (ruler.character.commands.command is SpeakToCommand speakToCommand)
				{
					speakToCommand.Cancel();
				}
			}

			subjectRelevance.Clear();
			response = null;
			queuedResponses.Clear();

			// A local copy of the pawn is kept because this.pawn is cleared before its portrait is
			// refreshed below.
			var pawn = this.pawn;
			if (speaker != null)
			{
				Character temp = speaker;
				speaker = null;

				if (temp != null && temp.charBeh != null)
				{
					temp.charBeh.RefreshUI();
				}
			}

			speaker = null;
			topic = null;

			inConversation = false;
			ruler = null;
			this.pawn = null;

			log.Clear();

			// Both the whole-conversation set and the recent history are reset, so the next
			// conversation may repeat anything.
			discussedInConversation.Clear();
			conversationHistory.Reset();

			subjects = null;

			pawn.character.portrait.SetLive(pawn.character.WantsPortrait());

			rootTopic.ClearOptions();
			topicStack.Clear();
			context.Clear();

			if (contents != null)
			{
				UnityEngine.Object.Destroy(contents.gameObject);
				contents = null;
			}
		}
	}

	/// <summary>
	/// Starts the ruler's speech, closing any conversation or cinematic line first; its options are
	/// recognize, sway and inspire, and only the ruler is left out of the subject list.
	/// </summary>
	public void BeginSpeech(Pawn ruler)
	{
		if (Manager<KingdomManager>.Instance.startupSave)
		{
			return;
		}

		if (inSpeech)
		{
			return;
		}

		if (inConversation)
		{
			EndConversation();
		}
		else if (inCinematicLine)
		{
			EndCinematicLine();
		}

		context.SetValue("ruler", ruler);

		if (speaker != null)
		{
			Character temp = speaker;
			speaker = null;

			if (temp != null && temp.charBeh != null)
			{
				temp.charBeh.RefreshUI();
			}
		}

		speaker = null;
		inSpeech = true;
		speechFinished = false;

		this.ruler = ruler;

		Manager<SelectionManager>.Instance.ClearSelection(true);

		rootTopic.AddTopic(new RecognizeConversationTopic());
		rootTopic.AddTopic(new SwayConversationTopic());
		rootTopic.AddTopic(new InspireConversationTopic());

		topic = rootTopic;

		subjects = Manager<KingdomManager>.Instance.playerKingdom.GetKnownSubjects();
		subjects.Remove(ruler);
		foreach (var subject in Manager<KingdomManager>.Instance.subjects)
		{
			if (subjects.Contains(subject) == false)
			{
				if (Manager<KingdomManager>.Instance.playerKingdom.HasKnown(subject))
				{
					subjects.Add(subject);
				}
			}
		}

		subjects.Sort((a, b) => a.GetName().CompareTo(b.GetName()));

		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Manager<CameraManager>.Instance.SetThirdPersonCursor(true);
		}

		if (contents == null)
		{
			SetupWindow();
		}
	}

	/// <summary>
	/// Marks the speech finished and queues three closing lines; Tick plays them and, once nothing
	/// is left, makes the faction celebrate and calls EndSpeech.
	/// </summary>
	public void FinishSpeech()
	{
		speechFinished = true;

		Manager<ConversationManager>.Instance.QueueLine(ruler, "Eat well! Be Merry!");
		Manager<ConversationManager>.Instance.QueueLine(ruler, "Thank you for your patronage!");
		Manager<ConversationManager>.Instance.QueueLine(ruler, "Cheers!");
	}

	/// <summary>
	/// Mirrors EndConversation for speeches, without resetting the discussion history.
	/// </summary>
	public void EndSpeech()
	{
		if (inSpeech)
		{
			if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
			{
				Manager<CameraManager>.Instance.SetThirdPersonCursor(false);
			}

			queuedResponses.Clear();
			response = null;

			if (speaker != null)
			{
				Character temp = speaker;
				speaker = null;

				if (temp != null && temp.charBeh != null)
				{
					temp.charBeh.RefreshUI();
				}
			}

			speaker = null;
			topic = null;

			inSpeech = false;
			speechFinished = false;
			ruler = null;

			log.Clear();

			rootTopic.ClearOptions();
			topicStack.Clear();
			subjects = null;
			context.Clear();

			if (contents != null)
			{
				UnityEngine.Object.Destroy(contents.gameObject);
				contents = null;
			}
		}
	}


	/// <summary>
	/// Shows one line by speaker when no speech or conversation is open; Tick ends it once the text
	/// finishes or the speaker dies or leaves the map.
	/// </summary>
	public void TryShowCinematicLine(Character speaker)
	{
		if (Manager<KingdomManager>.Instance.startupSave)
		{
			return;
		}

		if (inSpeech)
		{
			return;
		}

		if (inConversation)
		{
			return;
		}

		this.speaker = speaker;

		if (speaker.charBeh != null)
		{
			speaker.charBeh.letterByLetter.SetIsUI(true);
		}

		inCinematicLine = true;

		if (contents == null)
		{
			SetupWindow();
		}
	}

	public void EndCinematicLine()
	{
		if (inCinematicLine)
		{
			if (speaker != null)
			{
				Character temp = speaker;
				speaker = null;

				if (temp != null && temp.charBeh != null)
				{
					temp.charBeh.RefreshUI();
				}
			}

			speaker = null;
			inCinematicLine = false;

			// Clearing the context here means a conversation opened afterwards starts with empty
			// script values.
			context.Clear();

			if (contents != null)
			{
				UnityEngine.Object.Destroy(contents.gameObject);
				contents = null;
			}
		}
	}

	/// <summary>
	/// Scratch key list for DecaySubjectRelevance.
	/// </summary>
	private List<ISubject> conversationSubjects;

	/// <summary>
	/// Hash codes of lines returned by PickUniqueLine; lines with equal hash codes count as the
	/// same line.
	/// </summary>
	public HashSet<int> usedLines
	{
		get;
		private set;
	} = new HashSet<int>();

	/// <summary>
	/// Starts the instance at once when none is running, otherwise appends it to the queue that
	/// ScriptableConversationEnded drains in order.
	/// </summary>
	public void QueueScriptableConversation(ScriptableConversationInstance instance)
	{
		if (scriptableInstance == null)
		{
			BeginScriptableConversation(instance);
		}
		else
		{
			scriptableConversationQueue.Add(instance);
		}
	}

	/// <summary>
	/// Picks uniformly among lines not in usedLines: the nth unused line replaces the pick with
	/// chance 1/n, so with three unused lines each is picked with chance 1/3.
	/// </summary>
	public string PickUniqueLine(List<string> lines)
	{
		string picked = null;
		int numPicked = 0;
		foreach (var line in lines)
		{
			if (usedLines.Contains(line.GetHashCode()) == false)
			{
				numPicked += 1;

				if (UnityEngine.Random.value * numPicked <= 1.0f)
				{
					picked = line;
				}
			}
		}

		// If every line is used, any line is picked at random; the list must hold at least one
		// line.
		if (numPicked == 0)
		{
			picked = lines[UnityEngine.Random.Range(0, lines.Count)];
			numPicked = 1;
		}

		// With at most one unused line left, the cycle restarts by forgetting every other line.
		// With A and B used and C unused, C is picked, A and B are removed, and C is recorded, so
		// the next call picks A or B.
		if (numPicked == 1)
		{
			foreach (var line in lines)
			{
				if (line == picked) continue;

				usedLines.Remove(line.GetHashCode());
			}
		}

		usedLines.Add(picked.GetHashCode());

		return picked;
	}

	public List<ScriptableConversationInstance> scriptableConversationQueue = new List<ScriptableConversationInstance>();

	public ScriptableConversationInstance scriptableInstance { get; private set; }

	/// <summary>
	/// Hides the window while a scripted conversation runs; an ImportantConversation with onResume
	/// continues through Resume instead of starting over.
	/// </summary>
	private void BeginScriptableConversation(ScriptableConversationInstance instance)
	{
		if (Manager<KingdomManager>.Instance.startupSave)
		{
			return;
		}

		if (scriptableInstance != null)
		{
			return;
		}

		if (contents != null)
		{
			contents.window.SetActive(false);
		}

		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Manager<CameraManager>.Instance.SetThirdPersonCursor(true);
		}

		scriptableInstance = instance;
		if (instance is ImportantConversation importantConversation)
		{
			if (importantConversation.onResume != null)
			{
				importantConversation.Resume();
			}
			else
			{
				instance.Begin();
			}
		}
		else
		{
			instance.Begin();
		}
	}

	/// <summary>
	/// Starts the next queued instance with the window still hidden; only when the queue is empty
	/// is the window shown, the current topic re-chosen and the window refreshed.
	/// </summary>
	public void ScriptableConversationEnded()
	{
		if (scriptableInstance != null)
		{
			scriptableInstance = null;
		}

		if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
		{
			Manager<CameraManager>.Instance.SetThirdPersonCursor(false);
		}

		if (scriptableConversationQueue.Count > 0)
		{
			ScriptableConversationInstance instance = scriptableConversationQueue[0];
			scriptableConversationQueue.RemoveAt(0);

			BeginScriptableConversation(instance);

			return;
		}

		if (contents != null)
		{
			contents.window.SetActive(true);

			if (topic != null)
			{
				topic.Chosen();
			}

			if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
			{
				Manager<CameraManager>.Instance.SetThirdPersonCursor(true);
			}

			contents.Refresh();
		}
	}

	/// <summary>
	/// Advanced topic children are added once here; every conversation reuses the same
	/// advancedTopic.
	/// </summary>
	public override void BeginInitialization()
	{
		base.BeginInitialization();

		advancedTopic.AddTopic(new AskSubjectsConversationTopic());
		advancedTopic.AddTopic(new ShareSubjectsConversationTopic());
	}

	/// <summary>
	/// Closes whichever mode is open, replaces responseTopic, resets both histories, and destroys
	/// the running scripted conversation and its queue.
	/// </summary>
	public override void ResetGame()
	{
		base.ResetGame();

		if (inConversation)
		{
			EndConversation();
		}
		if (inSpeech)
		{
			EndSpeech();
		}
		if (inCinematicLine)
		{
			EndCinematicLine();
		}

		responseTopic = new ResponseConversationTopic();

		conversationHistory.Reset();
		worldHistory.Reset();

		if (scriptableInstance != null)
		{
			scriptableInstance.Destroy();
			scriptableInstance = null;
		}

		scriptableConversationQueue.Clear();
	}

	/// <summary>
	/// Subjects are not saved, so a loaded conversation or speech rebuilds them and the window, and
	/// a conversation reselects its pawn; outside both modes the speaker and queued lines are
	/// cleared.
	/// </summary>
	public override void PostLoad()
	{
		base.PostLoad();

		if (inConversation || inSpeech)
		{
			subjects = Manager<KingdomManager>.Instance.playerKingdom.GetKnownSubjects();
			subjects.Remove(ruler);
			if (inConversation)
			{
				subjects.Remove(pawn);
			}
			// Known subjects from the kingdom manager that are missing from the new list are added.
			foreach (var subject in Manager<KingdomManager>.Instance.subjects)
			{
				if (subjects.Contains(subject) == false)
				{
					if (Manager<KingdomManager>.Instance.playerKingdom.HasKnown(subject))
					{
						subjects.Add(subject);
					}
				}
			}

			if (contents == null)
			{
				SetupWindow();
			}

			if (inConversation)
			{
				Manager<SelectionManager>.Instance.Select(pawn.character.behavior);
			}
		}
		else
		{
			speaker = null;
			queuedResponses.Clear();
		}
	}

	private void Log(Pawn speaker, Pawn listener, Information info, string lines)
	{
		var spoken = new ConversationSpokenWords();
		spoken.speaker = speaker;
		spoken.listener = listener;
		spoken.information = info;
		spoken.lines = lines;
		log.Add(spoken);
	}

	/// <summary>
	/// Ticks scripted and important conversations and both histories, ends the active mode when its
	/// participants die or leave the map, then advances at most one line once the current one has
	/// finished.
	/// </summary>
	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (scriptableInstance != null)
		{
			scriptableInstance.Tick();
		}

		// Iterates backwards so a conversation that removes itself during its Tick does not shift
		// entries not yet visited.
		for (var index = importantConversations.Count - 1; index >= 0; --index)
		{
			var conv = importantConversations[index];
			conv.Tick(dt);
		}

		conversationHistory.Tick(dt);
		worldHistory.Tick(dt);

		expiredRecent.Clear();

		if (inConversation)
		{
			if (ruler.character.offMap || ruler.character.dead)
			{
				EndConversation();
				return;
			}

			if (pawn.character.offMap || pawn.character.dead)
			{
				EndConversation();
				return;
			}
		}
		else
		{
			if (inSpeech)
			{
				if (ruler.character.offMap || ruler.character.dead)
				{
					EndSpeech();
					return;
				}
			}
			else
			{
				if (inCinematicLine)
				{
					if (speaker == null || speaker.dead || speaker.offMap)
					{
						EndCinematicLine();
						return;
					}
				}
				else
				{
					// With no conversation, speech or cinematic line, nothing below runs.
					return;
				}
			}
		}

		if (inConversation || inSpeech)
		{
			// A topic that is no longer relevant is popped to the previous topic; the root stays.
			if (topic.StillRelevant(context) == false)
			{
				PopTopic();
			}
		}

		// The current line is done only when its letters are all shown, at most 1.0 of fade
		// remains and the window reports done; with no speaker it is done at once.
		var linesDone = true;

		if (speaker != null && speaker.charBeh != null)
		{
			if (speaker.charBeh.letterByLetter.Done() == false)
			{
				linesDone = false;
			}
			else if (speaker.charBeh.letterByLetter.FadeRemaining() > 1.0f)
			{
				linesDone = false;
			}
			else if (contents.IsDone() == false)
			{
				linesDone = false;
			}
		}

		// Per finished line, in order: pending response, then responseLine, then the front queued
		// line, then idle handling; only one runs per tick.
		if (linesDone)
		{
			if (speaker != null)
			{
				Character temp = speaker;
				speaker = null;

				if (temp.charBeh != null)
				{
					temp.charBeh.RefreshUI();
				}
			}
			else
			{
				speaker = null;
			}

			// The pawn's reply mirrors RulerSpeak: weights decay and bump, it and its implied
			// information are marked discussed, and the ruler learns it and, when included, its
			// reason.
			if (response != null)
			{
				DecaySubjectRelevance();

				BumpSubjectRelevance(response);
				DiscussedInConversation(response);
				response.VisitImplied(DiscussedInConversation);

				ruler.AddInformation(response, null);

				if (response.reason != null && WasDiscussedInConversation(response.reason))
				{
					context.SetValue("information.skipreason", true);
				}

				if (response.IncludeReason(pawn, context))
				{
					BumpSubjectRelevance(response.reason);
					DiscussedInConversation(response.reason);
					response.reason.VisitImplied(DiscussedInConversation);

					ruler.AddInformation(response.reason, null);
				}

				Speak(pawn, ruler, response);

				responseTopic.SetInformation(response);
				context.RemoveValue("information.skipreason");

				response = null;
			}
			else if (responseLine != null)
			{
				DecaySubjectRelevance();
				Speak(pawn, ruler, responseLine);

				// A fallback line pops responseTopic when current, since no information was handed
				// to it.
				if (topic == responseTopic)
				{
					PopTopic();
				}

				responseLine = null;
			}
			else if (queuedResponses.Count > 0)
			{
				var queuedResponse = queuedResponses[0];
				queuedResponses.RemoveAt(0);

				// A queued line whose speaker is not a Pawn with a character behaviour is dropped
				// unspoken.
				if (queuedResponse.speaker is Pawn pawn)
				{
					if (pawn.character is Character character && character.charBeh != null)
					{
						if (queuedResponse.information != null)
						{
							Speak(pawn, ruler, queuedResponse.information);
						}
						else
						{
							Speak(pawn, ruler, queuedResponse.line);
						}
					}
				}
			}
			else
			{
				// With nothing left to say, a finished speech celebrates and ends, a speech with
				// no options left finishes, and a cinematic line ends; otherwise the topic is told
				// waiting is over and the window refreshed.
				if (inSpeech)
				{
					if (speechFinished)
					{
						Manager<FactionManager>.Instance.playerFaction.Celebrate(null);

						EndSpeech();
						return;
					}
					else if (rootTopic.GetOptionCount() == 0)
					{
						FinishSpeech();
						return;
					}
				}
				else if (inCinematicLine)
				{
					EndCinematicLine();
					return;
				}

				topic.DoneWaiting();

				if (contents != null && contents.isActiveAndEnabled)
				{
					contents.Refresh();
				}
			}
		}
	}
}
