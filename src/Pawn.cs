/*
 * Holds one simulated person's social and political state and advances it: research progress,
 * opinions of subjects, short- and long-term memories of Information, obedience, valuations,
 * principles and kingdom title. Information enters through AddInformation, which forwards part of
 * it to the pawn's kingdom, turns reactions into opinion and obedience deltas, keeps weighty items
 * in long-term memory and recurses into implied information, while Tick destroys expired
 * short-term memories. OpinionOfPawnChanged reacts to a changed opinion of another pawn by kicking
 * out, deserting or complaining through Transfer, and Transfer goes through SetTitle to build the
 * KingdomTransferInformation, move membership and queue toasts. Opinion-driven transfers stay off
 * while any OpinionBasedTransfersBlock is open. Pawns come from the generating constructor or from
 * the save constructor followed by PostLoad, and are torn down by Die or Destroy.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

public class Pawn : ISubject, IOctSavePostLoad, IConversationSpeaker, IGrammarIsDefectiveNoun
{
  /// <summary>
  /// Stored progress per research entry, in the entry's own research units; a value equal to
  /// entry.research marks it unlocked, which is exactly what UnlockResearch writes, and Die clears
  /// the whole map.
  /// </summary>
  private Dictionary<ResearchEntry, float> researchProgress = new Dictionary<ResearchEntry, float>();
  /// <summary>
  /// Opinions keyed by their subject, read first by GetOpinion. The attribute leaves it out of
  /// startup saves, and PostLoad also fills it from the deprecated opinions list.
  /// </summary>
  [field: OctSaveIgnoreInStartup]
  public Dictionary<ISubject, Opinion> subjectOpinions { get; private set; } = new Dictionary<ISubject, Opinion>();
  /// <summary>
  /// Index of the newest OpinionInformation this pawn knows, per other pawn and per subject, kept
  /// by LearnOpinion and ForgetOpinion as memories come and go. It is not saved, so PostLoad
  /// rebuilds it by visiting everything the pawn knows; AddInformation and ChooseTopic read it.
  /// </summary>
  [OctSaveIgnoreField]
  private Dictionary<Pawn, Dictionary<ISubject, OpinionInformation>> knownOpinions = new Dictionary<Pawn, Dictionary<ISubject, OpinionInformation>>();
  /// <summary>
  /// Short-term memories grouped by their FeelingReason; a reason stays a key only while its list
  /// is non-empty, because RemoveShortTermMemory drops the key with the last entry. Tick destroys
  /// entries whose expiry time has passed.
  /// </summary>
  [OctSaveIgnoreInStartup]
  private Dictionary<FeelingReason, List<FeelingMemory>> shortTermMemories = new Dictionary<FeelingReason, List<FeelingMemory>>();
  /// <summary>
  /// Maps each remembered Information to the impact it had, which is the summed absolute opinion
  /// delta from AddInformation, or 0 for items migrated in PostLoad; ChooseTopic weights topics by
  /// this impact.
  /// </summary>
  [OctSaveIgnoreInStartup]
  private Dictionary<Information, float> longTermMemory = new Dictionary<Information, float>();
  /// <summary>
  /// Set by UpdateKingdomInfo so GetScriptContext refills the cached context with pawn, kingdom and
  /// ruler values.
  /// </summary>
  [OctSaveIgnoreField]
  private bool scriptContextDirty = true;
  public Vector3 targetPos;
  public Vector3 pos;
  public Place place;
  public Party party;
  public Vector3 partyOffset;

  public PawnBehavior beh { get; private set; }

  /// <summary>
  /// Binds the scene behaviour to this pawn in both directions, names its game object after the
  /// character and tints the renderer green for the "Orc" character type, white otherwise. The
  /// character must be set first, since both the name and the colour read it.
  /// </summary>
  public void SetBeh(PawnBehavior beh)
  {
    this.beh = beh;
    beh.pawn = this;
    beh.gameObject.name = GetName();
    beh.GetComponent<Renderer>().material.color = character.type.name == "Orc" ? Color.green : Color.white;
  }

  public bool mage { get; private set; }

  /// <summary>
  /// Replaces the character's abilities with the AbilityManager's mage set, adds the mana stat and
  /// registers this pawn as the kingdom manager's local mage; Die and Destroy undo the registration
  /// only while it still points here. Being a mage also stops Tick from creating a party for a pawn
  /// with no kingdom and no party.
  /// </summary>
  public void BecomeMage()
  {
    mage = true;
    character.abilities.DumpAbilities();
    foreach (AbilityType ability in Manager<AbilityManager>.Instance.mageAbilities)
      character.abilities.AddAbilityOfType(ability);
    character.stats.AddStat(Manager<CharacterManager>.Instance.manaStat);
    Manager<KingdomManager>.Instance.SetLocalMage(this);
  }

  public Character character { get; private set; }

  public void SetCharacter(Character character)
  {
    this.character = character;
  }

  public List<PawnPrincipleDefinition> principles { get; private set; }

  public bool rolledValuations { get; private set; }

  public List<PawnValuation> valuations { get; private set; }

  /// <summary>
  /// valuations is null whenever there are none: this creates the list on first use and
  /// RemoveValuation sets it back to null when the last entry leaves, so readers test for null
  /// rather than for an empty list.
  /// </summary>
  public void AddValuation(PawnValuation valuation)
  {
    if (valuations == null)
      valuations = new List<PawnValuation>();

    valuations.Add(valuation);
  }

  public void RemoveValuation(PawnValuation valuation)
  {
    if (valuations != null)
    {
      valuations.Remove(valuation);

      if (valuations.Count == 0)
        valuations = null;
    }
  }

  public Information deathInformation { get; private set; }

  public void SetDeathInformation(Information deathInformation)
  {
    this.deathInformation = deathInformation;
  }

  public bool important { get; private set; }

  /// <summary>
  /// Idempotent: the log line and the KingdomManager registration happen only on the change from
  /// unimportant to important, and ClearImportant mirrors that, so repeated calls never register or
  /// unregister twice.
  /// </summary>
  public void MarkImportant()
  {
    if (important)
      return;

    Manager<KingdomManager>.Instance.Log("Important", GetLogName() + ": Became Important");
    important = true;
    Manager<KingdomManager>.Instance.AddImportantPawn(this);
  }

  public void ClearImportant()
  {
    if (!important)
      return;

    Manager<KingdomManager>.Instance.Log("Important", GetLogName() + ": Became Unimportant");
    important = false;
    Manager<KingdomManager>.Instance.RemoveImportantPawn(this);
  }

  /// <summary>
  /// The constructor and Tick schedule the next idle thought 60 × this value ahead of
  /// TimeManager.seconds, scaled by an OctoberMath.DistributedRandom factor with bounds 0.5 and
  /// 1.5.
  /// </summary>
  public static float HoursBetweenThoughts = 1;
  public TimeStamp nextThought { get; private set; }

  /// <summary>
  /// Rolls a chance to unlock each still-locked entry of the given skill that is available to this
  /// pawn, at 0.2 per stat point above the requirement. Example: stat 7 against requiredSkill 5
  /// gives 0.4; at or below the requirement the chance is zero or negative, so Random.value never
  /// falls under it, and five or more points over gives a chance of 1 or more.
  /// </summary>
  public void SimulateResearch(string skill)
  {
    foreach (ResearchEntry entry in Manager<ResearchManager>.Instance.entries)
    {
      if (!ResearchUnlocked(entry) && entry.skill == skill && entry.AvailableFor(this))
      {
        float chance = (character.stats.GetStatValue(entry.skill) - entry.requiredSkill) * 0.2f;

        if (UnityEngine.Random.value < chance)
          UnlockResearch(entry);
      }
    }
  }

  /// <summary>
  /// Adds progress toward an entry, 1.5 times faster when the pawn's kingdom already has the entry
  /// unlocked, clamped to what the entry still needs. Example: research 10, current 8, progress 4
  /// at factor 1.5 gives min(2, 6) = 2, reaching 10 and unlocking; with current 2, progress 2 and
  /// factor 1 the stored value becomes 4. Finished entries return at once.
  /// </summary>
  public void ProgressResearch(ResearchEntry entry, float progress)
  {
    float current;
    researchProgress.TryGetValue(entry, out current);

    if (current >= entry.research)
      return;

    float speedFactor = title.kingdom != null && title.kingdom.ResearchUnlocked(entry) ? 1.5f : 1f;
    float actualProgress = Mathf.Min(entry.research - current, progress * speedFactor);

    if (current + actualProgress >= entry.research)
    {
      progress -= (entry.research - current) / speedFactor;
      UnlockResearch(entry);
    }
    else
    {
      researchProgress[entry] = current + actualProgress;
      progress = 0;
    }
  }

  /// <summary>
  /// Marks the entry fully researched by storing entry.research as its progress; for a controlled
  /// player kingdom it also writes a LearnedResearchLogEntry and marks the ResearchManager dirty.
  /// </summary>
  public void UnlockResearch(ResearchEntry entry, bool celebrate = true)
  {
    if (title.kingdom != null)
      title.kingdom.ResearchUnlocked(entry);

    researchProgress[entry] = entry.research;

    if (title.kingdom != null && Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(title.kingdom))
    {
      new LearnedResearchLogEntry(this, entry);
      Manager<ResearchManager>.Instance.ResearchDirty();
    }
  }

  /// <summary>
  /// Category entries, free entries and the allUnlocked switch count as unlocked; otherwise stored
  /// progress must have reached entry.research, and an entry with no stored progress is locked.
  /// </summary>
  public bool ResearchUnlocked(ResearchEntry entry)
  {
    if (Manager<ResearchManager>.Instance.allUnlocked)
      return true;

    if (entry.category)
      return true;

    if (entry.free)
      return true;

    float progress;
    if (researchProgress.TryGetValue(entry, out progress))
      return progress >= entry.research;

    return false;
  }

  /// <summary>
  /// Unlike ResearchUnlocked, any stored progress counts here, even partial, and category entries
  /// are not exempt.
  /// </summary>
  public bool HasResearched(ResearchEntry entry)
  {
    if (Manager<ResearchManager>.Instance.allUnlocked)
      return true;

    if (entry.free)
      return true;

    return researchProgress.ContainsKey(entry);
  }

  /// <summary>
  /// Returns the fraction done, or 1 for free entries and under allUnlocked. Example: stored 5 of
  /// research 20 gives 0.25; no stored progress gives 0.
  /// </summary>
  public float ResearchProgress(ResearchEntry entry)
  {
    if (Manager<ResearchManager>.Instance.allUnlocked)
      return 1;

    if (entry.free)
      return 1;

    float result;
    if (researchProgress.TryGetValue(entry, out result))
      return result / entry.research;

    return 0;
  }

  /// <summary>
  /// Calls visitor for other pawns at the same place. In a playing place it takes only those not
  /// dead, resting or downed, within radius of this character and whose perception has line of
  /// sight to it; in any other place each other pawn is sampled with probability radius / 128,
  /// about 3.9% at the default radius 5. A pawn with no place visits nobody.
  /// </summary>
  public void VisitNearby(Action<Pawn> visitor, float radius = 5)
  {
    if (place != null)
    {
      if (place.playing)
      {
        for (int pi = 0, pc = place.present.Count; pi < pc; pi++)
        {
          Pawn potential = place.present[pi];

          if (potential == this ||
              potential.character.dead ||
              potential.character.resting ||
              potential.character.downed)
            continue;

          if (((potential.character.pos - character.pos).magnitude <= radius) && (potential.character.perception.GetLineOfSight(character, null)))
            visitor(potential);
        }
      }
      else
      {
        for (int pi = 0, pc = place.present.Count; pi < pc; pi++)
        {
          Pawn potential = place.present[pi];

          if (potential == this)
            continue;

          if (UnityEngine.Random.value < radius / 128.0f)
            visitor(potential);
        }
      }
    }
  }

  /// <summary>
  /// Negligible reactions stay untouched; others have both deltas jittered by an
  /// OctoberMath.DistributedRandom factor with bounds 0.75 and 1.25. When the speaker is the
  /// conversation's ruler talking to this pawn as the conversation's pawn, and the subject is a
  /// Pawn or Kingdom, positive deltas are multiplied by 1.25 and zero or negative ones by 0.75:
  /// +0.4 becomes 0.5 and -0.4 becomes -0.3.
  /// </summary>
  public void ScaleReaction(ISubject subject, ref InformationReaction reaction, Pawn speaker = null)
  {
    if (reaction.IsNegligible())
      return;

    reaction.deltaOpinion *= OctoberMath.DistributedRandom(0.75f, 1.25f, 2);
    reaction.deltaObedience *= OctoberMath.DistributedRandom(0.75f, 1.25f, 2);

    if (speaker != null && speaker == Manager<ConversationManager>.Instance.ruler && this == Manager<ConversationManager>.Instance.pawn)
    {
      if (subject is Pawn)
      {
        if (reaction.deltaOpinion > 0)
          reaction.deltaOpinion *= 1.25f;
        else
          reaction.deltaOpinion *= 0.75f;

        if (reaction.deltaObedience > 0)
          reaction.deltaObedience *= 1.25f;
        else
          reaction.deltaObedience *= 0.75f;
      }
      else if (subject is Kingdom)
      {
        if (reaction.deltaOpinion > 0)
          reaction.deltaOpinion *= 1.25f;
        else
          reaction.deltaOpinion *= 0.75f;

        if (reaction.deltaObedience > 0)
          reaction.deltaObedience *= 1.25f;
        else
          reaction.deltaObedience *= 0.75f;
      }
    }
  }

  /// <summary>
  /// Fills reactions from the information, then walks backwards removing each one whose subject's
  /// opinion already holds a memory of this info, so a repeat does not count twice; walking
  /// backwards keeps indices valid while removing. Returns whether any reaction remains, and false
  /// at once for a dead pawn without touching the list.
  /// </summary>
  public bool GetReactions(Information info, Pawn speaker, List<InformationSubjectReaction> reactions)
  {
    if (character.dead)
      return false;

    info.GetReactions(this, reactions, speaker);

    for (int ri = reactions.Count - 1; ri >= 0; --ri)
    {
      InformationSubjectReaction reaction = reactions[ri];

      Opinion opinion = GetOpinion(reaction.subject);

      if (opinion != null && opinion.HasMemory(info))
        reactions.RemoveAt(ri);
    }

    return reactions.Count > 0;
  }

  /// <summary>
  /// Forwarding to the kingdom happens before the death check, so a dead pawn still feeds its
  /// kingdom: the ruler forwards everything, members from Serf up forward only opinions and
  /// alignment, the same filter SetTitle applies when a pawn joins the player's kingdom.
  /// </summary>
  public void AddInformation(Information info, Pawn speaker = null, List<InformationSubjectReaction> reactions = null)
  {
    if (title.kingdom != null)
    {
      if (title.kingdom.ruler == this)
        title.kingdom.AddInformation(info);
      else if (title.type >= PawnTitleType.Serf)
      {
        switch (info)
        {
          case OpinionInformation _:
          case AlignmentInformation _:
            title.kingdom.AddInformation(info);
            break;
        }
      }
    }

    if (character.dead)
      return;

    OpinionInformation opInfo = info as OpinionInformation;
    Dictionary<ISubject, OpinionInformation> opinionData;
    OpinionInformation prevOpinion;

    // An OpinionInformation supersedes what this pawn knows from the same pawn about the same
    // subject by id: a higher id removes the older one from memory, a lower id is stale and
    // ignored, an equal id carries on. The early return comes before any pooled list is taken, so
    // nothing needs freeing.
    if (opInfo != null && knownOpinions.TryGetValue(opInfo.pawn, out opinionData) && opinionData.TryGetValue(opInfo.of, out prevOpinion))
    {
      if (prevOpinion.id < opInfo.id)
        RemoveInformation(prevOpinion);
      else if (prevOpinion.id > opInfo.id)
        return;
    }

    // Reactions are computed only when no list is passed in, and only a list taken from the
    // InformationManager pool here is returned to it at the end; a caller passing a list must
    // already have filled it, as GetReactions does, and stays responsible for freeing it.
    bool allocatedReactionsHere = false;
    if (reactions == null)
    {
      allocatedReactionsHere = true;
      reactions = Manager<InformationManager>.Instance.AllocReactionList();

      info.GetReactions(this, reactions, speaker);
    }

    // Decided before any memory changes below, so it reflects whether the info was known on entry;
    // only a first hearing expands implied information further down.
    InformationReactionType reactionType = Knows(info) ? InformationReactionType.Reminder : InformationReactionType.Initial;
    float deltaSum = 0;

    // Every reaction's absolute opinion delta is summed for the long-term decision, but a delta is
    // applied only to subjects whose opinion has no memory of this info yet, and obedience moves
    // only when the subject is what the pawn obeys and obedience has not recorded this info.
    for (int ri = 0; ri < reactions.Count; ++ri)
    {
      InformationSubjectReaction reaction = reactions[ri];
      deltaSum += Mathf.Abs(reaction.reaction.deltaOpinion);

      Opinion opinion = GetOpinion(reaction.subject);

      if (opinion == null || !opinion.HasMemory(info))
        DeltaOpinionOfSubject(reaction.subject, reaction.reaction.deltaOpinion, info);

      if (obedience != null && reaction.subject == obedience.subject && !obedience.HasMemory(info))
        obedience.DeltaValue(reaction.reaction.deltaObedience, info);
    }

    // Information that can be kept long-term stays when it is one of the listed major event kinds
    // or when its reactions summed to at least 0.5; otherwise any earlier long-term entry for it
    // is dropped. Example: deltas +0.3 and -0.25 sum to 0.55 and are kept, a lone +0.2 is
    // forgotten.
    if (info.CanRememberLongTerm)
    {
      bool overflow = false;

      switch (info)
      {
        case KingdomTransferInformation _:
        case DiedInformation _:
        case KilledInformation _:
        case WarInformation _:
        case DeclaredWarInformation _:
        case ConqueredInformation _:
        case AcceptedPeaceInformation _:
          overflow = true;
          break;
      }

      if (deltaSum >= 0.5f)
        overflow = true;

      if (overflow)
        AddLongTermMemory(info, deltaSum);
      else
        RemoveLongTermMemory(info);
    }

    // Implied information is added recursively with the same speaker but no reaction list, so each
    // implied item computes and frees its own list; a reminder does not expand again.
    if (reactionType == InformationReactionType.Initial)
    {
      info.VisitImplied((Information information) => {
        AddInformation(information, speaker);
      });
    }

    if (allocatedReactionsHere)
      Manager<InformationManager>.Instance.FreeReactionList(reactions);
  }

  /// <summary>
  /// Drops the info from long-term memory and destroys the short-term memories filed under it as
  /// their reason.
  /// </summary>
  public void RemoveInformation(Information info)
  {
    RemoveLongTermMemory(info);
    RemoveShortTermMemories(info);
  }

  /// <summary>
  /// True when the info is held as a short-term reason key or as a long-term entry; null is never
  /// known. AddInformation uses this to tell a reminder from a first hearing.
  /// </summary>
  public bool Knows(Information info)
  {
    if (info == null)
      return false;

    if (shortTermMemories.ContainsKey(info))
      return true;

    if (longTermMemory.ContainsKey(info))
      return true;

    return false;
  }

  /// <summary>
  /// Count of open OpinionBasedTransfersBlock scopes; any non-zero value makes
  /// OpinionBasedTransfersAllowed return false.
  /// </summary>
  private int preventOpinionBasedTransfers = 0;

  /// <summary>
  /// Scope guard meant for a using statement: construction increments the counter and Dispose
  /// decrements it, so nested blocks compose. A default value has no pawn and disposes as a no-op;
  /// each constructed block must be disposed exactly once, since disposing a copy as well would
  /// decrement twice.
  /// </summary>
  public struct OpinionBasedTransfersBlock : IDisposable
  {
    private Pawn pawn;

    public OpinionBasedTransfersBlock(Pawn pawn)
    {
      this.pawn = pawn;
      pawn.preventOpinionBasedTransfers++;
    }

    public void Dispose()
    {
      if (pawn != null)
      {
        pawn.preventOpinionBasedTransfers--;
      }
    }
  }

  public OpinionBasedTransfersBlock BlockOpinionBasedTransfers()
  {
    return new OpinionBasedTransfersBlock(this);
  }

  /// <summary>
  /// Opinion-driven kicks, desertions and mutinies are allowed only outside a startup save, while
  /// the kingdom manager allows them, with no important conversation open, when the pawn's party
  /// does not prevent them and with no block open.
  /// </summary>
  public bool OpinionBasedTransfersAllowed()
  {
    if (Manager<KingdomManager>.Instance.startupSave)
      return false;

    if (!Manager<KingdomManager>.Instance.OpinionBasedTransfersAllowed())
      return false;

    if (importantConversations.Count > 0)
      return false;

    if (party != null && party.PreventOpinionBasedTransfers())
      return false;

    if (preventOpinionBasedTransfers != 0)
      return false;

    return true;
  }

  /// <summary>
  /// Deprecated stores read from older saves: PostLoad moves their contents into subjectOpinions,
  /// longTermMemory and shortTermMemories and then sets them to null.
  /// </summary>
  [field: OctSaveDeprecatedField]
  public List<FeelingMemory> shortTermMemory { get; private set; }

  [OctSaveDeprecatedField]
  private HashSet<Information> information;
  [OctSaveDeprecatedField]
  private List<Opinion> opinions;

  public ProfessionInformation professionInfo { get; private set; }

  public float alignment { get; private set; }
  public AlignmentInformation alignmentInfo { get; private set; }

  /// <summary>
  /// Replaces the alignment information: the old one is first removed from this pawn's memories so
  /// it is no longer known, then a new AlignmentInformation is created.
  /// </summary>
  public void SetAlignment(float alignment)
  {
    this.alignment = alignment;

    if (alignmentInfo != null)
    {
      RemoveInformation(alignmentInfo);

      alignmentInfo = null;
    }

    alignmentInfo = new AlignmentInformation(this);
  }

  /// <summary>
  /// Maps the three alignments to -0.66, 0 and 0.66; each value lies inside the band
  /// AlignmentFromValue returns for that alignment.
  /// </summary>
  public static float AlignmentToValue(PawnAlignment alignment)
  {
    if (alignment == PawnAlignment.Evil)
      return -0.66f;
    else if (alignment == PawnAlignment.Good)
      return 0.66f;
    else
      return 0.0f;
  }

  /// <summary>
  /// Bands split at ±0.33: 0.33 and above is Good, above -0.33 is Neutral, so -0.33 itself is Evil.
  /// Example: 0.2 gives Neutral, -0.4 gives Evil.
  /// </summary>
  public static PawnAlignment AlignmentFromValue(float value)
  {
    if (value >= 0.33f)
      return PawnAlignment.Good;
    else if (value > -0.33f)
      return PawnAlignment.Neutral;
    else
      return PawnAlignment.Evil;
  }

  /// <summary>
  /// Flags for ChooseTopic; Anything sets all three bits (7), and each scoring section there runs
  /// only when its bit is set.
  /// </summary>
  [Flags]
  public enum LightTopics
  {
    OpinionsAndRelationships = 1,
    Information = 2,
    Needs = 4,
    Anything = OpinionsAndRelationships | Information | Needs,
  };

  public int kingdomSizePreference { get; private set; }
  public KingdomSizePreferenceInformation kingdomSizePreferenceInfo { get; private set; }

  /// <summary>
  /// Stores the preference and creates a new KingdomSizePreferenceInformation for it, which Tick
  /// uses as the reason for the size modifiers.
  /// </summary>
  public void SetKingdomSizePreference(int kingdomSizePreference)
  {
    this.kingdomSizePreference = kingdomSizePreference;
    kingdomSizePreferenceInfo = new KingdomSizePreferenceInformation(this, kingdomSizePreference);
  }

  /// <summary>
  /// Size is (members - 1) / 4 floored, so 9 members give size 2. Above the preference the opinion
  /// drops: one step -0.25, two -0.5, three -1.25, four or more -0.5 per step, so five over gives
  /// -2.5. Below it each missing step costs 0.125 from a base of 0.125, so preference 4 with size 2
  /// gives -0.125; an exact match gives +0.125.
  /// </summary>
  public float OpinionOfKingdomSize(Kingdom kingdom)
  {
    int size = OctoberMath.FloorToInt((kingdom.members.Count - 1) / 4f);

    if (size > kingdomSizePreference)
    {
      int deltaSize = size - kingdomSizePreference;

      if (deltaSize >= 4)
        return -deltaSize * 0.5f;
      else if (deltaSize == 3)
        return -1.25f;
      else if (deltaSize == 2)
        return -0.5f;
      else
        return -0.25f;
    }
    else if (size < kingdomSizePreference)
    {
      int deltaSize = kingdomSizePreference - size;

      return 0.125f - (deltaSize * 0.125f);
    }

    return 0.125f;
  }

  /// <summary>
  /// Opinion modifier toward the own kingdom's ruler driven by kingdom size and kept by Tick; its
  /// destroy callback nulls the field. visitingKingdomSizeOpinion does the same for the ruler of a
  /// kingdom being visited.
  /// </summary>
  public FeelingModifier rulerKingdomSizeModifier { get; private set; }

  public void RulerKingdomSizeModifierDestroyed(FeelingModifier modifier)
  {
    rulerKingdomSizeModifier = null;
  }

  public FeelingModifier visitingKingdomSizeOpinion { get; private set; }

  public void VisitingKingdomSizeOpinionDestroyed(FeelingModifier modifier)
  {
    visitingKingdomSizeOpinion = null;
  }

  /// <summary>
  /// Recomputed on every Tick: zero unless the pawn is in a party at a playing place, where it is
  /// this pawn's prestige share of the party's coins.
  /// </summary>
  public float budget { get; private set; }

  // Obedience
  public Obedience obedience { get; private set; }
  /// <summary>
  /// Feeds half the clamped opinion of the ruler into obedience, updated by Tick; created on demand
  /// and nulled by its destroy callback.
  /// </summary>
  private FeelingModifier rulerOpinionObedienceModifier;

  public void RulerOpinionObedienceModifierDestroyed(FeelingModifier modifier)
  {
    rulerOpinionObedienceModifier = null;
  }

  /// <summary>
  /// Only members below Noble have obedience. If the kingdom changed, the old obedience is
  /// discarded and the ruler-opinion modifier destroyed so Tick builds a fresh one; a new Obedience
  /// starts at 0. Nobles, rulers and pawns without a kingdom have none. Call after the title is
  /// set, as SetTitle does.
  /// </summary>
  public void SetupObedience()
  {
    if (title.kingdom != null && title.type < PawnTitleType.Noble)
    {
      if (obedience != null && obedience.subject != title.kingdom)
      {
        obedience = null;

        if (rulerOpinionObedienceModifier != null)
          rulerOpinionObedienceModifier.Destroy();
      }

      if (obedience == null)
        obedience = new Obedience(this, title.kingdom, 0);
    }
    else
    {
      obedience = null;
    }
  }

  /// <summary>
  /// Records opInfo as what opInfo.pawn thinks of opInfo.of, keeping only the highest id per pair;
  /// opinions with no pawn, or held by this pawn itself, are not indexed.
  /// </summary>
  private void LearnOpinion(OpinionInformation opInfo)
  {
    if (opInfo.pawn == null)
      return;

    if (opInfo.pawn == this)
      return;

    Dictionary<ISubject, OpinionInformation> opinionData;
    if (knownOpinions.TryGetValue(opInfo.pawn, out opinionData))
    {
      OpinionInformation prevOpinion;

      if (opinionData.TryGetValue(opInfo.of, out prevOpinion))
      {
        if (prevOpinion.id < opInfo.id)
          opinionData[opInfo.of] = opInfo;
      }
      else
      {
        opinionData[opInfo.of] = opInfo;
      }
    }
    else
    {
      opinionData = new Dictionary<ISubject, OpinionInformation>();
      knownOpinions[opInfo.pawn] = opinionData;

      opinionData[opInfo.of] = opInfo;
    }
  }

  /// <summary>
  /// Removes the entry only if it is exactly this info, so a newer opinion learned in the meantime
  /// survives, and drops that pawn's inner map once it is empty.
  /// </summary>
  private void ForgetOpinion(OpinionInformation opInfo)
  {
    if (opInfo.pawn == this)
      return;

    Dictionary<ISubject, OpinionInformation> opinionData;
    if (knownOpinions.TryGetValue(opInfo.pawn, out opinionData))
    {
      OpinionInformation prevOpinion;
      if (opinionData.TryGetValue(opInfo.of, out prevOpinion))
      {
        if (prevOpinion == opInfo)
          opinionData.Remove(opInfo.of);
      }

      if (opinionData.Count == 0)
        knownOpinions.Remove(opInfo.pawn);
    }
  }

  /// <summary>
  /// Scratch lists shared by all pawns: keys are copied out so visitors may add or remove memories
  /// while iterating. Because they are static, a visitor must not call another method that clears
  /// the same list, or the outer foreach sees the list change and throws.
  /// </summary>
  static private List<FeelingReason> shortTermReasonWorkspace = new List<FeelingReason>();
  static private List<FeelingMemory> shortTermMemoryWorkspace = new List<FeelingMemory>();
  static private List<Information> longTermMemoryWorkspace = new List<Information>();

  /// <summary>
  /// Visits each short-term reason's information once, however many memories share that reason;
  /// reasons without information are skipped.
  /// </summary>
  public void VisitShortTermMemories(Action<Information> visitor)
  {
    shortTermReasonWorkspace.Clear();
    shortTermReasonWorkspace.AddRange(shortTermMemories.Keys);

    foreach (FeelingReason reason in shortTermReasonWorkspace)
    {
      if (reason.info != null)
        visitor(reason.info);
    }
  }

  /// <summary>
  /// Visits each memory from the last index down. After each call the index is clamped to Count - 1
  /// so a visitor that removes entries stays in bounds: with three entries, visiting index 2 and
  /// removing two gives a next index of min(1, 0) = 0. A reason whose list disappeared meanwhile
  /// fails the TryGetValue and is skipped.
  /// </summary>
  public void VisitShortTermMemories(ShortTermMemoryVisitor visitor)
  {
    shortTermReasonWorkspace.Clear();
    shortTermReasonWorkspace.AddRange(shortTermMemories.Keys);

    foreach (FeelingReason reason in shortTermReasonWorkspace)
    {
      List<FeelingMemory> memories;
      if (shortTermMemories.TryGetValue(reason, out memories))
      {
        for (int mi = memories.Count - 1; mi >= 0;)
        {
          visitor(memories[mi]);

          mi = Mathf.Min(mi - 1, memories.Count - 1);
        }
      }
    }
  }

  /// <summary>
  /// Same clamped backwards walk, limited to one reason.
  /// </summary>
  public void VisitShortTermMemories(FeelingReason reason, ShortTermMemoryVisitor visitor)
  {
    List<FeelingMemory> memories;
    if (shortTermMemories.TryGetValue(reason, out memories))
    {
      for (int mi = memories.Count - 1; mi >= 0;)
      {
        visitor(memories[mi]);

        mi = Mathf.Min(mi - 1, memories.Count - 1);
      }
    }
  }

  public bool HasShortTermMemory(FeelingReason reason)
  {
    return shortTermMemories.ContainsKey(reason);
  }

  /// <summary>
  /// Files the memory under its reason, creating the list on first use, and indexes an opinion
  /// carried by the reason so ChooseTopic and AddInformation can find it.
  /// </summary>
  public void AddShortTermMemory(FeelingMemory memory)
  {
    List<FeelingMemory> memories;

    if (!shortTermMemories.TryGetValue(memory.reason, out memories))
    {
      memories = new List<FeelingMemory>();
      shortTermMemories[memory.reason] = memories;
    }

    memories.Add(memory);

    OpinionInformation opInfo = memory.reason.info as OpinionInformation;

    if (opInfo != null)
      LearnOpinion(opInfo);
  }

  /// <summary>
  /// Memories not present are ignored. When the last memory of a reason goes, the key is removed
  /// and a carried opinion is forgotten unless long-term memory still holds it.
  /// </summary>
  public void RemoveShortTermMemory(FeelingMemory memory)
  {
    List<FeelingMemory> memories;
    if (shortTermMemories.TryGetValue(memory.reason, out memories) && memories.Contains(memory))
    {
      memories.Remove(memory);

      if (memories.Count == 0)
      {
        if (memory.reason.info is OpinionInformation opInfo && !longTermMemory.ContainsKey(opInfo))
          ForgetOpinion(opInfo);

        shortTermMemories.Remove(memory.reason);
      }
    }
  }

  /// <summary>
  /// Destroys each memory of the reason, walking backwards so the walk stays in bounds if Destroy
  /// removes its memory from this list.
  /// </summary>
  public void RemoveShortTermMemories(FeelingReason reason)
  {
    List<FeelingMemory> memories;
    if (shortTermMemories.TryGetValue(reason, out memories))
    {
      for (int mi = memories.Count - 1; mi >= 0; --mi)
        memories[mi].Destroy();
    }
  }

  /// <summary>
  /// Same as RemoveShortTermMemories applied to every reason, over a snapshot of the keys.
  /// </summary>
  private void ClearShortTermMemory()
  {
    shortTermReasonWorkspace.Clear();
    shortTermReasonWorkspace.AddRange(shortTermMemories.Keys);

    foreach (FeelingReason reason in shortTermReasonWorkspace)
    {
      List<FeelingMemory> memories;
      if (shortTermMemories.TryGetValue(reason, out memories))
      {
        for (int mi = memories.Count - 1; mi >= 0; --mi)
          memories[mi].Destroy();
      }
    }
  }

  /// <summary>
  /// Visits a snapshot of the long-term entries, so the visitor may change long-term memory while
  /// visiting.
  /// </summary>
  public void VisitLongTermMemories(Action<Information> visitor)
  {
    longTermMemoryWorkspace.Clear();
    longTermMemoryWorkspace.AddRange(longTermMemory.Keys);

    foreach (Information info in longTermMemoryWorkspace)
      visitor(info);
  }

  /// <summary>
  /// Overwrites the impact when the info is already remembered; an opinion is indexed for later
  /// lookups.
  /// </summary>
  private void AddLongTermMemory(Information info, float impact)
  {
    longTermMemory[info] = impact;

    OpinionInformation opInfo = info as OpinionInformation;

    if (opInfo != null)
      LearnOpinion(opInfo);
  }

  /// <summary>
  /// Forgets the carried opinion only if no short-term memory still has it as a reason, mirroring
  /// RemoveShortTermMemory.
  /// </summary>
  private void RemoveLongTermMemory(Information info)
  {
    if (longTermMemory.ContainsKey(info))
    {
      OpinionInformation opInfo = info as OpinionInformation;
      if (opInfo != null && !HasShortTermMemory(opInfo))
        ForgetOpinion(opInfo);

      longTermMemory.Remove(info);
    }
  }

  public bool HasLongTermMemory(Information info)
  {
    return longTermMemory.ContainsKey(info);
  }

  /// <summary>
  /// Removes through RemoveLongTermMemory so the opinion index stays in step, over a key snapshot
  /// because removal edits the dictionary.
  /// </summary>
  private void ClearLongTermMemory()
  {
    longTermMemoryWorkspace.Clear();
    longTermMemoryWorkspace.AddRange(longTermMemory.Keys);

    foreach (Information info in longTermMemoryWorkspace)
      RemoveLongTermMemory(info);
  }

  public RaceInformation raceInfo { get; private set; }

  /// <summary>
  /// suppressedTitle holds a Noble-or-higher title parked while the pawn ranks below Noble, for
  /// example when captured, so SetTitle can restore it when the pawn is released with no title.
  /// </summary>
  public PawnTitle suppressedTitle { get; private set; }
  public PawnTitle title { get; private set; }

  [OctSaveIgnoreField]
  private OctScriptContext scriptContext;

  /// <summary>
  /// Allocates the context once and reuses it, clearing and refilling it when the dirty flag is
  /// set; kingdom and ruler are set only while the pawn has a kingdom.
  /// </summary>
  public OctScriptContext GetScriptContext()
  {
    if (scriptContextDirty)
    {
      if (scriptContext == null)
        scriptContext = OctScriptContext.AllocateContext();
      else
        scriptContext.Clear();

      scriptContext.SetValue("pawn", this);

      if (title.kingdom != null)
      {
        scriptContext.SetValue("kingdom", title.kingdom);
        scriptContext.SetValue("ruler", title.kingdom.ruler);
      }
    }

    return scriptContext;
  }

  public InKingdomInformation kingdomInfo { get; private set; }

  /// <summary>
  /// Changes rank inside the current kingdom, deriving the reason from the new rank: Prisoner gives
  /// Captured, Serf gives Serfed, Ruler gives Inherited, anything else Joined.
  /// </summary>
  public KingdomTransferInformation ChangeTitle(PawnTitleType newTitle)
  {
    PawnTransferReason reason = PawnTransferReason.Joined;
    if (newTitle == PawnTitleType.Prisoner)
      reason = PawnTransferReason.Captured;
    else if (newTitle == PawnTitleType.Serf)
      reason = PawnTransferReason.Serfed;
    else if (newTitle == PawnTitleType.Noble)
      reason = PawnTransferReason.Joined;
    else if (newTitle == PawnTitleType.Ruler)
      reason = PawnTransferReason.Inherited;

    return SetTitle(new PawnTitle(title.kingdom, newTitle), reason);
  }

  /// <summary>
  /// Core of every title change, reached from ChangeTitle and Transfer. It restores or clears the
  /// parked title, closes deals, picks a KingdomTransferInformation subclass by old kingdom, new
  /// kingdom and reason, then moves membership, shares knowledge, updates kingdom info, sets up a
  /// ruler, logs research entries and rebuilds obedience, in that order. Toasts appear only when
  /// not silent, in a playing place, while the game state is Playing, with no diorama running and
  /// the character observed.
  /// </summary>
  private KingdomTransferInformation SetTitle(PawnTitle newTitle, PawnTransferReason reason, Pawn by = null, bool silent = false)
  {
    KingdomTransferInformation result = null;

    if (newTitle == PawnTitle.None)
    {
      // A released pawn gets its parked title back only for a controlled player kingdom that is
      // not dissolving, while on the map, and when its opinion strength of the player's ruler
      // casts to 3 or more; a parked Ruler comes back as Noble. Either way the parked title is
      // cleared here, and a direct move to Noble or higher clears it too.
      if (suppressedTitle != PawnTitle.None)
      {
        if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(suppressedTitle.kingdom) && !character.offMap && !Manager<KingdomManager>.Instance.playerKingdom.dissolving && (int)character.pawn.GetOpinionStrength(Manager<KingdomManager>.Instance.playerKingdom.ruler) >= 3)
        {
          newTitle = suppressedTitle;

          if (newTitle.type == PawnTitleType.Ruler)
            newTitle.type = PawnTitleType.Noble;
        }

        suppressedTitle = PawnTitle.None;
      }
    }
    else if (newTitle.type >= PawnTitleType.Noble)
      suppressedTitle = PawnTitle.None;

    // Any open deal with a ruler ends before the title changes.
    CloseDeals();

    // from keeps the state before the change; to names the new kingdom and its ruler, using this
    // pawn as ruler when it becomes Ruler.
    PawnContext from = this;
    PawnContext to = null;

    if (newTitle.kingdom != null)
    {
      if (newTitle.type == PawnTitleType.Ruler)
        to = new PawnContext(this, newTitle.kingdom, this);
      else
        to = new PawnContext(this, newTitle.kingdom, newTitle.kingdom.ruler);
    }
    else
      to = new PawnContext(this, null, null);

    bool celebrate = false;

    if (title.kingdom != null)
    {
      // Same-kingdom change: a capture by one's own kingdom yields ImprisonedInformation; a
      // demotion below Noble parks the old title, and a rise to Noble or higher clears a parked
      // one.
      if (title.kingdom == newTitle.kingdom)
      {
        if (reason == PawnTransferReason.Captured)
        {
          if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
          {
            if (Manager<KingdomManager>.Instance.IsPlayerKingdom(newTitle.kingdom))
            {
              Manager<ToastManager>.Instance.QueueToast(GetName() + " captured!", ToastStinger.Positive, 1f);
              Manager<FactionManager>.Instance.playerFaction.Celebrate(character);
            }
            else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
              Manager<ToastManager>.Instance.QueueToast(GetName() + " captured by " + newTitle.kingdom.pluralName + "!", ToastStinger.Negative, 1f);
            else
              Manager<ToastManager>.Instance.QueueToast(GetName() + " captured by " + newTitle.kingdom.pluralName, ToastStinger.Neutral, 0f);
          }

          if (by != null)
            Manager<KingdomManager>.Instance.Log("Kingdoms", GetLogName() + ": imprisoned by" + by.GetLogName());

          result = new ImprisonedInformation(from, to, newTitle.type, by);
        }

        if (title.type != newTitle.type)
        {
          if (suppressedTitle != PawnTitle.None)
          {
            if (newTitle.type >= PawnTitleType.Noble)
              suppressedTitle = PawnTitle.None;
          }
          else if (newTitle.type < PawnTitleType.Noble)
          {
            suppressedTitle = title;
          }
        }
      }
      else if (newTitle.kingdom != null)
      {
        // Moving between two kingdoms: defection, freeing and capture each build their own
        // information, and the toast's tone depends on whether the player's kingdom gains or loses
        // the pawn.
        if (reason == PawnTransferReason.Defected)
        {
          if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
          {
            if (Manager<KingdomManager>.Instance.IsPlayerKingdom(newTitle.kingdom))
            {
              Manager<ToastManager>.Instance.QueueToast(GetName() + " defected from " + title.kingdom.pluralName + "!", ToastStinger.Positive, 1f);
              celebrate = true;
            }
            else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
              Manager<ToastManager>.Instance.QueueToast(GetName() + " defected to " + newTitle.kingdom.pluralName + "!", ToastStinger.Negative, 1f);
            else
              Manager<ToastManager>.Instance.QueueToast(GetName() + " defected from " + title.kingdom.GetLogName() + " to " + newTitle.kingdom.GetLogName(), ToastStinger.Neutral, 0f);
          }

          Manager<KingdomManager>.Instance.Log("Kingdoms", GetLogName() + ": defected from " + title.kingdom.GetLogName() + " to " + newTitle.kingdom.GetLogName());
          result = new DefectedInformation(from, to, newTitle.type);
        }
        else if (reason == PawnTransferReason.Freed)
        {
          if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
          {
            if (Manager<KingdomManager>.Instance.IsPlayerKingdom(newTitle.kingdom))
            {
              Manager<ToastManager>.Instance.QueueToast(GetName() + " freed!", ToastStinger.Positive, 1f);
              celebrate = true;
            }
            else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
              Manager<ToastManager>.Instance.QueueToast(GetName() + " freed by " + newTitle.kingdom.pluralName + "!", ToastStinger.Negative, 1f);
            else
              Manager<ToastManager>.Instance.QueueToast(GetName() + " freed by " + newTitle.kingdom.GetLogName(), ToastStinger.Neutral, 0f);
          }

          Manager<KingdomManager>.Instance.Log("Kingdoms", GetLogName() + ": freed from " + title.kingdom.GetLogName() + " and recruited into " + newTitle.kingdom.GetLogName());
          result = new FreedInformation(from, to, newTitle.type, by);
        }
        else if (reason == PawnTransferReason.Captured)
        {
          if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
          {
            if (Manager<KingdomManager>.Instance.IsPlayerKingdom(newTitle.kingdom))
            {
              Manager<ToastManager>.Instance.QueueToast(GetName() + " captured!", ToastStinger.Positive, 1f);
              celebrate = true;
            }
            else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
              Manager<ToastManager>.Instance.QueueToast(GetName() + " captured by " + newTitle.kingdom.pluralName + "!", ToastStinger.Negative, 1f);
            else
              Manager<ToastManager>.Instance.QueueToast(GetName() + " captured by " + newTitle.kingdom.GetLogName(), ToastStinger.Neutral, 0f);
          }

          Manager<KingdomManager>.Instance.Log("Kingdoms", GetLogName() + ": captured from " + title.kingdom.GetLogName() + " by " + newTitle.kingdom.GetLogName());
          result = new ImprisonedInformation(from, to, newTitle.type, by);
        }
      }
      else if (reason == PawnTransferReason.KickedOut)
      {
        // Kicked out of a kingdom into none; the toast is positive only when the pawn's character
        // is an enemy of the player's faction.
        if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
        {
          if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
            Manager<ToastManager>.Instance.QueueToast(GetName() + " kicked out!", ToastStinger.Neutral, 0f);
          else if (character.AreEnemies(Manager<FactionManager>.Instance.playerFaction))
            Manager<ToastManager>.Instance.QueueToast(GetName() + " kicked out of " + title.kingdom.GetLogName(), ToastStinger.Positive, 1f);
          else
            Manager<ToastManager>.Instance.QueueToast(GetName() + " kicked out of " + title.kingdom.GetLogName(), ToastStinger.Neutral, 0f);
        }

        Manager<KingdomManager>.Instance.Log("Kingdoms", title.kingdom.ruler.GetLogName() + ": kicked " + GetLogName() + " out");
        result = new KickedOutInformation(from, to, newTitle.type);
      }
      else if (reason == PawnTransferReason.Deserted)
      {
        if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
        {
          if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
            Manager<ToastManager>.Instance.QueueToast(GetName() + " deserted!", ToastStinger.Negative, 1f);
          else if (character.AreEnemies(Manager<FactionManager>.Instance.playerFaction))
            Manager<ToastManager>.Instance.QueueToast(GetName() + " deserted " + title.kingdom.GetLogName(), ToastStinger.Positive, 1f);
          else
            Manager<ToastManager>.Instance.QueueToast(GetName() + " deserted " + title.kingdom.GetName(), ToastStinger.Neutral, 0f);
        }

        result = new DesertedInformation(from, to, newTitle.type);
        Manager<KingdomManager>.Instance.Log("Kingdoms", GetLogName() + ": deserted from " + title.kingdom.GetLogName() + (result.reason != null ? " because " + result.reason.ToString() : null));
      }
      else if (reason == PawnTransferReason.Freed)
      {
        if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
        {
          if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
            Manager<ToastManager>.Instance.QueueToast(GetName() + " freed!", ToastStinger.Negative, 1f);
          else
            Manager<ToastManager>.Instance.QueueToast(GetName() + " freed", ToastStinger.Neutral, 0f);
        }

        Manager<KingdomManager>.Instance.Log("Kingdoms", GetLogName() + ": freed from " + title.kingdom.GetLogName());
        result = new FreedInformation(from, to, newTitle.type, by);
      }
      else if (reason == PawnTransferReason.Escaped)
      {
        if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
        {
          if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
            Manager<ToastManager>.Instance.QueueToast(GetName() + " escaped!", ToastStinger.Negative, 1f);
          else
            Manager<ToastManager>.Instance.QueueToast(GetName() + " escaped", ToastStinger.Neutral, 0f);
        }

        Manager<KingdomManager>.Instance.Log("Kingdoms", GetLogName() + ": escaped from " + title.kingdom.GetLogName());
        result = new EscapedInformation(from, to, newTitle.type);
      }
    }
    else if (newTitle.kingdom != null)
    {
      // Entering a kingdom from none: a capture imprisons, joining yields JoinedInformation,
      // founding yields FoundedKingdomInformation, and any other reason creates no information.
      if (reason == PawnTransferReason.Captured)
      {
        if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
        {
          if (Manager<KingdomManager>.Instance.IsPlayerKingdom(newTitle.kingdom))
          {
            Manager<ToastManager>.Instance.QueueToast(GetName() + " captured!", ToastStinger.Positive, 1f);
            Manager<FactionManager>.Instance.playerFaction.Celebrate(character);
          }
          else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
            Manager<ToastManager>.Instance.QueueToast(GetName() + " captured by " + newTitle.kingdom.pluralName + "!", ToastStinger.Negative, 1f);
          else
            Manager<ToastManager>.Instance.QueueToast(GetName() + " captured by " + newTitle.kingdom.pluralName, ToastStinger.Neutral, 0f);
        }

        Manager<KingdomManager>.Instance.Log("Kingdoms", GetLogName() + ": captured by " + newTitle.kingdom.GetLogName());
        result = new ImprisonedInformation(from, to, newTitle.type, by);
      }
      else if (reason == PawnTransferReason.Joined)
      {
        if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
        {
          if (Manager<KingdomManager>.Instance.IsPlayerKingdom(newTitle.kingdom))
          {
            Manager<ToastManager>.Instance.QueueToast(GetName() + " joined!", ToastStinger.Positive, 1f);
            Manager<FactionManager>.Instance.playerFaction.Celebrate(null);
          }
          else
            Manager<ToastManager>.Instance.QueueToast(GetName() + " joined " + newTitle.kingdom.pluralName, ToastStinger.Neutral, 0f);
        }

        result = new JoinedInformation(from, to, newTitle.type);
      }
      else if (reason == PawnTransferReason.Founded)
        result = new FoundedKingdomInformation(from, to, newTitle.type);
    }
    else if (reason == PawnTransferReason.Captured)
    {
      // Captured with neither an old nor a new kingdom, so the toast names the pawn's party and
      // the log names the captor's party.
      if (place != null && place.playing && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !silent && DioramaBooth.Instance.dioramaFSM == null && character.observed)
      {
        if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
          Manager<ToastManager>.Instance.QueueToast(GetName() + " captured by " + party.GetName() + "!", ToastStinger.Negative, 1f);
        else
          Manager<ToastManager>.Instance.QueueToast(GetName() + " captured by " + party.GetName(), ToastStinger.Neutral, 0f);
      }
      Manager<KingdomManager>.Instance.Log("Kingdoms", GetLogName() + ": Captured by " + by.party.GetLogName());
      result = new ImprisonedInformation(from, to, newTitle.type, by);
    }

    // Leaves the old kingdom before title is overwritten, since RemoveMember is called on the
    // kingdom still held in title.
    if (title != PawnTitle.None && newTitle.kingdom != title.kingdom)
      title.kingdom.RemoveMember(this);

    PawnTitle prevTitle = title;

    if (newTitle == PawnTitle.None)
      title = PawnTitle.None;
    else
    {
      // A Noble-or-higher pawn moving into another kingdom below Noble parks its old title for the
      // release path at the top.
      if (newTitle.kingdom != null && newTitle.type < PawnTitleType.Noble && title.type >= PawnTitleType.Noble && newTitle.kingdom != title.kingdom)
        suppressedTitle = title;

      title = newTitle;
    }

    // AddMember runs only on an actual kingdom change, so a rank change inside a kingdom keeps a
    // single membership.
    if (title.kingdom != null)
    {
      if (title.kingdom != prevTitle.kingdom)
        title.kingdom.AddMember(this);

      if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
      {
        // All shared items are added while the diplomacy queue is held, and the filter for
        // non-rulers matches the forwarding rule in AddInformation.
        using (title.kingdom.HoldDiplomacyQueue())
        { 
          // Inform the new kingdom of things the pawn knows
          if (title.type == PawnTitleType.Ruler)
            VisitInformation(title.kingdom.AddInformation);
          else if (title.type >= PawnTitleType.Serf)
          {
            VisitInformation((Information info) =>
            {
              switch (info)
              {
                case OpinionInformation _:
                case AlignmentInformation _:
                  title.kingdom.AddInformation(info);
                  break;
              }
            });
          }
        }
      }
    }

    if (to.kingdom != from.kingdom)
    {
      if (from.kingdom != null)
        Manager<KingdomManager>.Instance.Log("Kingdoms", from.kingdom.GetLogName() + ": " + from.kingdom.members.Count + " members");

      if (to.kingdom != null)
        Manager<KingdomManager>.Instance.Log("Kingdoms", to.kingdom.GetLogName() + ": " + to.kingdom.members.Count + " members");
    }

    // A transfer information supplies the new InKingdomInformation; a rank change without one gets
    // a fresh record of the new context and rank.
    InKingdomInformation newInfo = null;
    if (result != null)
      newInfo = result.newKingdomInfo;
    else
      newInfo = new InKingdomInformation(to, newTitle.type, null);

    UpdateKingdomInfo(newInfo);

    // Rulers of non-player kingdoms roll principles on taking the throne; SetRuler runs afterwards
    // in every case.
    if (title.type == PawnTitleType.Ruler)
    {
      if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
        RollPriniciples();

      title.kingdom.SetRuler(this);
    }

    // Research log entries mark crossings of the Prisoner line for the player's kingdom: a
    // prisoner released into membership, a member imprisoned, a non-prisoner arriving from
    // elsewhere, or a non-prisoner leaving.
    if (Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
    {
      if (title.kingdom == prevTitle.kingdom)
      {
        if (title.type > PawnTitleType.Prisoner)
        {
          if (prevTitle.type == PawnTitleType.Prisoner)
            new MembershipChangedResearchLogEntry(this, result);
        }
        else if (prevTitle.type > PawnTitleType.Prisoner)
        {
          if (title.type == PawnTitleType.Prisoner)
            new MembershipChangedResearchLogEntry(this, result);
        }
      }
      else
      {
        if (title.type > PawnTitleType.Prisoner)
          new MembershipChangedResearchLogEntry(this, result);
      }
    }
    else if (Manager<KingdomManager>.Instance.IsPlayerKingdom(prevTitle.kingdom))
    {
      if (prevTitle.type > PawnTitleType.Prisoner)
        new MembershipChangedResearchLogEntry(this, result);
    }

    // Notifies the character, ends important conversations and rebuilds obedience for the new
    // title; a celebration requested by the toasts runs last.
    character.TitleChanged();

    ClearImportantConversations();

    SetupObedience();

    if (celebrate)
      Manager<FactionManager>.Instance.playerFaction.Celebrate(null);

    return result;
  }

  /// <summary>
  /// Refreshes the kingdom record with the same rank, citing the information that caused the ruler
  /// change.
  /// </summary>
  public void RulerChanged(Information reason)
  {
    UpdateKingdomInfo(new InKingdomInformation(this, title.type, reason));
  }

  /// <summary>
  /// Marks the old record out of date and, when the new one has an entering event, sets that event
  /// as the old record's leaving event; the script context is marked dirty either way.
  /// </summary>
  private void UpdateKingdomInfo(InKingdomInformation newInfo)
  {
    if (kingdomInfo != null)
    {
      kingdomInfo.OutOfDate();

      if (newInfo.entered != null)
        kingdomInfo.SetLeft(newInfo.entered);
    }

    kingdomInfo = newInfo;
    scriptContextDirty = true;
  }

  public FeelingModifier deals { get; private set; }

  public MoralInteractionInformation buriedInformation { get; private set; }

  /// <summary>
  /// This and the exhumed and butchered records are created on the first call only; later calls
  /// keep the first actor.
  /// </summary>
  public void Buried(Pawn by)
  {
    if (buriedInformation == null)
      buriedInformation = new MoralInteractionInformation(by, this, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Buried"));
  }

  public MoralInteractionInformation exhumedInformation { get; private set; }

  public void Exhumed(Pawn by)
  {
    if (exhumedInformation == null)
      exhumedInformation = new MoralInteractionInformation(by, this, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Exhumed"));
  }

  public MoralInteractionInformation butcheredInformation { get; private set; }

  public void Butchered(Pawn by)
  {
    if (butcheredInformation == null)
      butcheredInformation = new MoralInteractionInformation(by, this, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Butchered"));
  }

  public bool destroying { get; private set; }
  public bool destroyed { get; private set; }

  /// <summary>
  /// While any conversation is present, OpinionBasedTransfersAllowed returns false;
  /// ClearImportantConversations destroys them backwards, which stays in bounds if each Destroy
  /// removes itself through RemoveImportantConversation.
  /// </summary>
  public List<ImportantConversation> importantConversations { get; private set; } = new List<ImportantConversation>();
  public void AddImportantConversation(ImportantConversation conversation)
  {
    importantConversations.Add(conversation);
  }

  public void RemoveImportantConversation(ImportantConversation conversation)
  {
    importantConversations.Remove(conversation);
  }

  public void ClearImportantConversations()
  {
    for (int ci = importantConversations.Count - 1; ci >= 0; --ci)
      importantConversations[ci].Destroy();
  }

  /// <summary>
  /// Records the death as information first, then tears the pawn down. When another faction's pawn
  /// killed it, the raid comes from this pawn's party quest, else the causer's, else the faction
  /// manager's raid between both factions when the place is playing; the war comes from the raid or
  /// from the two kingdoms.
  /// </summary>
  public void Die(Pawn causer, bool blameWarden)
  {
    if (causer != null)
    {
      RaidInformation raid = null;
      WarInformation war = null;

      if (character.faction != causer.character.faction)
      {
        if (party != null && party.quest is RaidQuest raidQuest)
          raid = raidQuest.raidInfo;

        if (raid == null && causer.party != null && causer.party.quest is RaidQuest raidQuestCauser)
          raid = raidQuestCauser.raidInfo;

        if (raid == null && place != null && place.playing)
          raid = Manager<FactionManager>.Instance.GetRaid(new BattleSide(character.faction), new BattleSide(causer.character.faction));

        if (raid != null)
        {
          Manager<KingdomManager>.Instance.Log("Raids", causer.GetLogName() + ": killed " + GetLogName() + "!");
          war = raid.war;
        }

        if (war == null && title.kingdom != null)
          war = title.kingdom.GetWar(causer.title.kingdom);
      }

      // Both kinds of death information are created inside a transfer block, so reactions to the
      // death cannot start kicks or desertions during teardown.
      using (BlockOpinionBasedTransfers())
        new KilledInformation(causer, this, raid, war);
    }
    else if (character != null)
    {
      Manager<KingdomManager>.Instance.Log("Pawns", GetLogName() + ": died at the age of " + OctoberMath.FloorToInt(character.age));
      using (BlockOpinionBasedTransfers())
        new DiedInformation(this);
    }

    if (Manager<KingdomManager>.Instance.localMage == this)
      Manager<KingdomManager>.Instance.SetLocalMage(null);

    // When blame is requested, the place's ruler gets an AllowedDeath interaction unless the dead
    // pawn is that ruler or its kingdom is at war with the place's kingdom.
    if (blameWarden && place != null && place.kingdom != null && this != place.kingdom.ruler)
    {
      bool atWar = false;

      if (title.kingdom != null && place.kingdom.GetWar(title.kingdom) != null)
        atWar = true;

      if (!atWar)
        new MoralInteractionInformation(place.kingdom.ruler, this, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.AllowedDeath"));
    }

    if (beh != null)
      UnityEngine.Object.Destroy(beh.gameObject);

    if (party != null)
      party.RemoveMember(this);

    if (title.kingdom != null)
    {
      title.kingdom.MemberDied(this);
      Manager<KingdomManager>.Instance.Log("Kingdoms", title.kingdom.GetLogName() + ": " + title.kingdom.members.Count + " members");
    }

    kingdomInfo.OutOfDate();

    if (place != null)
      place.RemoveFromPlace(this);

    ClearImportantConversations();

    // Each pass opens a fresh enumerator, destroys one opinion and breaks, which avoids changing
    // the dictionary under an active enumeration; the loop ends only because each Opinion.Destroy
    // must remove its entry from subjectOpinions.
    while (subjectOpinions.Count > 0)
    {
      foreach (KeyValuePair<ISubject, Opinion> item in subjectOpinions)
      {
        item.Value.Destroy();
        break;
      }
    }

    if (professionInfo != null)
      professionInfo.OutOfDate();

    // Research, both memory stores and the two size modifiers are cleared; the modifier fields are
    // nulled here as well as by their destroy callbacks.
    researchProgress.Clear();

    ClearLongTermMemory();
    ClearShortTermMemory();

    if (rulerKingdomSizeModifier != null)
    {
      rulerKingdomSizeModifier.Destroy();
      rulerKingdomSizeModifier = null;
    }

    if (visitingKingdomSizeOpinion != null)
    {
      visitingKingdomSizeOpinion.Destroy();
      visitingKingdomSizeOpinion = null;
    }

    if (important)
      ClearImportant();

    // Unregistering from the KingdomManager is the last step, after every other link is cut.
    Manager<KingdomManager>.Instance.RemovePawn(this);
  }

  /// <summary>
  /// Visits everything the pawn knows or that describes it: short- and long-term memories, the
  /// information behind each opinion, and its death, burial, exhumation, butchering, profession,
  /// alignment, race, size-preference and kingdom records. An item held in both memory stores is
  /// visited twice.
  /// </summary>
  public void VisitInformation(Action<Information> visitor)
  {
    VisitShortTermMemories(visitor);
    VisitLongTermMemories(visitor);

    foreach (KeyValuePair<ISubject, Opinion> pair in subjectOpinions)
    {
      if (pair.Value.information != null)
        visitor(pair.Value.information);
    }

    if (deathInformation != null)
      visitor(deathInformation);

    if (buriedInformation != null)
      visitor(buriedInformation);

    if (exhumedInformation != null)
      visitor(exhumedInformation);

    if (butcheredInformation != null)
      visitor(butcheredInformation);

    if (professionInfo != null)
      visitor(professionInfo);

    if (alignmentInfo != null)
      visitor(alignmentInfo);

    if (raceInfo != null)
      visitor(raceInfo);

    if (kingdomSizePreferenceInfo != null)
      visitor(kingdomSizePreferenceInfo);

    if (kingdomInfo != null)
      visitor(kingdomInfo);
  }

  /// <summary>
  /// Static scratch lists for key snapshots in ChooseTopic; their contents only matter during one
  /// call.
  /// </summary>
  public static List<ISubject> subjectCache = new List<ISubject>();
  public static List<Information> informationCache = new List<Information>();

  /// <summary>
  /// Picks one information by weighted reservoir sampling: each candidate with a positive score
  /// replaces the current pick with probability score divided by the running total, so the final
  /// choice is proportional to score. Example: scores 1 then 3 take the first, then replace it with
  /// chance 3/4, a 25%/75% split. Returns null when nothing scores above zero.
  /// </summary>
  public Information ChooseTopic(Pawn listener, ISubject about = null, LightTopics topics = LightTopics.Anything, Information.InformationScoreModifier modifier = null, string debugExtension = null)
  {
    StreamWriter debugOutput = null;

    // In debug builds with a debugExtension, every scored candidate is written to a file under
    // persistentDataPath, with the current pick marked by an asterisk.
    if (Debug.isDebugBuild && debugExtension != null)
      debugOutput = new StreamWriter(Application.persistentDataPath + "/" + "chooseTopic." + debugExtension, false, Encoding.Default);

    // Steering applies half the time, only with a listener and no subject given; a non-party pawn
    // at its own home facing a party visitor from another kingdom names its own ruler.
    if (listener != null && about == null && UnityEngine.Random.value <= 0.5f)
    {
      // Make envoys more likely to talk about the other kingdom if at home, their own kingdom when not at home
      if (party != null && place != null)
      {
        if (party.quest is EnvoyQuest envoyQuest)
        {
          if (place == title.kingdom.home)
          {
            if (envoyQuest.targetPlace != null && envoyQuest.targetPlace.kingdom != null)
              about = envoyQuest.targetPlace.kingdom.ruler;
          }
          else
            about = title.kingdom.ruler;
        }
      }
      else if (listener.party != null && title.kingdom != null && place == title.kingdom.home && listener.title.kingdom != title.kingdom)
        about = title.kingdom.ruler;
    }

    Information info = null;
    float total = 0;

    // The modifier scales the score before the positivity test, so returning 0 removes a
    // candidate; a match on the about subject then adds 100, well above the fixed weights used
    // below.
    void ScoreInfo(Information potInfo, float score)
    {
      if (potInfo == null)
        return;

      if (modifier != null)
        score *= modifier(this, listener, potInfo);

      if (score > 0)
      {
        if (about != null && potInfo.IncludesSubject(about))
          score += 100;

        total += score;

        if ((UnityEngine.Random.value * total) <= score)
          info = potInfo;
      }

      if (debugOutput != null)
        debugOutput.WriteLine(potInfo.GetDetails(this) + ": " + score + (info == potInfo ? "*" : ""));
    }

    // Long-term memories score 0.25 + impact × 1.5; when thinking alone about something also in
    // short-term memory the multiplier drops to 0.25. Example: impact 1 scores 1.75, or 0.5 while
    // still fresh.
    if ((topics & LightTopics.Information) == LightTopics.Information)
    {
      informationCache.Clear();
      informationCache.AddRange(longTermMemory.Keys);

      foreach (Information potInfo in informationCache)
      {
        float impact;
        if (longTermMemory.TryGetValue(potInfo, out impact))
        {
          float multiplier = 1.5f;

          if (listener == null && HasShortTermMemory(potInfo))
            multiplier = 0.25f;

          ScoreInfo(potInfo, 0.25f + (impact * multiplier));
        }
      }
    }

    // With a pawn subject, its alignment (10) and size preference (1) count when known, along with
    // every opinion this pawn knows it holds, weighted by (|value| + 0.01) × 2 × subject
    // importance, the 0.01 keeping neutral opinions just above zero. Own alignment, preference and
    // opinions follow, own opinions at factor 4.
    if ((topics & LightTopics.OpinionsAndRelationships) == LightTopics.OpinionsAndRelationships)
    {
      if (about is Pawn pawn)
      {
        if (Knows(pawn.alignmentInfo))
          ScoreInfo(pawn.alignmentInfo, 10);

        if (Knows(pawn.kingdomSizePreferenceInfo))
          ScoreInfo(pawn.kingdomSizePreferenceInfo, 1);

        Dictionary<ISubject, OpinionInformation> knownOpinionsOfPawn;
        if (knownOpinions.TryGetValue(pawn, out knownOpinionsOfPawn))
        {
          subjectCache.Clear();
          subjectCache.AddRange(knownOpinionsOfPawn.Keys);

          foreach (ISubject ofSubject in subjectCache)
          {
            OpinionInformation knownOpinion;
            if (knownOpinionsOfPawn.TryGetValue(ofSubject, out knownOpinion))
              ScoreInfo(knownOpinion, (Mathf.Abs(Opinion.ToValue(knownOpinion.strength)) + 0.01f) * 2 * ofSubject.GetImportance());
          }
        }
      }

      ScoreInfo(alignmentInfo, 10);
      ScoreInfo(kingdomSizePreferenceInfo, 1);

      subjectCache.Clear();
      subjectCache.AddRange(subjectOpinions.Keys);

      foreach (ISubject subject in subjectCache)
      {
        Opinion opinion;
        if (subjectOpinions.TryGetValue(subject, out opinion))
          ScoreInfo(opinion.information, (Mathf.Abs(opinion.GetValue(false)) + 0.01f) * 4 * opinion.subject.GetImportance());
      }
    }

    // Needs score 25 when Subceeded and 5 when Unmet; other satisfaction states are not scored.
    if ((topics & LightTopics.Needs) == LightTopics.Needs && character.needs != null)
    {
      foreach (CharacterNeed need in character.needs.needs)
      {
        if (need.information is NeedInformation needInfo)
        {
          switch (needInfo.satisfaction)
          {
            case CharacterNeedSatisfaction.Subceeded:
              ScoreInfo(needInfo, 25.0f);
              break;
            case CharacterNeedSatisfaction.Unmet:
              ScoreInfo(needInfo, 5);
              break;
          }
        }
      }
    }

    if ((topics & LightTopics.Needs) == LightTopics.Needs && character.needs != null)
    {
      foreach (CharacterNeed need in character.needs.needs)
      {
        if (need.information is NeedInformation needInfo)
        {
          switch (needInfo.satisfaction)
          {
            case CharacterNeedSatisfaction.Subceeded:
              ScoreInfo(needInfo, 10.0f);
              break;
            case CharacterNeedSatisfaction.Unmet:
              ScoreInfo(needInfo, 1);
              break;
          }
        }
      }
    }

    if (debugOutput != null)
      debugOutput.Close();

    return info;
  }

  /// <summary>
  /// Animals always say their type's animal line. Spoken lines, unlike thoughts, are logged and
  /// raise Social by 8 when there is a listener and the character is on the map; only on-map
  /// characters show the line.
  /// </summary>
  public void Speak(string line, Pawn listener = null, Information info = null, bool thought = false)
  {
    if (character.type.genus == CharacterType.Genus.Animal)
      line = character.type.animalLine;

    if (!thought)
    {
      if (!character.offMap && listener != null)
        character.stats.DeltaStat("Social", 8);
      Manager<KingdomManager>.Instance.Log("Speech", GetLogName() + ": " + line);
    }

    if (!character.offMap)
      character.Speak(line, listener?.character, info, thought);
  }

  /// <summary>
  /// Only sets the destination; Tick moves pos toward it.
  /// </summary>
  public void GoTo(Vector3 pos)
  {
    targetPos = pos;
  }

  /// <summary>
  /// Teleports: target and position are both set so Tick does not move the pawn, and the scene
  /// object goes to pos offset by 1000 along forward and right, the same offset Tick and PostLoad
  /// use.
  /// </summary>
  public void SetPosition(Vector3 pos)
  {
    targetPos = pos;
    this.pos = pos;

    if (beh != null)
      beh.transform.position = pos + (Vector3.forward * 1000) + (Vector3.right * 1000);
  }

  /// <summary>
  /// Generates the character for the race, starts at the origin with race and no-kingdom records,
  /// schedules the first idle thought with jitter and registers with the KingdomManager.
  /// </summary>
  public Pawn(CharacterType race, int targetAmbition)
  {
    Manager<CharacterManager>.Instance.GenerateCharacter(race, this, targetAmbition);
    SetPosition(Vector3.zero);
    raceInfo = new RaceInformation(this);
    kingdomInfo = new InKingdomInformation(this, PawnTitleType.None, null);
    nextThought = Manager<TimeManager>.Instance.seconds + (60 * HoursBetweenThoughts) * OctoberMath.DistributedRandom(0.5f, 1.5f, 2);
    Manager<KingdomManager>.Instance.AddPawn(this);
  }

  /// <summary>
  /// Save-load constructor: does no setup itself; PostLoad builds the scene object and migrates
  /// older data.
  /// </summary>
  public Pawn(OctSaveInitializer initializer)
  {
  }

  /// <summary>
  /// Skips destroyed pawns. Living pawns get a scene object scaled 0.5 for rulers and 0.25
  /// otherwise, deprecated stores are migrated, and knownOpinions, which is never saved, is rebuilt
  /// from everything the pawn knows. Dead pawns drop the deprecated data and destroy their
  /// opinions.
  /// </summary>
  public void PostLoad()
  {
    if (destroyed)
      return;

    if (!character.dead)
    {
      GameObject pawnObject = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[39]);
      pawnObject.transform.parent = ManagerBehavior.Instance.transform;
      SetBeh(pawnObject.GetComponent<PawnBehavior>());
      beh.transform.position = pos + (Vector3.forward * 1000) + (Vector3.right * 1000);
      beh.transform.localScale = title.kingdom != null && title.kingdom.ruler == this ? new Vector3(0.5f, 0.5f, 0.5f) : new Vector3(0.25f, 0.25f, 0.25f);

      if (opinions != null)
      {
        foreach (Opinion opinion in opinions)
          subjectOpinions[opinion.subject] = opinion;

        opinions = null;
      }

      // The flat information set of older saves keeps only the major event kinds, which enter
      // long-term memory with impact 0 unless already there.
      if (information != null)
      {
        foreach (Information info in information)
        {
          switch (info)
          {
            case KingdomTransferInformation _:
            case DiedInformation _:
            case KilledInformation _:
            case WarInformation _:
            case DeclaredWarInformation _:
            case ConqueredInformation _:
            case AcceptedPeaceInformation _:
              if (!HasLongTermMemory(info))
                AddLongTermMemory(info, 0);
              break;
          }
        }

        information = null;
      }

      if (shortTermMemory != null)
      {
        foreach (FeelingMemory memory in shortTermMemory)
          AddShortTermMemory(memory);

        shortTermMemory = null;
      }

      VisitInformation((Information known) => {
        if (known is OpinionInformation opInfo)
          LearnOpinion(opInfo);
      });

      if (character.wants != null)
        character.wants.UpdateOffMapPrestige();
    }
    else
    {
      opinions = null;
      information = null;
      shortTermMemory = null;

      while (subjectOpinions.Count > 0)
      {
        foreach (KeyValuePair<ISubject, Opinion> item in subjectOpinions)
        {
          item.Value.Destroy();
          break;
        }
      }
    }
  }

  /// <summary>
  /// Guarded by destroying against re-entry during teardown and by destroyed against repeats;
  /// detaches from party, place, kingdom (only while alive), scene object, character, importance
  /// and the mage role before unregistering.
  /// </summary>
  public void Destroy()
  {
    if (destroying)
      return;

    if (destroyed)
      return;

    destroying = true;

    if (party != null)
      party.RemoveMember(this);

    if (place != null)
      place.RemoveFromPlace(this);

    if (character != null && !character.dead && title.kingdom != null)
      title.kingdom.RemoveMember(this);

    if (beh != null)
    {
      UnityEngine.Object.Destroy(beh.gameObject);
      beh = null;
    }

    if (character != null)
      character.Destroy();

    if (important)
      ClearImportant();

    if (Manager<KingdomManager>.Instance.localMage == this)
      Manager<KingdomManager>.Instance.SetLocalMage(null);

    Manager<KingdomManager>.Instance.RemovePawn(this);
    destroyed = true;
  }

  /// <summary>
  /// Drops both memory stores, which carry the attribute that leaves them out of startup saves.
  /// </summary>
  public void StripStartupSave()
  {
    ClearLongTermMemory();
    ClearShortTermMemory();
  }

  /// <summary>
  /// Turns a signed strength into a multiplier: positive s gives 1 + s/2, negative s gives 1 / (1 -
  /// 2s). Examples: 1 gives 1.5, 0 gives 1, -1 gives 1/3, -0.25 gives 2/3.
  /// </summary>
  public static float ValuationStrengthToMultiplier(float strength)
  {
    float multiplier = 0;

    if (strength > 0)
      multiplier = 1 + strength * 0.5f;
    else
      multiplier = 1 / (1 - strength * 2);

    return multiplier;
  }

  /// <summary>
  /// Forces a fresh roll by clearing the flag and the list before rolling.
  /// </summary>
  public void RerollValuations()
  {
    rolledValuations = false;
    valuations = null;
    RollValuations();
  }

  /// <summary>
  /// Runs once until rerolled. Each non-neutral opinion of an item filter, job or positively valued
  /// character type becomes a valuation whose multiplier comes from the opinion value jittered
  /// between 0.75 and 1.25. Then each PawnManager criterion scores the pawn through a script
  /// context holding "pawn"; a strength s applies with probability |s|^1.5 (s = 0.5 gives about
  /// 0.35), adding a multiplier to an existing valuation of matching type or to a new instance.
  /// </summary>
  public void RollValuations()
  {
    if (rolledValuations)
      return;

    rolledValuations = true;

    OctScriptContext valuationContext = OctScriptContext.AllocateContext();
    valuationContext.SetValue("pawn", this);

    foreach (KeyValuePair<ISubject, Opinion> pair in subjectOpinions)
    {
      if (pair.Value.GetStrength() == Opinion.Strength.NoOpinion)
        continue;

      if (pair.Key is IItemFilter filter)
      {
        float strength = pair.Value.GetValue(false) * (0.75f + UnityEngine.Random.value * 0.5f);
        PawnValuation valuation = new ItemFilterPawnValuation(this, filter, true);
        new PawnValuationMultiplier(valuation, null, ValuationStrengthToMultiplier(strength));
      }
      else if (pair.Key is Job job)
      {
        float strength = pair.Value.GetValue(false) * (0.75f + UnityEngine.Random.value * 0.5f);
        PawnValuation valuation = new JobBuffPawnValuation(this, job);
        new PawnValuationMultiplier(valuation, null, ValuationStrengthToMultiplier(strength));
      }
      else if (pair.Key is CharacterType characterType && characterType.value > 0)
      {
        float strength = pair.Value.GetValue(false) * (0.75f + UnityEngine.Random.value * 0.5f);
        PawnValuation valuation = new CharacterTypePawnValuation(this, characterType);
        new PawnValuationMultiplier(valuation, null, ValuationStrengthToMultiplier(strength));
      }
    }

    foreach (PawnValuationModifierCriteria criteria in Manager<PawnManager>.Instance.modifierCriteria)
    {
      float strength = criteria.modifier * criteria.Score(valuationContext) * (0.75f + UnityEngine.Random.value * 0.5f);

      if (UnityEngine.Random.value <= Mathf.Pow(Mathf.Abs(strength), 1.5f))
      {
        PawnValuation valuation = null;

        if (valuations != null)
        {
          foreach (PawnValuation existing in valuations)
          {
            if (criteria.valuationType.Matches(existing))
            {
              valuation = existing;
              break;
            }
          }
        }

        if (valuation == null)
          valuation = criteria.valuationType.Instance(this);

        new PawnValuationMultiplier(valuation, criteria, ValuationStrengthToMultiplier(strength));
      }
    }

    valuationContext.Free();
  }

  /// <summary>
  /// Raising the valuation to the fourth power widens differences: 1.2 becomes about 2.07 and 0.8
  /// about 0.41.
  /// </summary>
  public float ItemTypePreference(IItemType type)
  {
    return Mathf.Pow(GetValuation(type, true, 1), 4);
  }

  public float ItemBuffPreference(InstancedItemBuffDefinition buffDef)
  {
    return Mathf.Pow(ItemBuffValuation(buffDef, true, 1), 4);
  }

  /// <summary>
  /// For a member from Serf up who is not the ruler, the ruler's valuation is folded in at half
  /// scale, then each job-buff valuation of this pawn multiplies in.
  /// </summary>
  public float ItemBuffValuation(InstancedItemBuffDefinition buffDef, bool includeRuler, float scale)
  {
    float result = 1;

    if (title.kingdom != null && title.type >= PawnTitleType.Serf && this != title.kingdom.ruler)
    {
      scale *= 0.5f;
      result *= title.kingdom.ruler.ItemBuffValuation(buffDef, false, scale);
    }

    if (valuations != null)
    {
      foreach (PawnValuation valuation in valuations)
      {
        if (valuation is JobBuffPawnValuation jobValuation)
          result *= jobValuation.GetMultiplier(buffDef, scale);
      }
    }

    return result;
  }

  /// <summary>
  /// Product of every valuation's multiplier for the valuable, rolling valuations on first use.
  /// With includeRuler, a non-ruler member from Serf up multiplies in the ruler's valuation at half
  /// scale; the nested call passes false, so only one level is followed.
  /// </summary>
  public float GetValuation(IPawnValuable valuable, bool includeRuler = false, float scale = 1)
  {
    float result = 1;

    if (includeRuler && title.kingdom != null && title.type >= PawnTitleType.Serf && this != title.kingdom.ruler)
    {
      scale *= 0.5f;
      result *= title.kingdom.ruler.GetValuation(valuable, false, scale);
    }

    if (!rolledValuations)
      RollValuations();

    if (valuations != null)
    {
      foreach (PawnValuation valuation in valuations)
        result *= valuation.GetMultiplier(valuable, scale);
    }

    return result;
  }

  /// <summary>
  /// Fills a trade tooltip. A subordinate member's and its ruler's valuations are summed at half
  /// weight each and both opinions of the player's ruler are shown; otherwise the pawn's own
  /// valuations count at full weight with one opinion label. Opinion labels are coloured by the
  /// strength's index into preferenceColors.
  /// </summary>
  public void PopulateTradeTooltip(UIWindowBehavior window)
  {
    List<SummedPawnValuation> summed = new List<SummedPawnValuation>();
    bool includesRuler = false;

    if (title.kingdom != null && title.type >= PawnTitleType.Serf && this != title.kingdom.ruler)
    {
      includesRuler = true;

      if (valuations != null)
      {
        foreach (PawnValuation valuation in valuations)
          valuation.PopulateSummedValuation(summed, 0.5f, null);
      }

      if (title.kingdom.ruler.valuations != null)
      {
        foreach (PawnValuation valuation in title.kingdom.ruler.valuations)
          valuation.PopulateSummedValuation(summed, 0.5f, null);
      }
    }

    if (!includesRuler)
    {
      if (valuations != null)
      {
        foreach (PawnValuation valuation in valuations)
          valuation.PopulateSummedValuation(summed, 1, null);
      }

      if (Manager<KingdomManager>.Instance.playerKingdom.ruler != null)
      {
        Opinion opinion = GetOpinion(Manager<KingdomManager>.Instance.playerKingdom.ruler);

        if (opinion != null)
          Manager<UIManager>.Instance.AddLabel(window, opinion.ToString(), false).SetFontColor(ManagerBehavior.Instance.preferenceColors[(int)opinion.GetStrength()]).SizeWidthToContent();
      }
    }
    else if (Manager<KingdomManager>.Instance.playerKingdom.ruler != null)
    {
      Opinion opinion = GetOpinion(Manager<KingdomManager>.Instance.playerKingdom.ruler);

      if (opinion != null)
        Manager<UIManager>.Instance.AddLabel(window, opinion.information.ToString(), false).SetFontColor(ManagerBehavior.Instance.preferenceColors[(int)opinion.GetStrength()]).SizeWidthToContent();

      opinion = title.kingdom.ruler.GetOpinion(Manager<KingdomManager>.Instance.playerKingdom.ruler);

      if (opinion != null)
        Manager<UIManager>.Instance.AddLabel(window, opinion.information.ToString(), false).SetFontColor(ManagerBehavior.Instance.preferenceColors[(int)opinion.GetStrength()]).SizeWidthToContent();
    }

    // Sorted by descending multiplier, with that comparison doubled against the description
    // comparison, then up to three strongest and three weakest are shown, skipping any that round
    // to 0% (1.004 rounds to 0). The second loop starts at max(Count - 3, 3) so no entry appears
    // twice: with 5 entries it shows 0–2 and then 3–4.
    if (summed.Count > 0)
    {
      summed.Sort((SummedPawnValuation a, SummedPawnValuation b) => {
        return b.multiplier.CompareTo(a.multiplier) * 2 + b.description.CompareTo(a.description);
      });

      for (int si = 0; si < 3 && si < summed.Count; ++si)
      {
        SummedPawnValuation valuation = summed[si];

        if (Mathf.RoundToInt(100 * (valuation.multiplier - 1)) != 0)
          Manager<UIManager>.Instance.AddLabel(window, valuation.ToString(), false).SetFontColor(valuation.multiplier > 1 ? ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
      }

      for (int si = Mathf.Max(summed.Count - 3, 3); si < summed.Count; ++si)
      {
        SummedPawnValuation valuation = summed[si];

        if (Mathf.RoundToInt(100 * (valuation.multiplier - 1)) != 0)
          Manager<UIManager>.Instance.AddLabel(window, valuation.ToString(), false).SetFontColor(valuation.multiplier > 1 ? ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
      }
    }
  }

  /// <summary>
  /// Averages unclamped opinions of the other members, then penalises size: 7 or more others cost
  /// 0.75 in total, 5–6 cost 0.25, 3–4 cost 0.125, 1–2 nothing, and an empty party 0.25. Example:
  /// seven others averaging 0.5 give -0.25 before conversion to a strength.
  /// </summary>
  public Opinion.Strength GetPartyOpinion(Party party)
  {
    float total = 0;
    int count = 0;

    foreach (Pawn member in party.members)
    {
      if (member != this)
      {
        total += GetOpinionValue(member, false);
        count++;
      }
    }

    if (count > 0)
      total /= count;

    if (count >= 7)
      total -= 0.5f;

    if (count >= 5)
      total -= 0.25f;
    else if (count >= 3)
      total -= 0.125f;
    else if (count >= 1)
      total += 0;
    else
      total -= 0.25f;

    return Opinion.ToStrength(total);
  }

  public bool NeedsCrown()
  {
    return title.kingdom != null && title.kingdom.ruler == this;
  }

  /// <summary>
  /// Captors from the pawn's own kingdom cancel any escape in progress; every fight it started ends
  /// and its aggro is dropped. The transfer is skipped when it is already a prisoner of the
  /// captor's kingdom.
  /// </summary>
  public void Captured(Pawn by)
  {
    character.SetEnlisted(false);
    character.inventory.Imprisoned();

    if (title.kingdom == by.title.kingdom)
    {
      EscapeInstinct escape = character.instincts.GetInstinctOfType<EscapeInstinct>();

      if (escape != null)
        escape.CancelEscape();
    }

    character.VisitMoments((Moment moment) => {
      if (moment is FightMoment fight && fight.attacker == character)
        fight.End();
    });

    if (title.kingdom != by.title.kingdom || title.type != PawnTitleType.Prisoner)
      Transfer(PawnTransferReason.Captured, by.title.kingdom, PawnTitleType.Prisoner, by.party, by, false);

    character.perception.DumpAggro(null);
  }

  /// <summary>
  /// Static guard shared by all pawns: while a generated item type forms an opinion, nested
  /// GetOpinion calls on generated types fall through to a plain neutral opinion instead of
  /// recursing.
  /// </summary>
  private static bool formingOpinion = false;

  /// <summary>
  /// HighLevelInformationSubject subjects get null. Stored opinions come first; otherwise a new
  /// Opinion at value 0 with no reason is constructed, so callers normally get a non-null result.
  /// </summary>
  public Opinion GetOpinion(ISubject subject)
  {
    if (subject is HighLevelInformationSubject)
      return null;

    Opinion result = null;

    if (subjectOpinions.TryGetValue(subject, out result))
      return result;

    GeneratedItemType genericItem;
    if ((genericItem = subject as GeneratedItemType) != null && !formingOpinion)
    {
      formingOpinion = true;
      result = genericItem.FormOpinion(this);
      formingOpinion = false;

      return result;
    }

    return new Opinion(this, subject, 0.0f, FeelingReason.None);
  }

  /// <summary>
  /// Picks the highest-scoring non-level-based job and names the profession from its attribute's
  /// raw level and potential. Order matters: level 10+ Master, 6+ Skilled, potential 3+
  /// Prospective, level 3+ Journeyman, potential 1.5+ Budding, else Novice, so level 4 with
  /// potential 3.5 reads Prospective. A changed job or adjective marks the old information out of
  /// date and replaces it.
  /// </summary>
  public void UpdateProfession()
  {
    Job bestJob = null;
    float bestScore = float.MinValue;

    foreach (Job job in Manager<CommandManager>.Instance.jobs)
    {
      if (!job.levelBased)
      {
        float score = CommandManager.ScoreJob(character, job, false, false);

        if (score > bestScore)
        {
          bestJob = job;
          bestScore = score;
        }
      }
    }

    if (bestJob != null)
    {
      string adjective = null;
      float level = character.stats.GetStatRawValue(bestJob.relevantAttribute);
      float potential = character.GetAttributeRawPotential(bestJob.relevantAttribute);

      if (level >= 10)
        adjective = "Master";
      else if (level >= 6)
        adjective = "Skilled";
      else if (potential >= 3)
        adjective = "Prospective";
      else if (level >= 3)
        adjective = "Journeyman";
      else if (potential >= 1.5f)
        adjective = "Budding";
      else
        adjective = "Novice";

      string noun = bestJob.nouns[UnityEngine.Random.Range(0, bestJob.nouns.Count)];

      if (professionInfo != null)
      {
        if (bestJob != professionInfo.job)
        {
          professionInfo.OutOfDate();
          professionInfo = null;
        }
        else if (adjective != professionInfo.adjective)
        {
          // Keep noun so it's adjective progression doesn't  make us change noun too (doesn't really matter for actual game, but we diff saves for debugging)
          noun = professionInfo.noun;
          professionInfo.OutOfDate();
          professionInfo = null;
        }
      }

      if (professionInfo == null)
        professionInfo = new ProfessionInformation(this, adjective, noun, bestJob);
    }
  }

  /// <summary>
  /// Falls back to 0 here and NoOpinion below when GetOpinion gives null.
  /// </summary>
  public float GetOpinionValue(ISubject subject, bool clamp = true)
  {
    Opinion opinion = GetOpinion(subject);
    if (opinion != null)
      return opinion.GetValue(clamp);

    return 0.0f;
  }

  public Opinion.Strength GetOpinionStrength(ISubject subject)
  {
    Opinion opinion = GetOpinion(subject);
    if (opinion != null)
      return opinion.GetStrength();

    return Opinion.Strength.NoOpinion;
  }

  /// <summary>
  /// Non-positive values are ignored. All deals sit on one opinion modifier toward one ruler, and a
  /// deal with a different ruler closes the old set first; the modifier's delta is then set to the
  /// summed deals times their impact at this pawn's prestige.
  /// </summary>
  public void AddDeal(Pawn ruler, IDealOn on, int value, int price, bool inProgress = false, float progress = 1)
  {
    if (value > 0)
    {
      if (deals != null && deals.feeling.subject != ruler)
        CloseDeals();

      if (deals == null)
      {
        deals = AddOpinionModifierToSubject(ruler);
        deals.SetReason(new DealsInformation(this, ruler));
      }

      DealsInformation reason = deals.reason.info as DealsInformation;

      reason.AddDeal(on, value, price, inProgress, progress);

      deals.Update(reason.Deals() * reason.Impact(GetPrestige()));
    }
  }

  public void CloseDeal(Pawn ruler, IDealOn on)
  {
    if (deals != null && deals.feeling.subject == ruler)
    {
      DealsInformation reason = deals.reason.info as DealsInformation;

      if (reason != null)
        reason.CloseDeal(on);
    }
  }

  /// <summary>
  /// Destroys the modifier and then tells its DealsInformation to close every deal; SetTitle calls
  /// this before each title change.
  /// </summary>
  public void CloseDeals()
  {
    if (deals != null)
    {
      deals.Destroy();

      DealsInformation reason = deals.reason.info as DealsInformation;
      if (reason != null)
        reason.CloseDeals();

      deals = null;
    }
  }

  /// <summary>
  /// Per-frame update for living pawns, in order: party follow, budget, kingdom size opinions,
  /// obedience from ruler opinion, idle thoughts, expiry of short-term memories and movement.
  /// </summary>
  public void Tick(float dt)
  {
    if (character.dead)
      return;

    // A pawn with no kingdom, no party and no mage role gets a new party after an error log.
    if (title.kingdom == null && party == null && !mage)
    {
      Debug.LogError("Pawn without party!");
      new Party(this);
    }

    // Party members aim at the party position plus their own offset.
    if (party != null)
      targetPos = party.pos + partyOffset;

    budget = 0.0f;

    if (party != null && place != null && place.playing)
    {
      float totalCoins = 0;
      float totalPrestige = 0;

      foreach (Pawn partyMember in party.members)
      {
        totalCoins += partyMember.character.inventory.CountByFilter(Manager<ItemManager>.Instance.coinsType);
        totalPrestige += partyMember.GetPrestige();
      }

      // Share of the party's coins proportional to prestige: prestige 10 of a party total of 40,
      // with 100 coins, gives 25.
      budget = Mathf.FloorToInt(GetPrestige() / totalPrestige * totalCoins);
    }

    // Keeps one modifier toward a kingdom's ruler in step with OpinionOfKingdomSize: a destroyed
    // or wrong-subject modifier is replaced, a higher target applies at once and a lower one is
    // approached by speed per call. Example: delta 0.125, target -0.5, speed 0.1 gives 0.025 next
    // call. Without a kingdom or ruler the modifier is destroyed; without preference information
    // null is returned.
    FeelingModifier UpdateKingdomSizeOpinion(FeelingModifier modifier, Kingdom ofKingdom, float speed, FeelingModiferDelegate onDestroy)
    {
      if (kingdomSizePreferenceInfo == null)
        return null;

      if (ofKingdom != null && ofKingdom.ruler != null)
      {
        if (modifier != null)
        {
          if (modifier.destroyed)
            modifier = null;
          else if (modifier.feeling.subject != ofKingdom.ruler)
          {
            modifier.Destroy();
            modifier = null;
          }
        }

        if (modifier == null)
        {
          modifier = character.pawn.AddOpinionModifierToSubject(ofKingdom.ruler);

          modifier.AddOnDestroy(onDestroy);
          modifier.SetReason(kingdomSizePreferenceInfo);
        }

        if (modifier != null)
        {
          float toValue = OpinionOfKingdomSize(ofKingdom);

          if (modifier.delta < toValue)
            modifier.Update(toValue);
          else if (modifier.delta > toValue)
          {
            float value = modifier.delta;
            value -= speed;

            if (value < toValue)
              value = toValue;

            modifier.Update(value);
          }
        }
      }
      else if (modifier != null)
      {
        modifier.Destroy();
        modifier = null;
      }

      return modifier;
    }

    // For the own kingdom the fall speed is dt / 1440, so a drop of 1 takes dt totalling 1440.
    rulerKingdomSizeModifier = UpdateKingdomSizeOpinion(rulerKingdomSizeModifier, title.kingdom, dt / (60 * 24 * 1), RulerKingdomSizeModifierDestroyed);

    // Check for revolt
    if (obedience != null && title.kingdom != null)
    {
      // Obedience follows half the clamped ruler opinion, and the modifier's reason is refreshed
      // to the opinion's current information.
      Opinion rulerOpinion = GetOpinion(title.kingdom.ruler);

      if (rulerOpinion != null)
      {
        if (rulerOpinionObedienceModifier != null)
        {
          rulerOpinionObedienceModifier.Update(rulerOpinion.GetValue(true) * 0.5f);
          rulerOpinionObedienceModifier.SetReason(rulerOpinion.information);
        }
        else
        {
          rulerOpinionObedienceModifier = new FeelingModifier(obedience, rulerOpinion.GetValue(true) * 0.5f, rulerOpinion.information.GetDetails(this));
          rulerOpinionObedienceModifier.AddOnDestroy(RulerOpinionObedienceModifierDestroyed);
        }
      }
    }

    // A visited kingdom counts when the pawn has none, or when it differs from its own and the two
    // are not at war; that modifier falls by 2 per call.
    Kingdom visitingKingdom = null;

    if (place != null)
    {
      if (title.kingdom == null)
        visitingKingdom = place.kingdom;
      else if (place.kingdom != null && title.kingdom != place.kingdom && !title.kingdom.AtWar(place.kingdom))
        visitingKingdom = place.kingdom;
    }

    visitingKingdomSizeOpinion = UpdateKingdomSizeOpinion(visitingKingdomSizeOpinion, visitingKingdom, 2f, VisitingKingdomSizeOpinionDestroyed);

    // Idle around
    if (character.type.genus == CharacterType.Genus.Humanoid)
    {
      // A due thought reschedules before anything else. Thoughts and needs are suppressed while a
      // line is visible, during speech, when the pawn is the conversation's speaker, pawn or
      // ruler, within 7.5 seconds of speaking or hearing, or while downed; fighting blocks
      // thoughts and, with a target, needs as well.
      if (Manager<TimeManager>.Instance.seconds > nextThought)
      {
        nextThought = Manager<TimeManager>.Instance.seconds + (60 * HoursBetweenThoughts) * OctoberMath.DistributedRandom(0.5f, 1.5f, 2);

        bool allowNeed = false;
        bool allowThought = true;

        if (place != null && place.playing)
        {
          if (character.needs != null)
            allowNeed = true;

          if (character.HasVisibleLine())
          {
            allowNeed = false;
            allowThought = false;
          }
          else if (Manager<ConversationManager>.Instance.inSpeech)
          {
            allowNeed = false;
            allowThought = false;
          }
          else if (Manager<ConversationManager>.Instance.speaker == character)
          {
            allowNeed = false;
            allowThought = false;
          }
          else if (Manager<ConversationManager>.Instance.pawn == character.pawn)
          {
            allowNeed = false;
            allowThought = false;
          }
          else if (Manager<ConversationManager>.Instance.ruler == character.pawn)
          {
            allowNeed = false;
            allowThought = false;
          }
        }

        if (Manager<TimeManager>.Instance.seconds < character.lastSpoke + (7.5f * 1))
        {
          allowNeed = false;
          allowThought = false;
        }
        else if (Manager<TimeManager>.Instance.seconds < character.lastHeard + (7.5f * 1))
        {
          allowNeed = false;
          allowThought = false;
        }
        else if (character.instincts != null)
        {
          if (character.instincts.instinct is FightInstinct fight)
          {
            allowThought = false;

            if (fight.target != null)
              allowNeed = false;
          }
          else if (character.instincts.instinct is DownedInstinct)
          {
            allowThought = false;
            allowNeed = false;
          }
        }

        bool urgent = false;
        bool needAsked = false;
        Information asked = null;

        // Needs compete by reservoir sampling against a baseline of 0.5 per need, so often none is
        // picked; each weight is the value squared, five times over for negative values. Example:
        // baseline 1 with weights 1.25 and 0.04 leaves no pick with chance 1/2.29, about 44%. Any
        // Subceeded need marks the thought urgent.
        if (allowNeed)
        {
          float weightTotal = 0.5f * character.needs.needs.Count;
          foreach (CharacterNeed need in character.needs.needs)
          {
            urgent = urgent || need.satisfaction == CharacterNeedSatisfaction.Subceeded;

            float weight = Mathf.Pow(Mathf.Abs(need.value), 2) * (Mathf.Sign(need.value) < 0 ? 5 : 1);
            weightTotal += weight;
            if (UnityEngine.Random.value * weightTotal <= weight)
            {
              needAsked = true;
              asked = need.information;
            }
          }
        }

        if (asked == null)
        {
          if (allowThought)
            asked = ChooseTopic(null, null, LightTopics.Information);
        }

        // The chosen item is re-learned and voiced as a thought; urgency pulls the next thought to
        // a quarter of the scheduled wait, and when nothing was chosen the wait is cut to a tenth.
        if (asked != null)
        {
          AddInformation(asked);

          if (urgent)
            nextThought = TimeStamp.Lerp(Manager<TimeManager>.Instance.seconds, nextThought, 0.25f);

          if (needAsked)
          {
            Manager<KingdomManager>.Instance.Log("Need", GetLogName() + ": " + asked.GetDetails(this, this));
            Speak(asked.GetLinesOrDetails(this, this), this, asked, true);
          }
          else
          {
            Manager<KingdomManager>.Instance.Log("Memory", GetLogName() + ": remembered that " + asked.GetDetails(this, this));
            Speak(asked.GetLinesOrDetails(this, this), this, asked, true);
          }
        }
        else
          nextThought = TimeStamp.Lerp(Manager<TimeManager>.Instance.seconds, nextThought, 0.1f);
      }
    }

    // Expired memories are collected first and destroyed afterwards, so Destroy can edit
    // shortTermMemories without disturbing the enumeration.
    shortTermMemoryWorkspace.Clear();

    foreach (KeyValuePair<FeelingReason, List<FeelingMemory>> group in shortTermMemories)
    {
      for (int mi = group.Value.Count - 1; mi >= 0; --mi)
      {
        if (group.Value[mi].expires <= Manager<TimeManager>.Instance.seconds)
          shortTermMemoryWorkspace.Add(group.Value[mi]);
      }
    }

    for (int mi = 0; mi < shortTermMemoryWorkspace.Count; ++mi)
      shortTermMemoryWorkspace[mi].Destroy();

    shortTermMemoryWorkspace.Clear();

    // Moves straight toward the target at dt / 45 per call without overshooting, keeping the scene
    // object at the same 1000-unit offset.
    Vector3 toTarget = targetPos - pos;
    float distToTarget = toTarget.magnitude;
    if (distToTarget > 0)
    {
      pos += (toTarget / distToTarget) * Mathf.Min(distToTarget, dt / 45f);
      beh.transform.position = pos + (Vector3.forward * 1000) + (Vector3.right * 1000);
    }
  }

  /// <summary>
  /// opinionDot in [-1, 1] maps to t in [0, 1]; rulers range from 1 down to 0.5 and everyone else
  /// from 0.75 down to 0.25. At opinionDot 0 a ruler scores 0.75 and others 0.5.
  /// </summary>
  public float GetImportance(float opinionDot = 0)
  {
    switch (title.type)
    {
      case PawnTitleType.Ruler:
        return Mathf.Lerp(1, 0.5f, (opinionDot + 1) * 0.5f);

      default:
        return Mathf.Lerp(0.75f, 0.25f, (opinionDot + 1) * 0.5f);
    }
  }

  public string GetName()
  {
    return character.GetName();
  }

  public string GetShortName()
  {
    return character.GetShortName();
  }

  // Used for opinion change logging
  public string GetLogName()
  {
    // Example: Name_12 (KingdomLogName) with a kingdom, Name_12 without one.
    if (title.kingdom != null)
      return character.GetName() + "_" + character.id + " (" + title.kingdom.GetLogName() + ")";
    else
      return character.GetName() + "_" + character.id;
  }

  public override string ToString()
  {
    return character.GetName();
  }

  /// <summary>
  /// A party led by a kingdom member is judged as joining that kingdom's ruler. Otherwise a member
  /// leaves only when the party rates more than one strength step above its ruler, and a wanderer
  /// only for a party rated above its current one; rulers and members whose ruler is dead never
  /// leave this way.
  /// </summary>
  public bool WantsToJoinParty(Party potParty)
  {
    if (potParty.leader.title.kingdom != null)
      return WantsToJoinRuler(potParty.leader.title.kingdom.ruler);

    if (title.kingdom != null)
    {
      if (title.kingdom.ruler == this)
        return false;

      if (title.kingdom.ruler.character.dead)
        return false;

      if (GetPartyOpinion(potParty) > GetOpinionStrength(title.kingdom.ruler) + 1)
        return true;
    }
    else if (party != null)
      return GetPartyOpinion(potParty) > GetPartyOpinion(party);

    return false;
  }

  /// <summary>
  /// The ruler must be alive, in another kingdom and have prestige of at least ambition - 25
  /// (ambition 60 needs 35). Kingdom size adds to the opinion unless a visiting size modifier
  /// toward this ruler already carries it. Members switch on a strength above their ruler's plus
  /// strength 3 for the player or opinion 0.125 for others; wanderers compare against their party.
  /// </summary>
  public bool WantsToJoinRuler(Pawn potRuler)
  {
    if (potRuler.character.dead)
      return false;

    if (title.kingdom == potRuler.title.kingdom)
      return false;

    if (potRuler.GetPrestige() < GetAmbition() - 25)
      return false;

    bool immune = false;
    if (visitingKingdomSizeOpinion != null && visitingKingdomSizeOpinion.feeling.subject == potRuler)
      immune = true;

    float deltaSize = 0;
    if (!immune)
      deltaSize = OpinionOfKingdomSize(potRuler.title.kingdom);

    float opinion = GetOpinionValue(potRuler, false) + deltaSize;
    Opinion.Strength strength = Opinion.ToStrength(opinion);

    if (title.kingdom != null)
    {
      if ((int)strength > (int)GetOpinionStrength(title.kingdom.ruler))
      {
        if (Manager<KingdomManager>.Instance.IsPlayerKingdom(potRuler.title.kingdom))
        {
          if ((int)strength >= 3)
            return true;
        }
        else
        {
          if (opinion >= 0.125f)
            return true;
        }
      }
    }
    else if (party != null)
    {
      if (Manager<KingdomManager>.Instance.IsPlayerKingdom(potRuler.title.kingdom))
      {
        if ((int)strength > (int)GetPartyOpinion(party) && (int)strength >= 3)
          return true;
      }
      else
      {
        if ((int)strength > (int)GetPartyOpinion(party))
          return true;

        if ((int)strength >= 3)
          return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Finds the modifier on the opinion that pushes most in the requested direction, down when
  /// negative and up otherwise, skipping the ignored information; only strictly positive pushes
  /// count, and strength returns the size of the winning push.
  /// </summary>
  public bool GetJustification(ISubject subject, out Information justification, out float strength, bool negative = true, Information ignore = null)
  {
    justification = null;
    strength = 0;

    Opinion opinion = GetOpinion(subject);

    if (opinion != null)
    {
      Information best = null;
      float bestValue = 0;

      opinion.VisitModifiers((FeelingModifier modifier) => {
        if (modifier.reason.info != null)
        {
          if (modifier.reason.info != ignore)
          {
            float value = modifier.delta * (negative ? -1 : 1);

            if (value > bestValue)
            {
              bestValue = value;
              best = modifier.reason.info;
            }
          }
        }
      });

      if (best != null)
      {
        justification = best;
        strength = bestValue;
      }
    }

    return justification != null;
  }

  /// <summary>
  /// Replaces principles: old ones are removed, valuations cleared for a reroll, then up to three
  /// distinct principles with no shared slot are drawn. Weight is the script score, times 0.1 for
  /// each other living ruler holding the same global tag, then squared and reservoir sampled, so
  /// weights 2 and 1 become 4 and 1, an 80/20 split.
  /// </summary>
  public void RollPriniciples()
  {
    if (principles != null)
    {
      foreach (PawnPrincipleDefinition alreadyPrinciple in principles)
        alreadyPrinciple.Remove(this);
    }

    rolledValuations = false;
    valuations = null;
    principles = new List<PawnPrincipleDefinition>();

    OctScriptContext principleContext = OctScriptContext.AllocateContext();

    principleContext.SetValue("pawn", this);

    for (int i = 0; i < 3; ++i)
    {
      PawnPrincipleDefinition bestPrincipleType = null;
      float totalWeight = 0;

      foreach (PawnPrincipleDefinition pt in Manager<PawnManager>.Instance.principles)
      {
        bool canPick = true;

        foreach (PawnPrincipleDefinition alreadyPrinciple in principles)
        {
          if (alreadyPrinciple == pt)
          {
            canPick = false;
            break;
          }

          if (alreadyPrinciple.slots != null && pt.slots != null)
          {
            foreach (string slot in pt.slots)
            {
              if (alreadyPrinciple.slots.Contains(slot))
              {
                canPick = false;
                break;
              }
            }

            if (!canPick)
              break;
          }
        }

        if (!canPick)
          continue;

        float weight = pt.Score(principleContext);

        if (weight <= 0)
          continue;

        if (pt.globalTag != null)
        {
          foreach (Kingdom kingdom in Manager<KingdomManager>.Instance.kingdoms)
          {
            if (kingdom != title.kingdom && !kingdom.ruler.character.dead && kingdom.ruler.principles != null)
            {
              foreach (PawnPrincipleDefinition principle in kingdom.ruler.principles)
              {
                if (principle.globalTag == pt.globalTag)
                {
                  weight *= 0.1f;
                  break;
                }
              }
            }
          }
        }

        weight = Mathf.Pow(weight, 2);
        totalWeight += weight;

        if ((UnityEngine.Random.value * totalWeight) <= weight)
          bestPrincipleType = pt;
      }

      if (bestPrincipleType != null)
      {
        principles.Add(bestPrincipleType);
        bestPrincipleType.Apply(this);
      }
    }

    // Sort for hopefully no reason
    principles.Sort((PawnPrincipleDefinition a, PawnPrincipleDefinition b) => {
      return b.Score(principleContext).CompareTo(a.Score(principleContext));
    });

    principleContext.Free();
  }

  /// <summary>
  /// Moves the pawn inside a transfer block so the move cannot cascade into opinion transfers
  /// midway: it leaves its party when heading to another, SetTitle does the title work, then it
  /// joins toParty. toParty must be non-null whenever it differs from the current party.
  /// </summary>
  public KingdomTransferInformation Transfer(PawnTransferReason reason, Kingdom toKingdom = null, PawnTitleType toTitle = PawnTitleType.None, Party toParty = null, Pawn by = null, bool silent = false)
  {
    KingdomTransferInformation result = null;

    PawnTitle prevTitle = title;
    PawnContext from = this;

    using (BlockOpinionBasedTransfers())
    {
      if (toParty != party && party != null)
        party.RemoveMember(this);

      if (title.kingdom != null)
      {
        if (toKingdom != null)
        {
          result = SetTitle(new PawnTitle(toKingdom, toTitle), reason, by, silent);

          if (toParty != party)
            toParty.AddMember(this);
        }
        else
        {
          result = SetTitle(PawnTitle.None, reason, by, silent);

          if (title.type == PawnTitleType.None && toParty != party)
            toParty.AddMember(this);
        }
      }
      else
      {
        if (toKingdom != null)
        {
          result = SetTitle(new PawnTitle(toKingdom, toTitle), reason, by, silent);

          if (toParty != party)
            toParty.AddMember(this);
        }
        else
        {
          result = SetTitle(PawnTitle.None, reason, by, silent);

          if (toParty != party)
            toParty.AddMember(this);
        }
      }
    }

    // A pawn left with no kingdom and no party gets its own, wandering from where it stands when
    // that is away from its old kingdom's home.
    if (title.kingdom == null && party == null)
    {
      new Party(this);

      if (place != null && prevTitle.kingdom != null && place != prevTitle.kingdom.home)
        new WanderQuest(party, place);

      // If a noble is forced away from a kingdom, trigger mutinees
      if (Manager<KingdomManager>.Instance.OpinionBasedTransfersAllowed() && prevTitle.type >= PawnTitleType.Noble)
      {
        // Mutinee
        for (int mi = from.kingdom.members.Count - 1; mi >= 0; mi = Mathf.Min(mi - 1, from.kingdom.members.Count - 1))
        {
          // Deserters leave the members list, so after each step the index is clamped to Count - 1
          // to stay in bounds; deserters join this pawn's new party, silently when this transfer
          // was.
          Pawn member = from.kingdom.members[mi];

          if (member == from.kingdom.ruler || !member.OpinionBasedTransfersAllowed())
            continue;

          if (member.title.type < PawnTitleType.Noble)
            continue;

          if (member.place != place)
            continue;

          if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(from.kingdom) && !member.character.CanDesert())
            continue;

          // Continue unless all hold: opinion of the ruler at -1.0 or lower and both opinions with
          // this pawn above NoOpinion.
          if (member.GetOpinionValue(from.kingdom.ruler, false) > -1.0f || GetOpinionStrength(member) <= Opinion.Strength.NoOpinion || member.GetOpinionStrength(this) <= Opinion.Strength.NoOpinion)
            continue;

          member.Transfer(PawnTransferReason.Deserted, null, PawnTitleType.None, party, null, silent);
        }
      }
    }

    return result;
  }

  /// <summary>
  /// Prestige and ambition stats are floored to whole numbers.
  /// </summary>
  public int GetPrestige()
  {
    return OctoberMath.FloorToInt(character.stats.GetStatValue("Prestige"));
  }

  public int GetAmbition()
  {
    return OctoberMath.FloorToInt(character.stats.GetStatValue("Ambition"));
  }

  public int GetCombatSkill()
  {
    return character.GetMaxModifiedAttributeLevel("Melee") + character.GetMaxModifiedAttributeLevel("Ranged");
  }

  /// <summary>
  /// Rulers of non-player kingdoms use the kingdom's ambition outright; the player's ruler and all
  /// other members are capped by it.
  /// </summary>
  public int GetClampedAmbition()
  {
    int ambition = OctoberMath.FloorToInt(GetAmbition());

    if (title.kingdom != null)
    {
      if (title.type == PawnTitleType.Ruler)
      {
        if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(title.kingdom))
          ambition = title.kingdom.GetKingdomAmbition();
        else
          ambition = Mathf.Min(ambition, title.kingdom.GetKingdomAmbition());
      }
      else
      {
        ambition = Mathf.Min(ambition, title.kingdom.GetKingdomAmbition());
      }
    }

    return ambition;
  }

  /// <summary>
  /// Adds a zero modifier with no reason to the subject's opinion, creating the opinion when
  /// needed; callers set reason and value afterwards.
  /// </summary>
  public FeelingModifier AddOpinionModifierToSubject(ISubject subject)
  {
    Opinion opinion = GetOpinion(subject);

    if (opinion == null && opinion == null)
      opinion = new Opinion(this, subject, 0.0f, FeelingReason.None);

    return new FeelingModifier(opinion, 0, FeelingReason.None);
  }

  /// <summary>
  /// Refreshes an existing ImprovedRelationshipInformation about this pawn under the current ruler
  /// by removing and re-adding it inside a transfer block, so AddInformation treats it as a first
  /// hearing again; otherwise creates one. Requires a kingdom.
  /// </summary>
  public void ImprovedOpinion()
  {
    Information existing = null;

    VisitShortTermMemories((FeelingMemory memory) => {
      if (memory.reason.info is ImprovedRelationshipInformation info && info.pawn == this)
      {
        if (info.pawn.ruler == title.kingdom.ruler)
          existing = info;
      }
    });

    if (existing != null)
    {
      using (BlockOpinionBasedTransfers())
      {
        RemoveInformation(existing);
        AddInformation(existing);
      }
    }
    else
      new ImprovedRelationshipInformation(this);
  }

  /// <summary>
  /// Ignored during startup saves and when either pawn is dead. A ruler of a kingdom the player
  /// does not control kicks out a noble who is with it at home when its opinion of that noble is
  /// -1.25 or lower.
  /// </summary>
  public void OpinionOfPawnChanged(Pawn of, float delta)
  {
    if (Manager<KingdomManager>.Instance.startupSave)
      return;

    if (character.dead)
      return;

    if (of == null)
      return;
    if (of.character.dead)
      return;

    if (title.kingdom != null && of != this)
    {
      if (title.kingdom.ruler == this && title.kingdom == of.title.kingdom)
      {
        if (of.title.type == PawnTitleType.Noble)
        {
          if (!Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(title.kingdom))
          {
            if (of.OpinionBasedTransfersAllowed() && place == of.place && place == title.kingdom.home && GetOpinionValue(of, false) <= -1.25f)
            {
              of.Transfer(PawnTransferReason.KickedOut);
              return;
            }
          }
        }
      }
      else if (of == title.kingdom.ruler)
      {
        // A noble facing its ruler: in a controlled player kingdom it only warns below -1 and
        // clears the warning once back at NoOpinion or better, celebrating while playing; other
        // nobles desert at -1.5 or lower.
        if (title.type == PawnTitleType.Noble)
        {
          if (OpinionBasedTransfersAllowed())
          {
            if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(title.kingdom))
            {
              if (!Manager<KingdomManager>.Instance.playerKingdom.ruler.character.dead)
              {
                if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !ManagerBehavior.Instance.isIntro)
                {
                  if (GetOpinionValue(of, false) < -1)
                  {
                    character.IssueDesertionWarning();
                    return;
                  }
                  else if (character.desertionWarning != null && (int)GetOpinionStrength(of) >= (int)Opinion.Strength.NoOpinion)
                  {
                    Manager<ToastManager>.Instance.QueueToast(character.GetName() + " is no longer considering desertion!", ToastStinger.Positive, 1f);
                    character.ClearDesertionWarning();
                    character.faction.Celebrate(null);
                    ImprovedOpinion();
                    return;
                  }
                }
              }
              else if (character.desertionWarning != null && (int)GetOpinionStrength(of) >= (int)Opinion.Strength.NoOpinion)
              {
                Manager<ToastManager>.Instance.QueueToast(character.GetName() + " is no longer considering desertion!", ToastStinger.Positive, 1f);
                character.ClearDesertionWarning();
                return;
              }
            }
            else if (GetOpinionValue(of, false) <= -1.5f)
            {
              Transfer(PawnTransferReason.Deserted);
              return;
            }
          }
        }
      }
      else if (title.kingdom != null && title.kingdom == of.title.kingdom && title.type == PawnTitleType.Noble)
      {
        // Sometimes nobles will complain about other nobles...
        if (delta < 0 && OpinionBasedTransfersAllowed() && !Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(title.kingdom))
        {
          // The chance of complaining is -opinion - 1: opinion -1.3 gives 30%, -1 or higher never.
          // The side the ruler likes more becomes the smoother; both gain 0.25 toward each other
          // and a SidedWithInformation records it.
          if (UnityEngine.Random.value < -GetOpinionValue(of, false) - 1)
          {
            Manager<KingdomManager>.Instance.Log("Ruling", GetLogName() + " complained about " + of.GetLogName());

            Pawn smoother, other;

            if (title.kingdom.ruler.GetOpinionValue(this) > title.kingdom.ruler.GetOpinionValue(of))
            {
              smoother = this;
              other = of;
            }
            else
            {
              smoother = of;
              other = this;
            }

            smoother.DeltaOpinionOfSubject(other, 0.25f, "Conflict smoothed over for now.");
            other.DeltaOpinionOfSubject(smoother, 0.25f, "Conflict smoothed over for now.");
            new SidedWithInformation(smoother, other);
          }
        }
      }
    }
  }

  /// <summary>
  /// Applies delta to the opinion, creating it with delta as starting value when absent, reports
  /// the resulting delta to the PawnManager and returns the unclamped value; dead pawns return 0
  /// with no change.
  /// </summary>
  public float DeltaOpinionOfSubject(ISubject subject, float delta, FeelingReason reason)
  {
    if (character.dead)
      return 0;

    Opinion opinion = GetOpinion(subject);

    if (opinion == null)
      opinion = new Opinion(this, subject, delta, reason);
    else
      delta = opinion.DeltaValue(delta, reason);

    Manager<PawnManager>.Instance.OpinionDelta(this, subject, delta, reason);

    return opinion.GetValue(false);
  }

  public float GetPitch()
  {
    return character.pitch;
  }

  /// <summary>
  /// Priority: mage title, then kingdom title (rulers use the lexicon word), then party role, else
  /// Wanderer.
  /// </summary>
  public string GetTitle()
  {
    if (mage)
      return character.lexicon.Replacement("magicianTitle") + " of " + Manager<KingdomManager>.Instance.localMageCollectivePlural;

    if (title != PawnTitle.None)
    {
      if (title.type == PawnTitleType.Ruler)
        return (character != null ? character.lexicon.Replacement("title") : "Ruler") + " of " + title.kingdom.GetName();
      else
        return title.type.ToString() + " of " + title.kingdom.GetName();
    }
    else if (party != null)
    {
      if (party.leader == this)
        return "Leader of The " + party.GetName();
      else
        return "Member of The " + party.GetName();
    }

    return "Wanderer";
  }

  public Color GetColor()
  {
    return CharacterBehavior.GetCharacterColor(character, false);
  }

  public string GetVoice()
  {
    return character.voice;
  }

  public Texture GetPortrait()
  {
    if (character.portrait != null)
      return character.portrait.GetTexture();

    return ManagerBehavior.Instance.BlankTexture;
  }

  /// <summary>
  /// Paired with EndSpeaking, which turns the live portrait off again for "scene".
  /// </summary>
  public void BeginSpeaking(string type)
  {
    // Only start an animation when the type is a scene.
    if (type == "scene")
    { 
      character.portrait.SetLiveInPhotoBooth(true);

      if (character.portrait.photoBoothBeh != null)
      {
       if (Manager<ConversationManager>.Instance.scriptableInstance != null)
         character.portrait.photoBoothBeh.letterByLetter = Manager<ConversationManager>.Instance.scriptableInstance.scriptableScene.letterByLetter;
      }
    }
  }

  public void EndSpeaking(string type)
  {
    if (type == "scene")
    {
      character.portrait.SetLiveInPhotoBooth(false);
    }
  }

  /// <summary>
  /// Makes up to Count random draws and returns the first that is not this pawn, so it can return
  /// null even when others exist: with [self, other] both draws miss with chance 1/4. An empty list
  /// returns null.
  /// </summary>
  public Pawn RandomOtherFromList(List<Pawn> list)
  {
    Pawn result = null;

    for (int i = 0; i < list.Count; ++i)
    {
      result = list[UnityEngine.Random.Range(0, list.Count)];

      if (result != this)
        return result;
    }

    return null;
  }

  /// <summary>
  /// Returns true for every context.
  /// </summary>
  public bool IsDefectiveNoun(OctScriptContext context)
  {
    return true;
  }
}
