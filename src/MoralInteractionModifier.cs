/// <summary>
/// Modifiers add extra terms to a MoralInteractionType's bystander reaction, and the base modifier
/// returns 0. The opinion variant multiplies weight, an alignment factor and the observer's opinion
/// of a subject chosen by a subclass. That subject is a fixed one, the interactee's character type,
/// or whichever of the interactee's corpse leather and hide types the observer likes more.
/// </summary>
public class MoralInteractionModifier : OctDatGlobal
{
  /// <summary>
  /// Scale applied by the opinion-based subclasses.
  /// </summary>
  public float weight = 1f;

  public MoralInteractionModifier(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public virtual float Reaction(Pawn from, PawnContext interacter, PawnContext interactee)
  {
    return 0f;
  }
}

public class OpinionMoralInteractionModifier : MoralInteractionModifier
{
  public OpinionMoralInteractionModifier(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public override float Reaction(Pawn from, PawnContext interacter, PawnContext interactee)
  {
    ISubject target = GetSubject(from, interacter, interactee);
    
    if (target != null)
    {
      // The alignment factor is 0.5 for evil, 0.25 for neutral and 0 for good. With weight 1 and
      // opinion 2, an evil observer gets 1.0 and a good one gets nothing.
      return weight * MoralInteractionType.AlignmentWeight(from, 0.5f, 0.25f, 0f) * from.GetOpinionValue(target);
    }

    return 0f;
  }

  /// <summary>
  /// Returning null, as here, makes Reaction yield 0.
  /// </summary>
  public virtual ISubject GetSubject(Pawn from, PawnContext interacter, PawnContext interactee)
  {
    return null;
  }
}

public class SubjectOpinionMoralInteractionModifier : OpinionMoralInteractionModifier
{
  public ISubject subject = null;

  public SubjectOpinionMoralInteractionModifier(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public override ISubject GetSubject(Pawn from, PawnContext interacter, PawnContext interactee)
  {
    return subject;
  }
}

public class CharacterTypeOpinionMoralInteractionModifier : OpinionMoralInteractionModifier
{
  public CharacterTypeOpinionMoralInteractionModifier(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public override ISubject GetSubject(Pawn from, PawnContext interacter, PawnContext interactee)
  {
    return interactee.pawn.character.type;
  }
}

public class HighestProductOfOpinionMoralInteractionModifier : OpinionMoralInteractionModifier
{
  public HighestProductOfOpinionMoralInteractionModifier(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public override ISubject GetSubject(Pawn from, PawnContext interacter, PawnContext interactee)
  {
    ISubject subject = null;
    // Starting at float.MinValue lets the first subject win unless the second scores strictly
    // higher, so a tie keeps the leather type.
    float highest = float.MinValue;

    void EvaluateSubject(ISubject potSubject)
    {
      float value = from.GetOpinionValue(potSubject);

      if (value > highest)
      {
        subject = potSubject;
        highest = value;
      }
    }

    EvaluateSubject(interactee.pawn.character.type.corpseType.leatherType);
    EvaluateSubject(interactee.pawn.character.type.corpseType.hideType);

    return subject;
  }
}
