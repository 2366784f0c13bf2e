/*
 * Records a pawn eating or drinking an item type. It informs the pawn, the item type and every
 * type related to it. Only the eater reacts, toward its ruler and kingdom. The reaction is its
 * opinion of the food plus any mood boost from nutrition.
 */
using UnityEngine;

public class AteInformation : Information
{
    public PawnContext pawn { get; private set; }
    public IItemType food { get; private set; }

    public AteInformation(PawnContext pawn, IItemType food)
    {
        this.pawn = pawn;
        this.food = food;
        InformSubjects();
    }

    public AteInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(pawn);
        VisitSubject(food);
        food.VisitRelatedTypes(VisitSubject);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        if (from == pawn.pawn)
        {
            float value = 0.0f;
            var opinion = from.GetOpinion(food);
            // A missing or no-opinion entry adds nothing. Otherwise 0.375 of the value is added,
            // so a value of 1 adds 0.375.
            if (opinion != null && opinion.GetStrength() != Opinion.Strength.NoOpinion)
                value += opinion.GetValue(false) * 0.375f;
            if (food.definition is INutrition nutrition)
                value += nutrition.MoodBoost();
            if (target == pawn.ruler)
            {
                // The opinion may be null at this point, so its information is passed through a
                // null-conditional.
                return new InformationReaction(value, information: opinion?.information);
            }
            
            if (target == pawn.kingdom)
            {
                return new InformationReaction(value, information: opinion?.information);
            }
        }

        return InformationReaction.None;
    }

    public override string GetDetails(Pawn speaker, Pawn listener = null, OctScriptContext context = null)
    {
        var drink = false;
        // Only stacked food types carry the drink flag; every other type reads as eaten.
        if (food.definition is StackedFoodItemType stacked)
        {
            drink = stacked.drink;
        }
        
        return NameVariant(speaker, listener, pawn.pawn, "I", "You", "{subject}") +
               (drink ? " drank " : " ate ") +
               food.GetName();
    }

    public override float MemoryDurationMultiplier(Pawn to)
    {
        return 0.25f;
    }
}
