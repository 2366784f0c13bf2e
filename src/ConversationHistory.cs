/*
 * Tracks which pieces of Information were discussed and when, stamping each with the time
 * manager's seconds. Tick drops entries older than 2880 seconds. As a result, WasDiscussedRecently
 * stays true only for that window after the most recent Discussed call.
 */
using UnityEngine;
using System.Collections.Generic;

public struct QueuedResponse {
	public Pawn speaker;
	public Information information;
	public string line;

	public QueuedResponse(Pawn speaker, string line, Information information = null) {
		this.speaker = speaker;
		this.line = line;
		this.information = information;
	}
}

public class ConversationHistory {
    private Dictionary<Information, TimeStamp> recentlyDiscussed = new Dictionary<Information, TimeStamp>();
    
    public bool WasDiscussedRecently(Information info) {
        if(info == null) {
            return false;
        }

        return this.recentlyDiscussed.ContainsKey(info);
    }

    public void Discussed(Information info) {
        // Discussing an item again overwrites its timestamp, which restarts its window.
        this.recentlyDiscussed[info] = Manager<TimeManager>.Instance.seconds;
    }

    public void Reset() {
        this.recentlyDiscussed.Clear();
    }

    /// <summary>
    /// Shared static buffer that collects expired keys, because the dictionary cannot be modified
    /// while it is being enumerated. It is emptied at the end of each Tick.
    /// </summary>
    private static List<Information> expiredRecent = new List<Information>();

    public ConversationHistory() {}

    public ConversationHistory(OctSaveInitializer initializer) {}

    public void Tick(float dt) {
        foreach(KeyValuePair<Information, TimeStamp> kvp in this.recentlyDiscussed) {
            // For example, an item discussed at 1000 is removed once seconds exceed 3880.
            if(Manager<TimeManager>.Instance.seconds > kvp.Value + 2880f) {
                expiredRecent.Add(kvp.Key);
            }
        }
        foreach(Information expired in expiredRecent) {
            this.recentlyDiscussed.Remove(expired);
        }
        expiredRecent.Clear();
    }
}
