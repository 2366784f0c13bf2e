/*
 * Drives the objectives panel. Objectives register here when constructed and leave when destroyed,
 * and each frame Tick advances every objective's fade with unscaled time before deciding what to
 * animate next. Decisions are made only while no objective is fading, no cinematic is running and
 * no UI scene is stacked. Hidden objectives marked for fade-and-destroy are destroyed first.
 * Otherwise, visible objectives from the first change point onward fade out. Once the layout is
 * settled, hidden objectives that want showing fade in in list order, a quarter second apart. With
 * the guided-experience setting on, an objective's first appearance waits behind a centred
 * new-objective window.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObjectivesManager : Manager<ObjectivesManager>
{
    List<Objective> tickObjectives = new List<Objective>();
    List<Objective> objectives = new List<Objective>();

    /// <summary>
    /// Real-time moment after which the next fade may start without delay; each fade moves it a
    /// quarter second further.
    /// </summary>
    [OctSaveIgnoreField] float animStagger = 0;

    [OctSaveIgnoreField] UIObjectivesWindowContents objectivesContents;
    [field: OctSaveIgnoreField] public UINewObjectiveWindowContents newObjectiveContents { get; private set; }
    Objective lastNewObjective;
    [OctSaveIgnoreField] OctScriptContext context = new OctScriptContext();

    public ObjectivesManager() 
    {
        UIWindowBehavior window = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.upperRight);
        objectivesContents = window.InstanceContents<UIObjectivesWindowContents>();
    }

    public override void ResetGame()
    {
        base.ResetGame();

        // Each Destroy removes the objective and its children from this list through
        // RemoveObjective, so index 0 holds a new entry until the list is empty.
        while (objectives.Count > 0)
        {
            objectives[0].Destroy();
        }
        objectives.Clear();
    }

    public void AddObjective(Objective objective)
    {
        objectives.Add(objective);
    }

    public void RemoveObjective(Objective objective)
    {
        objectives.Remove(objective);
    }

    public Objective GetObjective(int index)
    {
        return objectives[index];
    }

    public int GetObjectiveCount() { return objectives.Count; }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        var objectivesAnimating = false;

        // In order: the lowest index of a visible objective that no longer wants showing, and the
        // lowest index of a hidden one that does. int.MaxValue means none was found; lastVisible
        // is the highest index that is visible or fading.
        var firstMissing = int.MaxValue;
        var firstWantsShow = int.MaxValue;
        var firstVisible = int.MaxValue;
        var lastVisible = 0;

        // A copy is ticked, so changes to the objectives list made during an objective's Tick do
        // not disturb this loop.
        tickObjectives.Clear();
        tickObjectives.AddRange(objectives);
        for (int i = 0; i < tickObjectives.Count; ++i)
        {
            var objective = tickObjectives[i];
            if (objective.destroyed) { continue; }
            objective.Tick(Time.unscaledDeltaTime);
            if (objective.destroyed) { continue; }

            switch (objective.visibility)
            {
                case Objective.Visibility.FadeIn:
                case Objective.Visibility.FadeOut:
                    objectivesAnimating = true;
                    firstVisible = Mathf.Min(firstVisible, i);
                    lastVisible = Mathf.Max(lastVisible, i);
                    break;

                case Objective.Visibility.Hidden:
                    if (!objective.wantsVisible) { break; }
                    firstWantsShow = Mathf.Min(firstWantsShow, i);
                    break;

                case Objective.Visibility.Visible:
                    firstVisible = Mathf.Min(firstVisible, i);
                    lastVisible = Mathf.Max(lastVisible, i);
                    if (!objective.wantsVisible)
                    {
                        firstMissing = Mathf.Min(firstMissing, i);
                    }
                    break;
            }
        }

        if (!objectivesAnimating)
        {
            if (!Manager<CameraManager>.Instance.cinematic)
            {
                if (Manager<UIManager>.Instance.sceneStack.Count == 0)
                {
                    // The loop runs backwards because Destroy removes entries from objectives. If
                    // anything was destroyed, no fade starts this frame.
                    var hasFadedOut = false;

                    // Check for objectives to fade out and destroy
                    for (int i = objectives.Count-1; i >= 0; --i)
                    {
                        if (objectives[i].fadeAndDestroy
                            && objectives[i].visibility == Objective.Visibility.Hidden)
                        {
                            objectives[i].Destroy();
                            hasFadedOut = true;
                        }
                    }

                    if (!hasFadedOut)
                    {
                        var isFading = false;

                        if (firstMissing != int.MaxValue)
                        {
                            // Fade out after an objective with wantsVisible == false
                            isFading = true;
                        }
                        else if (firstWantsShow < lastVisible)
                        {
                            // Fade out before an objective with wantsVisible == true
                            isFading = true;
                            // Example: hidden index 1 wants showing while index 2 is visible.
                            // firstWantsShow 1 is below lastVisible 2, so index 2 fades out now,
                            // and once it is hidden, indices 1 and 2 fade in in order.
                            firstMissing = firstWantsShow;
                        }

                        if (isFading)
                        {
                            // Walks from the end of the list back to firstMissing, so the last
                            // entry leaves first; entries that are not Visible are skipped.
                            for (int i = objectives.Count - 1; i >= firstMissing; --i)
                            {
                                if (objectives[i].visibility == Objective.Visibility.Visible)
                                {
                                    // Stagger example: at real time 10 with animStagger behind it,
                                    // three fades get offsets 0, 0.25 and 0.5, and animStagger
                                    // becomes 10.25, 10.5 and 10.75.
                                    objectives[i].FadeOut(Mathf.Max(animStagger - Time.realtimeSinceStartup, 0f));
                                    animStagger = Mathf.Max(animStagger, Time.realtimeSinceStartup) + 0.25f;
                                }
                            }
                        }
                        else if (firstWantsShow != int.MaxValue)
                        {
                            // Stays false during the intro, so with the guided setting on nothing
                            // fades in there.
                            bool allowProgressObjective = false;
                            if (Manager<SettingsManager>.Instance.GetGameBoolValue("Oct.Settings.Game.GuidedExperience"))
                            {
                                if (!ManagerBehavior.Instance.isIntro)
                                {
                                    if (newObjectiveContents == null)
                                    {
                                        if (lastNewObjective == objectives[firstWantsShow])
                                        {
                                            allowProgressObjective = true;
                                        }
                                        else if (objectives[firstWantsShow].firstFade)
                                        {
                                            // The window opens only when no toast, stacked scene
                                            // or centre window is showing. Either way the
                                            // objective waits this frame, because
                                            // allowProgressObjective stays false.
                                            if (Manager<ToastManager>.Instance.toast == null && Manager<UIManager>.Instance.sceneStack.Count == 0
                                                && ManagerBehavior.Instance.center.GetComponentInChildren<UIWindowBehavior>() == null)
                                            {
                                                UIWindowBehavior window = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.center);
                                                window.SetEscapeCloses(false);
                                                // Positions are divided by the UI scale. With scale
                                                // 1 on a 1920 by 1080 screen, the window is anchored
                                                // 337.5 up and its target is (960, 472.5).
                                                window.SetAnchoredPosition(new Vector3(0f, Screen.height * (0.3125f / Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale"))));
                                                newObjectiveContents = window.InstanceContents<UINewObjectiveWindowContents>();
                                                newObjectiveContents.SetObjective(objectives[firstWantsShow]);
                                                newObjectiveContents.SetTargetPosition(new Vector3(Screen.width * (0.5f / Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale")), Screen.height * (0.4375f / Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Graphics.UIScale"))));
                                            }
                                        }
                                        else
                                        {
                                            allowProgressObjective = true;
                                        }
                                    }
                                    else if (newObjectiveContents.objective == objectives[firstWantsShow])
                                    {
                                        // While this objective's window is open, fading in waits
                                        // for the window to report complete. This check runs
                                        // before the reference is cleared below in the same frame.
                                        allowProgressObjective = newObjectiveContents.complete;
                                    }
                                    else
                                    {
                                        // A window for a different objective blocks all fading in.
                                        allowProgressObjective = false;
                                    }
                                }
                            }
                            else
                            {
                                allowProgressObjective = true;
                            }

                            if (allowProgressObjective)
                            {
                                // Starts at the first waiting objective and fades in every hidden
                                // objective after it that wants showing, in list order.
                                for (int i = firstWantsShow; i < objectives.Count; ++i)
                                {
                                    if (objectives[i].visibility == Objective.Visibility.Hidden && objectives[i].wantsVisible)
                                    {
                                        objectives[i].FadeIn(Mathf.Max(animStagger - Time.realtimeSinceStartup, 0f));
                                        animStagger = Mathf.Max(animStagger, Time.realtimeSinceStartup) + 0.25f;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // Clearing the finished window lets a later objective's first appearance open a new one.
        if (newObjectiveContents != null && newObjectiveContents.complete)
        {
            newObjectiveContents = null;
        }
    }
}
