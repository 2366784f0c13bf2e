/*
 * Holds the registered research entries, the research log and the player kingdom's currently
 * available entries. Entries register themselves during loading, are costed and sorted in
 * BeginInitialization, and StartPlaying fills the available list. Callers flag changes with
 * ResearchDirty; the next Tick then compares job assignments, writes assigned, unassigned,
 * unlocked and locked log entries, and notifies the UI. Tick also ages out old log entries and
 * reports how many important ones are unseen.
 */
using System.Collections.Generic;
using UnityEngine;

public class ResearchManager : Manager<ResearchManager> {
  /// <summary>
  /// Excluded from saving; it is filled by ResearchEntry constructors calling RegisterEntry.
  /// </summary>
  [field: OctSaveIgnoreField] public List<ResearchEntry> entries { get; private set; } = new List<ResearchEntry>();
  /// <summary>
  /// Snapshot of which player-faction characters held which job at the last comparison, which
  /// DeltaAssignments diffs against to detect changes.
  /// </summary>
  public Dictionary<Job, List<Character>> assignments = new Dictionary<Job, List<Character>>();
  public List<ResearchLogEntry> researchLog { get; private set; } = new List<ResearchLogEntry>();
  /// <summary>
  /// Non-free entries currently available to the player kingdom; differences against this list
  /// produce Unlocked and Locked log entries.
  /// </summary>
  public List<ResearchEntry> available { get; private set; } = new List<ResearchEntry>();
  public bool researchDirty { get; private set; }
  public bool allUnlocked { get; private set; }
  [field: OctSaveIgnoreField] public PetitionType researchPetition { get; private set; }

  private List<Character> researchers = new List<Character>();
  private UIUpdatesBehavior logUpdates;

  [OctSaveIgnoreField] public Texture researchIcon;

  public UIResearchTreeWindowContents researchTree { get; private set; }

  public void RegisterEntry(ResearchEntry entry) {
    entries.Add(entry);
  }

  /// <summary>
  /// Linear scan returning the first entry with a matching id, or null.
  /// </summary>
  public ResearchEntry GetEntryByID(string id) {
    foreach (ResearchEntry entry in entries) {
      if (entry.id == id) return entry;
    }
    return null;
  }

  /// <summary>
  /// Besides storing the entry, this asks an open learning list window to reset its log view.
  /// </summary>
  public void AddResearchLogEntry(ResearchLogEntry entry) {
    researchLog.Add(entry);
    if (Manager<ListsManager>.Instance.listWindow != null) {
      if (Manager<ListsManager>.Instance.listWindow.contents is UILearningListWindowContents learningContents) {
        learningContents.ResetLogIfNotHovering();
      }
    }
  }

  public void ResearchDirty() {
    researchDirty = true;
  }

  public void MaybePushResearchPetition() {
    // Fires only with the guided experience setting on, and only if this petition type has not
    // been heard yet.
    if (Manager<SettingsManager>.Instance.GetGameBoolValue("Oct.Settings.Game.GuidedExperience") && !Manager<PetitionManager>.Instance.HasHeardType(researchPetition)) Manager<PetitionManager>.Instance.TryTriggerPetition(researchPetition);
  }

  public void AddResearcher(Character researcher) {
    researchers.Add(researcher);
  }

  public void RemoveResearcher(Character researcher) {
    researchers.Remove(researcher);
  }

  public override void BeginInitialization() {
    base.BeginInitialization();

    logUpdates = Manager<UIManager>.Instance.AddUpdates("Oct.UI.Lists.Learning");

    TabTool researchTool = new TabTool(researchIcon, "Learning", "Oct.Flow.Research", true, -400);
    researchTool.AddActivatedCallback(ShowResearchTree).AddDeactivatedCallback(HideResearchTree);
    researchTool.SetGlobalKey("Oct.Tools.Research");

    TabToolEntry debugCategory = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Research");
    new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugCategory, null, "Toggle All Unlocked").SetModal(false).AddActivatedCallback(ToggleAllResearchUnlocked);

