/*
 * Defines actions that can be offered for a target, each with a description and an Execute method.
 * The base entry does nothing when executed. The command entry assigns an existing command, or one
 * obtained on demand, to the single selected character. The micro entry issues a command to every
 * selected character, and can first send it through a crisis prompt. Execute reads shared state at
 * the moment it is called: the selection from SelectionManager and whether the queue input is
 * held. That input chooses AttemptQueue over AttemptExecute, and any refused attempt is passed to
 * ReportBlockingReason with the command and the character.
 */
using System.Collections.Generic;
using UnityEngine;



using Object = System.Object;


using DG.Tweening;

namespace Oct.Selection
{
	/// <summary>
	/// Base entry. Only subclasses can change description and enabled, and Execute is a no-op until
	/// a subclass overrides it.
	/// </summary>
	public class ContextualInteraction : IOctSaveIgnore{
		public string description {
			get;
			protected set;
		}
		public bool enabled {
			get;
			protected set;
		}
		public ContextualInteraction(string description, bool enabled = true){
			this.description = description;
			this.enabled = enabled;
		}
		public virtual void Execute(){
		}


	}
	public class CommandContextualInteraction : ContextualInteraction {
		public Actor target {
			get;
			private set;
		}
		public string name {
			get;
			private set;
		}
		public CommandGetOrIssueDelegate getOrIssue {
			get;
			private set;
		}
		public Command existing {
			get;
			private set;
		}
		/// <summary>
		/// Builds the label from name, and from the existing command's noun and current executor
		/// when there is one. If both existing and getOrIssue are null, description keeps the null
		/// passed to the base constructor.
		/// </summary>
		public CommandContextualInteraction(Actor target, string name, CommandGetOrIssueDelegate getOrIssue, Command existing):base(null,true){
			this.target = target;
			this.name = name;
			this.existing = existing;
			this.getOrIssue = getOrIssue;
			
			if(existing != null){
				if(existing.executor != null)
					this.description = name + " " + existing.GetCommandNoun(target.GetName()) + ": Assign (" + existing.executor.actor.GetName() + " assigned)";
				else
					this.description = name + " " + existing.GetCommandNoun(target.GetName()) + ": Assign";
			}else if(getOrIssue != null){
				this.description = name + " " + target.GetName();
			}
		}
		/// <summary>
		/// Does nothing once the target or the existing command is destroyed. An existing command
		/// takes precedence over getOrIssue. Only the one character from GetSelectedCharacter
		/// receives it, and only if CanMicro(true) allows.
		/// </summary>
		public override void Execute(){
			if(this.target.destroyed)
				return;
			if(this.existing != null && this.existing.destroyed)
				return;
			Character selected = Manager<SelectionManager>.Instance.GetSelectedCharacter();
			if(selected != null && selected.CanMicro(true)){
				if(this.existing != null){
					if(Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Orders.Queue")){
						if(!selected.commands.AttemptQueue(this.existing))
							Manager<SelectionManager>.Instance.ReportBlockingReason(this.existing,selected);
					}else if(!selected.commands.AttemptExecute(this.existing,true))
						Manager<SelectionManager>.Instance.ReportBlockingReason(this.existing,selected);
				}else if(this.getOrIssue != null){
					// getOrIssue runs on every Execute, so each click obtains its command again
					// instead of caching one.
					Command command = this.getOrIssue();
					if(Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Orders.Queue")){
						if(!selected.commands.AttemptQueue(command))
							Manager<SelectionManager>.Instance.ReportBlockingReason(command,selected);
					}else if(!selected.commands.AttemptExecute(command,true))
						Manager<SelectionManager>.Instance.ReportBlockingReason(command,selected);
				}
			}
		}
	}
	public class MicroCommandContextualInteraction : ContextualInteraction {
		public CommandIssueMicroDelegate issue {
			get;
			private set;
		}

