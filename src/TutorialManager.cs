/*
 * Defines tutorials and tracks their progress. A TutorialDefinition holds step definitions and
 * script operations. TutorialManager keeps a list of completed definitions, filled by MarkComplete
 * and queried by reference or by id. It also holds at most one running Tutorial: TryBeginTutorial
 * starts one, and Tick and PostLoad forward to it. ResetGame destroys the running tutorial and
 * clears the completion list. TutorialEnabledChanged destroys the tutorial when the
 * guided-experience setting is off, and speeds up time otherwise.
 */
using System.Collections.Generic;

using UnityEngine;



public class TutorialDefinition : OctDatGlobal
{
    public string name;
    public string tooltip;
    public List<TutorialStepDefinition> steps = new List<TutorialStepDefinition>();
    public List<OctScriptOperation> ops = new List<OctScriptOperation>();
    public List<OctScriptOperation> shownOperations = new List<OctScriptOperation>();

    public TutorialDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}

public class TutorialManager : Manager<TutorialManager>
{
    /// <summary>
    /// Searched by reference in MarkComplete and IsComplete(definition), and by id in
    /// IsComplete(string). Both are linear scans.
    /// </summary>
    private List<TutorialDefinition> completed = new List<TutorialDefinition>();

    [field: OctSaveDeprecatedField]
    public bool tutorialEnabled { get; private set; }

    public void MarkComplete(TutorialDefinition definition)
    {
        if (!completed.Contains(definition))
        {
            completed.Add(definition);
        }
    }

    public bool IsComplete(TutorialDefinition definition)
    {
        return completed.Contains(definition);
    }

    public bool IsComplete(string id)
    {
        foreach(TutorialDefinition tutorialDefinition in completed)
        {
            if(tutorialDefinition.id == id)
            {
                return true;
            }
        }
        return false;
    }

    public Tutorial tutorial { get; private set; }
    public Tutorial TryBeginTutorial(TutorialDefinition definition, OctScriptContext context)
    {
        // A new tutorial starts only while none is set. Otherwise the method returns null, and the
        // caller must treat that as not started.
        if(tutorial == null)
        {
            tutorial = new Tutorial(definition, context);
            return tutorial;
        }
        return null;
    }

    public void SetTutorial(Tutorial tutorial)
    {
        this.tutorial = tutorial;
    }

    public override void ResetGame()
    {
        base.ResetGame();
        if (tutorial != null)
        {
            tutorial.Destroy();
        }
        completed.Clear();
    }

    public override void PostLoad()
    {
        base.PostLoad();
        if(tutorial != null)
        {
            tutorial.PostLoad();
        }
    }

    public void TutorialEnabledChanged()
    {
        // Gates are refreshed whether the setting was turned on or off.
        Manager<FlowManager>.Instance.UpdateGates();
        if (!Manager<SettingsManager>.Instance.GetGameBoolValue("Oct.Settings.Game.GuidedExperience"))
        {
            if (tutorial != null)
            {
                tutorial.Destroy();
            }
        }
        else
        {
            // Turning guidance on sets the game speed to 2 and re-evaluates petitions.
            Manager<TimeManager>.Instance.SetSpeed(2);
            Manager<PetitionManager>.Instance.EvaluatePetitions();
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if(tutorial != null)
        {
            tutorial.Tick(dt);
        }
    }
}
