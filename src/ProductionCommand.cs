using UnityEngine;

/// <summary>
/// An ingredient candidate with its counts and a random factor fixed at creation, so its score is
/// stable across comparisons.
/// </summary>
public struct AvailableIngredient {
	public IItemType type;
	public int there;
	public int carried;
	public int available;
	public float opinion;
	public float nutritionPer;
	public float random;

	public AvailableIngredient(IItemType type, int there, int carried, int available, float opinion, float nutritionPer) {
		this.type = type;
		this.there = there;
		this.carried = carried;
		this.available = available;
		this.opinion = opinion;
		this.nutritionPer = nutritionPer;
		this.random = OctoberMath.DistributedRandom(0.75f, 1.25f, 2);
	}

	/// <summary>
	/// Opinion sets the base and the 0.75 to 1.25 factor varies it, e.g. opinion 0.5 and random 1.2
	/// give 1.8.
	/// </summary>
	public float Score() {
		return (1f + opinion) * random;
	}
}

public struct CastedIngredient {
	public IItemFilter filter;
	public int count;

	public CastedIngredient(IItemFilter filter, int count) {
		this.filter = filter;
		this.count = count;
	}
}

/// <summary>
/// Base for workshop jobs: holds the recipe, the production rule, the ingredient filter and the
/// minimum skill.
/// </summary>
public abstract class ProductionCommand : Command {
	public const int PRODUCTION_COMMAND_BLOCKED_PRODUCTION_SATISFIED = 100;
	public const int PRODUCTION_COMMAND_BLOCKED_WAITING = 101;

	/// <summary>
	/// The end product of the work that would be performed by the production command
	/// </summary>
	public abstract ItemRecipe recipe { get; }

	/// <summary>
	/// Whether the command is capable of collecting ingredients for production.
	/// </summary>
	public abstract bool canFilterIngredients { get; }

	public abstract bool IsProduct(IItemType type);

	/// <summary>
	/// The goal for this ProductionCommand
	/// </summary>
	public ProductionRule rule { get; private set; }
	public void SetRule(ProductionRule rule) {
		this.rule = rule;
	}

	/// <summary>
	/// The ingredients that can be consumed by this ProductionCommand
	/// </summary>
	public IngredientFilter ingredientFilter { get; private set; }
	public void SetIngredientFilter(IngredientFilter ingredientFilter) {
		this.ingredientFilter = ingredientFilter;
	}

	public string IncludedIngredients() {
		// A null filter means no restriction, shown as "Any".
		return ingredientFilter != null ? ingredientFilter.name : "Any";
	}

	public int minSkill { get; private set; }
	public void SetMinSkill(int minSkill) {
		this.minSkill = minSkill;
	}

	public ProductionCommand(Actor owner) : base(owner) {
		// The job stays queued when its worker unassigns, and defaults to a quantity rule of one
		// recipe yield.
		persistOnUnassign = true;

		SetRule(new QuantityProductionRule(this));
	}

	public ProductionCommand(OctSaveInitializer initializer) : base(initializer) { }

	/// <summary>
	/// Returns the number of production instances in progress.
	/// </summary>
	public virtual int InProgress() { return 0; }

	public override string GetBlockedReason(int code) {
		switch (code) {
			case PRODUCTION_COMMAND_BLOCKED_PRODUCTION_SATISFIED: return "Production Satisfied";
			case PRODUCTION_COMMAND_BLOCKED_WAITING: return "Waiting";
			default: return base.GetBlockedReason(code);
		}
	}

	/// <summary>
	/// True if any recipe ingredient accepts the type; the recipe must be non-null.
	/// </summary>
	public virtual bool IngredientRelevant(IItemType type) {
		foreach (RecipeIngredient ingredient in this.recipe.ingredients) {
			if (ingredient.filter.Includes(type)) return true;
		}
		return false;
	}
}