		public Pawn targetPawn {get;private set;}
		public CrisisDefinition crisisDefinition {get;private set;}
		/// <summary>
		/// targetPawn is set only when the target is a Character. The crisis name is resolved to a
		/// definition once, here. enabled is always true.
		/// </summary>
		public MicroCommandContextualInteraction(Actor target, string name, CommandIssueMicroDelegate issue, string crisis = null):base(null,true){
			this.issue = issue;
			if(target != null){
				if(target is Character character){
					this.targetPawn = character.pawn;
				}
			}
			if(crisis != null)
				this.crisisDefinition = Manager<CrisisManager>.Instance.GetDefinition(crisis);
			if(target != null)
				this.description = name + " " + target.GetName();
			else
				this.description = name;
			this.enabled = true;
		}

		/// <summary>
		/// Visits every selected behavior but acts only on CharacterBehavior instances whose
		/// character passes CanMicro(true). The delegate builds a separate command for each
		/// character, and a null result skips that character.
		/// </summary>
		private static void IssueCommand(CommandIssueMicroDelegate issue){
			foreach(ActorBehavior actorB in Manager<SelectionManager>.Instance.selected){
				if(actorB is CharacterBehavior charB && charB.character.CanMicro(true)){
					Command command = issue(charB.character);
					if(command != null){
						if(Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Orders.Queue")){
							if(!charB.character.commands.AttemptQueue(command))
								Manager<SelectionManager>.Instance.ReportBlockingReason(command,charB.character);
						}else if(!charB.character.commands.AttemptExecute(command,true))
							Manager<SelectionManager>.Instance.ReportBlockingReason(command,charB.character);
					}
					
				}
			}
		}
		/// <summary>
		/// Crisis callback. Only the resolution string "Yes" issues commands. The delegate is read
		/// back under the "issue" key that Execute stored, so the two key names must match.
		/// </summary>
		private static void CrisisResolved(Crisis crisis,string resolution){
			if(resolution == "Yes"){
				CommandIssueMicroDelegate issue = crisis.context.GetValue("issue") as CommandIssueMicroDelegate;
				if(issue != null)
					MicroCommandContextualInteraction.IssueCommand(issue);
			}
		}
		/// <summary>
		/// The crisis route is taken only when a definition exists, the "UI" prop is visible, and
		/// the selected character belongs to the player faction. The early return means the
		/// commands are then issued only if the crisis resolves "Yes". Otherwise the commands go
		/// out immediately.
		/// </summary>
		public override void Execute(){
			if(this.crisisDefinition != null && Manager<PropManager>.Instance.IsVisible("UI")){
				Character selected = Manager<SelectionManager>.Instance.GetSelectedCharacter();
				if(selected != null && Manager<FactionManager>.Instance.IsPlayerFaction(selected.faction)){
					// Fills the crisis context with ruler, kontra (only when that object exists),
					// pawn, target and the issue delegate.
					OctScriptContext context = OctScriptContext.AllocateContext();

					context.SetValue("ruler",selected.faction.kingdom.ruler);
					OctDatObject kontra = Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Kontra.Player");
					if(kontra != null){
						context.SetValue("kontra",kontra.Instance() as Demigod);
					}
					context.SetValue("pawn",selected.pawn);
					context.SetValue("target",this.targetPawn);

					context.SetValue("issue",this.issue);
					new Crisis(context,this.crisisDefinition, MicroCommandContextualInteraction.CrisisResolved);

					context.Free();
					return;
				}
			}
			
			MicroCommandContextualInteraction.IssueCommand(this.issue);
		}
	}
	/// <summary>
	/// A named callback. Execute invokes function directly, with no null check.
	/// </summary>
	public class ContextualFunction : IOctSaveIgnore {
		public string name {get;protected set;}
		public System.Action function {get;protected set;}

		public ContextualFunction(string name, System.Action function){
			this.name = name;
			this.function = function;
		}
		public void Execute(){
			this.function();
		}
	}
}
