/*
 * Labeled row controlling one command type across the selected items. It holds an issue button, a
 * rush button, a blocked icon and, optionally, a large icon button in the shared container. count
 * is the number of items the command applies to, and existing holds the commands already issued.
 * Their ratio drives each button: check icon when all are issued, tilde when some are, no icon
 * when none. AddUI builds the controls from these flags and UpdateUI recomputes the same flags and
 * applies them, so the two must stay in step.
 */
using UnityEngine;

using System.Collections.Generic;
using System.Linq;







using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SharedCommandSelectedProperty : LabeledSelectedProperty {
		public bool canIssue = false;
		/// <summary>
		/// Cleared on every reset. The issue button is usable only while this is set or every item
		/// already has a command.
		/// </summary>
		public CommandGetOrIssueDelegate getOrIssue = null;
		public CommandType commandType = null;
		/// <summary>
		/// Commands already issued for this type. The list is cleared on reset and refilled by
		/// callers.
		/// </summary>
		public List<Command> existing = new List<Command>();
		public bool includeIconToggle = false;
		public string iconToggleHotkey = null;

		protected UIIconButtonBehavior issueButton;
		protected UIIconButtonBehavior prioritizeButton;
		protected UIImageBehavior blockedIcon;
		
		public UIIconButtonBehavior iconButton {
			get;
			private set;
		}

		public override int typeOrder { get { return 20; } }
		public SharedCommandSelectedProperty():base(){
			
		}

		public override void ResetCounts(){
			base.ResetCounts();
			
			this.getOrIssue = null;
			this.existing.Clear();
		}
		/// <summary>
		/// Works as a toggle. With count 3 and 2 existing commands, getOrIssue runs (its return
		/// value is unused). With 3 existing, all three are cancelled. The tooltip hover is then
		/// reset so its text can switch between Issue and Cancel.
		/// </summary>
		private void Issue(){
			if(!this.AllIssued()){
				this.getOrIssue();
			}else{
				foreach(Command existing in this.existing){
					existing.Cancel();
				}
			}
			Manager<UIManager>.Instance.ResetTooltipHover(this.issueButton);
		}
		private void Prioritize(){
			// The target state is decided once, before the loop, counting only issued commands. If
			// every existing command is already rushed, all are un-rushed; otherwise all are
			// rushed, and the tip is recorded once per command.
			bool prioritize =!this.AllPrioritized(true);
			foreach(Command existing in this.existing){
				if(prioritize){
					Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.PrioritizedCommand");
					existing.SetPrioritized();
				}
				else
					existing.SetPrioritized(false);
			}
			Manager<UIManager>.Instance.ResetTooltipHover(this.prioritizeButton);
		}
		private bool AnyPrioritized(){
			foreach(Command existing in this.existing){
				if(existing.prioritized)
					return true;
			}
			return false;
		}
		/// <summary>
		/// With onlyIssued false, items that have no command count as not rushed. With count 3 and
		/// 2 existing commands, both rushed: AllPrioritized(false) is false but
		/// AllPrioritized(true) is true.
		/// </summary>
		private bool AllPrioritized(bool onlyIssued = false){
			if(this.existing.Count < this.count && !onlyIssued)
				return false;
			int pct = 0;
			foreach(Command existing in this.existing){
				if(existing.prioritized)
					pct++;
			}
			return pct == this.existing.Count;
		}
		private bool AnyIssued(){
			return this.existing.Count > 0;
		}
		/// <summary>
		/// Uses equality with count, so count 0 with no commands counts as all issued.
		/// </summary>
		private bool AllIssued(){
			return this.existing.Count == this.count;
		}
		private bool AnyBlocked(){
			foreach(Command existing in this.existing){
				if(existing.blocked)
					return true;
			}
			return false;
		}
		private Command FirstBlocked(){
			foreach(Command existing in this.existing){
				if(existing.blocked)
					return existing;
			}
			return null;
		}
		private void IssueTooltip(UIWindowBehavior window){
			if(this.AllIssued())
				TextTooltipWindowContents.InstanceTooltip(window,"Cancel "+this.name+" Command"+(this.count > 1 ? "s" : ""));
			else
				TextTooltipWindowContents.InstanceTooltip(window,"Issue "+this.name+" Command"+(this.count > 1 ? "s" : ""));
		}

		private void PrioritizeTooltip(UIWindowBehavior window){
			if(this.AllPrioritized(false))
				TextTooltipWindowContents.InstanceTooltip(window,"De-Rush "+this.name+" Command"+(this.count > 1 ? "s" : ""));
			else
				TextTooltipWindowContents.InstanceTooltip(window,"Rush "+this.name+" Command"+(this.count > 1 ? "s" : ""));
		}

		/// <summary>
		/// Uses the first blocked command's most relevant blocker. A reason stored on the record
		/// takes precedence over text derived from its code.
		/// </summary>
		private void BlockedTooltip(UIWindowBehavior window){
			Command blocked = this.FirstBlocked();
			if(blocked != null){
				CommandBlockedRecord record = blocked.GetMostRelevantBlocker();
				if(record.blocked){
					if(record.reason != null)
						TextTooltipWindowContents.InstanceTooltip(window,record.reason);
					else
						TextTooltipWindowContents.InstanceTooltip(window,blocked.GetBlockedReason(record.code));
				}
			}
		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);
			bool anyIssued = this.AnyIssued();
			bool allIssued = this.AllIssued();
			bool anyPrior = this.AnyPrioritized();
			bool allPrior = this.AllPrioritized(false);
			bool anyBlock = this.AnyBlocked();
			this.issueButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(this.horiz,this.Issue)
				.SetIcon(allIssued ? ManagerBehavior.Instance.checkUISprite.texture : (anyIssued ? ManagerBehavior.Instance.tildeUISprite.texture : null))
				.SetUsable(allIssued || this.getOrIssue != null)
				.SetHeight(28f)
				.SetWidth(28f)
				;
			this.issueButton.SetActivated(anyIssued);
			
			this.issueButton.SetTooltipProvider(this.IssueTooltip);
			

			this.prioritizeButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(this.horiz,this.Prioritize)
				.SetIcon(allPrior ? ManagerBehavior.Instance.prioritizeUISprite.texture : (anyPrior ? ManagerBehavior.Instance.tildeUISprite.texture : null))
				.SetUsable(this.existing.Count > 0)
				.SetHeight(28f)
				.SetWidth(28f)
				;
			this.prioritizeButton.SetGlobalKey((this.commandType != null ? this.commandType.prioritizeKey : null));
			this.prioritizeButton.SetIconColor(ManagerBehavior.Instance.titleTextColor);

			// The rush button is visible only once the flow gate is open. The usable condition
			// repeats the earlier SetUsable, since both test for at least one existing command.
			this.prioritizeButton.SetActive(Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.PrioritizeCommands"));
			this.prioritizeButton.SetUsable(anyIssued);
			
			this.prioritizeButton.SetTooltipProvider(this.PrioritizeTooltip);

			// Created hidden, then shown only when a command is blocked. Blocker codes of 1000 or
			// more use the bad color; lower codes use yellow.
			this.blockedIcon = Manager<UIManager>.Instance.AddImage(this.horiz,ItemUIAssets.Instance.errorIcon,true,0.75f)
				.SetColor(ManagerBehavior.Instance.badUIColor)
					;
			this.blockedIcon.SetActive(false);
			this.blockedIcon.SetTooltipProvider(this.BlockedTooltip);
				this.blockedIcon.SetActive(anyBlock);
				if(anyBlock){
					Command blocked = this.FirstBlocked();
					if(blocked != null){
						CommandBlockedRecord record = blocked.GetMostRelevantBlocker();
						if(record.blocked){
							this.blockedIcon.SetColor((record.code >= 1000 ? ManagerBehavior.Instance.badUIColor : Color.yellow));
						}
					}
				}

			// With includeIconToggle, the issue global key is bound to the large button instead of
			// the small one, so only one of them ever holds that key.
			if(this.includeIconToggle){
				this.iconButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(Manager<SelectionManager>.Instance.uiWindowContainer,this.Issue)
					.SetIcon((this.commandType != null && this.commandType.icon != null ? this.commandType.icon.icon : null))
					.SetIconSize(36f)
					.SetText(this.name)
					.SetWidth(64f)
					.SetHeight(64f)
					;
				// Only the three named slots map to a bound key, looked up by appending the slot
				// name to the controls path. Any other value leaves the button without a hotkey.
				switch(this.iconToggleHotkey){
					case "Primary":
					case "Secondary":
					case "Tertiary":
						this.iconButton.SetHotkey(Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Selected."+this.iconToggleHotkey));
						break;
				}
				
				this.iconButton.SetGlobalKey((this.commandType != null ? this.commandType.issueKey : null));

				this.iconButton.SetTilde(anyIssued && !allIssued).SetActivated(anyIssued);
			}else{
				this.issueButton.SetGlobalKey((this.commandType != null ? this.commandType.issueKey : null));
			}

		}

		/// <summary>
		/// Mirrors the state logic in AddUI. The blocked icon keeps its last color while hidden.
		/// </summary>
		public override void UpdateUI(){
			base.UpdateUI();

			bool anyIssued = this.AnyIssued();
			bool allIssued = this.AllIssued();
			bool anyPrior = this.AnyPrioritized();
			bool allPrior = this.AllPrioritized(false);
			bool anyBlock = this.AnyBlocked();
			this.issueButton.SetActivated(anyIssued);
			this.issueButton.SetUsable(allIssued || this.getOrIssue != null);
			this.issueButton.SetIcon(allIssued ? ManagerBehavior.Instance.checkUISprite.texture : (anyIssued ? ManagerBehavior.Instance.tildeUISprite.texture : null));
			this.prioritizeButton.SetUsable(anyIssued);
			this.prioritizeButton.SetIcon(allPrior ? ManagerBehavior.Instance.prioritizeUISprite.texture : (anyPrior ? ManagerBehavior.Instance.tildeUISprite.texture : null));
			this.prioritizeButton.SetActive(Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.PrioritizeCommands"));
			this.blockedIcon.SetActive(anyBlock);
			if(anyBlock){
				Command blocked = this.FirstBlocked();
				if(blocked != null){
					CommandBlockedRecord record = blocked.GetMostRelevantBlocker();
					if(record.blocked){
						this.blockedIcon.SetColor((record.code >= 1000 ? ManagerBehavior.Instance.badUIColor : Color.yellow));
					}
				}
			}
			// iconButton exists only when includeIconToggle was set at AddUI.
			if(this.iconButton != null)
				this.iconButton.SetTilde(anyIssued && !allIssued).SetActivated(anyIssued);
		}
	}
}