    foreach (ResearchEntry entry in entries) {
      // Costs must be filled in before sorting, because the comparator and FirstChild both read
      // research.
      entry.ComputeResearchCost();
    }
    entries.Sort((a, b) => {
      // The weights make research cost dominate, then sort, then the cheapest child's cost, then
      // name, since each weight exceeds the sum of those below while comparisons are -1, 0 or 1.
      // For example, equal cost, a lower sort (-4), equal child cost and a later name (+1) give
      // -3, so a comes first.
      return a.research.CompareTo(b.research) * 8 + a.sort.CompareTo(b.sort) * 4 + FirstChild(a).CompareTo(FirstChild(b)) * 2 + a.name.CompareTo(b.name);
    });
  }

  public override void ResetGame() {
    base.ResetGame();
    // Clears per-game state; entries stay because they come from loaded data.
    allUnlocked = false;
    available.Clear();
    assignments.Clear();
    researchLog.Clear();
  }

  public override void StartPlaying() {
    base.StartPlaying();
    // Builds the snapshot silently so characters already holding jobs are not logged as newly
    // assigned.
    BuildAssignments();
    foreach (ResearchEntry entry in entries) {
      // While allUnlocked is set the list stays empty, and free entries are never tracked.
      if (!allUnlocked && !entry.free && entry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom)) available.Add(entry);
    }
  }

  public override void PostLoad() {
    base.PostLoad();
    // A save without an assignment snapshot gets one built without logging, so the first dirty
    // tick only logs real changes.
    if (assignments.Count == 0) BuildAssignments();
    // Marks dirty so the first Tick after loading recomputes availability.
    ResearchDirty();
  }

  /// <summary>
  /// Rebuilds the job-to-characters snapshot from the player faction without writing log entries.
  /// </summary>
  private void BuildAssignments() {
    assignments.Clear();
    if (Manager<FactionManager>.Instance.playerFaction != null) {
      foreach (Character character in Manager<FactionManager>.Instance.playerFaction.characters) {
        if (character.commands != null) {
          foreach (Job job in character.commands.jobs) {
            if (!assignments.TryGetValue(job, out List<Character> list)) {
              list = new List<Character>();
              assignments[job] = list;
            }

            list.Add(character);
          }
        }
      }
    }
  }

  /// <summary>
  /// Two passes: first drop characters who lost a job, then add characters who gained one, logging
  /// each change only for jobs whose attribute some entry uses as its skill.
  /// </summary>
  private void DeltaAssignments() {
    foreach (KeyValuePair<Job, List<Character>> pair in assignments) {
      // Iterates backward so RemoveAt does not shift items not yet visited.
      for (int i = pair.Value.Count - 1; i >= 0; i--) {
        Character character = pair.Value[i];
        // Characters who died or are no longer in the player faction are skipped, so they stay in
        // the list and are not logged as unassigned.
        if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction) && !character.dead) {
          if (character.commands == null) {
            pair.Value.RemoveAt(i);
            if (IsRelevantToResearch(pair.Key.relevantAttribute)) new JobUnassignedResearchLogEntry(character.pawn, pair.Key);
          } else if (!character.commands.jobs.Contains(pair.Key)) {
            pair.Value.RemoveAt(i);
            if (IsRelevantToResearch(pair.Key.relevantAttribute)) new JobUnassignedResearchLogEntry(character.pawn, pair.Key);
          }
        }
      }
    }

    if (Manager<FactionManager>.Instance.playerFaction != null) {
      foreach (Character character in Manager<FactionManager>.Instance.playerFaction.characters) {
        if (character.commands != null) {
          foreach (Job job in character.commands.jobs) {
            if (!assignments.TryGetValue(job, out List<Character> list)) {
              list = new List<Character>();
              assignments[job] = list;
            }

            // The Contains check keeps the list free of duplicates and means only new assignments
            // are logged.
            if (!list.Contains(character)) {
              if (IsRelevantToResearch(job.relevantAttribute)) new JobAssignedResearchLogEntry(character.pawn, job);
              list.Add(character);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Lowest research cost among entries that name this one as prerequisite, or 0 when none do;
  /// int.MaxValue marks that nothing was found.
  /// </summary>
  private int FirstChild(ResearchEntry to) {
    int value = int.MaxValue;
    foreach (ResearchEntry entry in entries) {
      if (entry.prerequisite == to) value = Mathf.Min(value, entry.research);
    }
    if (value == int.MaxValue) return 0;
    return value;
  }

  /// <summary>
  /// Debug toggle that flips the flag and notifies the UI without changing the available list.
  /// </summary>
  public void ToggleAllResearchUnlocked() {
    allUnlocked = !allUnlocked;
    ManagerBehavior.Instance.ResearchChanged();
  }

  /// <summary>
  /// True when any entry's skill equals the attribute; linear over all entries.
  /// </summary>
  public bool IsRelevantToResearch(string attribute) {
    foreach (ResearchEntry entry in entries) {
      if (entry.skill == attribute) return true;
    }
    return false;
  }

  /// <summary>
  /// Opens the tree only once; closing the window pops the scene and clears the reference so it can
  /// be opened again.
  /// </summary>
  public void ShowResearchTree() {
    if (researchTree == null) {
      UIWindowScene scene = Manager<UIManager>.Instance.PushScene<UIWindowScene>();
      UIWindowBehavior popup = scene.window;
      researchTree = popup.InstanceContents<UIResearchTreeWindowContents>();
      popup.onClose += scene.Close;
      popup.onClose += ClearResearchTree;
    }
  }

  private void ClearResearchTree() {
    researchTree = null;
  }

  public void HideResearchTree() {
    // Does nothing when the tree is not open.
    if (researchTree != null) Object.Destroy(researchTree.window.gameObject);
  }

  public override void Tick(float dt) {
    base.Tick(dt);

    // Availability is recomputed only on ticks after ResearchDirty, and assignments are compared
    // first.
    if (researchDirty) {
      DeltaAssignments();
      if (Manager<KingdomManager>.Instance.playerKingdom != null) {
        foreach (ResearchEntry entry in entries) {
          // While allUnlocked is set, the available list is left untouched.
          if (!allUnlocked && !entry.free) {
            if (entry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom)) {
              if (!available.Contains(entry)) {
                new UnlockedResearchLogEntry(entry);
                available.Add(entry);
              }
            } else {
              if (available.Contains(entry)) {
                new LockedResearchLogEntry(entry);
                available.Remove(entry);
              }
            }
          }
        }
      } else {
        // Without a player kingdom nothing is available, and this clear writes no Locked entries.
        available.Clear();
      }
      ManagerBehavior.Instance.ResearchChanged();
      researchDirty = false;
    }

    bool listChanged = false;
    int newLogCount = 0;
    for (int i = researchLog.Count - 1; i >= 0; i--) {
      // An entry expires once it is 60 times LogHours seconds old; with LogHours at 24 that is
      // 1440.
      if (Manager<TimeManager>.Instance.seconds >= researchLog[i].timestamp + 60f * LogHours) {
        researchLog.RemoveAt(i);
        listChanged = true;
        continue;
      }
      // Only important entries not yet marked seen count toward the badge.
      if (researchLog[i].important && !researchLog[i].seen) newLogCount++;
    }

    logUpdates.SetCount(newLogCount);

    if (listChanged && Manager<ListsManager>.Instance.listWindow != null) {
      if (Manager<ListsManager>.Instance.listWindow.contents is UILearningListWindowContents learningContents) {
        learningContents.ResetLogIfNotHovering();
      }
    }
  }

  /// <summary>
  /// Lifetime of log entries, multiplied by 60 in Tick.
  /// </summary>
  public static int LogHours = 24;
}
