using System;

/// <summary>
/// Defines the production behavior of a given set of parameters for a ProductionCommand.  Determines
/// whether the command has completed, or whether additional crafts are desired.
/// </summary>
public abstract class ProductionRule {
	/// <summary>
	/// The production command this rule governs; left unset when loaded from a save.
	/// </summary>
	public ProductionCommand command { get; private set; }
	
	public ProductionRule(ProductionCommand command) {
		this.command = command;
	}
	public ProductionRule(OctSaveInitializer initializer) { }

	/// <summary>
	/// Hook for rules that cache state; the base does nothing.
	/// </summary>
	public virtual void RefreshStatus() {}

	/// <summary>
	/// Returns the max number of production instances that should be queued.
	/// </summary>
	public abstract int MaxBatch();

	/// <summary>
	/// Called when one of the production instances has completed.
	/// </summary>
	public abstract void Crafted(ItemActor item);

	/// <summary>
	/// Returns true if the command has met the completion criteria.
	/// </summary>
	public abstract bool IsComplete();

	/// <summary>
	/// Returns true if no more currently unsatisfied ingredients are required.
	/// </summary>
	public abstract bool IsSatisfied(bool useCached = true);

	public abstract Type RuleWindowType();
}
