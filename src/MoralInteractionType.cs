/*
 * Data-defined kind of moral act, scored by how much it benefits its target and how moral it is.
 * GetReaction decides how one observer's view of the interacter's pawn, ruler or kingdom shifts.
 * Directly affected pawns react to the benefit, while others weigh morality, their own opinions
 * and the modifiers by alignment. GetLines and GetDetails render the act as text, using the
 * grammar when one is set.
 */
using System.Collections.Generic;
using UnityEngine;

public class MoralInteractionType : OctDatGlobal
{
  public GrammarNode grammar = null;
  public float morality = 0f;
  public float benefit = 0f;
  public string verb = null;
  public CrisisDefinition crisis = null;
  /// <summary>
  /// Each modifier adds its Reaction to the bystander score.
  /// </summary>
  public List<MoralInteractionModifier> modifiers = new List<MoralInteractionModifier>();
  /// <summary>
  /// Multiplies the whole bystander score before positive values are cut down.
  /// </summary>
  public float empathy = 1f;

  public MoralInteractionType(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Arguments are ordered evil, neutral, good; any alignment that is neither Good nor Evil gets
  /// the neutral value.
  /// </summary>
  public static float AlignmentWeight(Pawn to, float evil, float neutral, float good)
  {
    if (Pawn.AlignmentFromValue(to.alignment) == PawnAlignment.Good)
    {
      return good;
    }
    else if (Pawn.AlignmentFromValue(to.alignment) == PawnAlignment.Evil)
    {
      return evil;
    }
    else
    {
      return neutral;
    }
  }
  
  public InformationReaction GetReaction(Pawn from, ISubject target, PawnContext interacter, PawnContext interactee)
  {
    return GetReaction(from, target, interacter, interactee, PawnContext.None);
  }
  public InformationReaction GetReaction(Pawn from, ISubject target, PawnContext interacter, PawnContext interactee, PawnContext opposee)
  {
    // Only the interacter's kingdom, pawn or ruler can be a target; any other target gives None.
    bool valid = false;

    if (target == interacter.kingdom)
    {
      valid = true;
    }
    else if (target == interacter.pawn)
    {
      valid = true;
    }
    else if (target == interacter.ruler)
    {
      valid = true;
    }

    if (valid)
    {
      // The interactee feels the full benefit toward the interacter and half toward the ruler.
      // Toward the kingdom it feels half, plus a second component of a quarter of the benefit's
      // size.
      if (from == interactee.pawn) 
      {
        if (target == interacter.pawn) 
        {
          return new InformationReaction(benefit, 0f);
        }
        else if (target == interacter.ruler)
        {
          return new InformationReaction(benefit * 0.5f, 0f);
        }
        else if (target == interacter.kingdom)
        {
          return new InformationReaction(benefit * 0.5f, Mathf.Abs(benefit) * 0.25f);
        } 

        return InformationReaction.None;
      }

      // The opposee mirrors the interactee with the benefit negated.
      if (from == opposee.pawn)
      {
        if (target == interacter.pawn)
        {
          return new InformationReaction(-benefit, 0f);
        }
        else if (target == interacter.ruler)
        {
          return new InformationReaction(-benefit * 0.5f, 0f);
        }
        else if (target == interacter.kingdom)
        {
          return new InformationReaction(-benefit * 0.5f, Mathf.Abs(benefit) * 0.25f);
        } 

        return InformationReaction.None;
      }

      // The interactee's ruler reacts like the interactee, unless it also rules the interacter, in
      // which case it is scored as a bystander.
      if (from == interactee.ruler)
      {
        if (from != interacter.ruler)
        {
          if (target == interacter.pawn)
          {
            return new InformationReaction(benefit, 0f);
          }
          else if (target == interacter.ruler)
          {
            return new InformationReaction(benefit * 0.5f, 0f);
          }
          else if (target == interacter.kingdom)
          {
            return new InformationReaction(benefit * 0.5f, Mathf.Abs(benefit) * 0.25f);
          } 
        }
      }
      
      // Every other observer, the interacter included, sums the terms below.
      float value = 0f;
      
      float self = (morality * AlignmentWeight(from, -0.25f, 0.25f, 1f));
      
      value += self;

      // Approval of an immoral act is compressed above 0.25. For example, morality -2 with an evil
      // observer gives 0.5, which is reduced to 0.25 + 0.25 × 0.25 = 0.3125.
      if (morality < 0f && value > 0.25f)
      {
        value = 0.25f + ((value - 0.25f) * 0.25f);
      }

      float interacterOpinion = from.GetOpinionValue(target) * AlignmentWeight(from, 0.0625f, 0.125f, 0.0625f);

      value += interacterOpinion;
  
      if (opposee != null)
      {
        // The observer's opinion of the opposee counts against the act in proportion to its
        // benefit.
        float oppeeOpinion = from.GetOpinionValue(opposee.pawn) * benefit * AlignmentWeight(from, -0.125f, -0.5f, -0.25f);

        value += oppeeOpinion;
      }

      // Benefit to a liked interactee earns approval, weighted most heavily for neutral observers.
      float interacteeOpinion = from.GetOpinionValue(interactee.pawn) * benefit * AlignmentWeight(from, 0.25f, 1f, 0.5f);
      
      value += interacteeOpinion;

      foreach (MoralInteractionModifier mod in modifiers)
      {
        float score = mod.Reaction(from, interacter, interactee);

        value += score;
      }

      value *= empathy;

      // Positive scores are quartered after empathy, so disapproval weighs four times as much as
      // equal approval.
      if (value > 0f)
      {
        value *= 0.25f;
      }

      // The second component is half the size of the score.
      return new InformationReaction(value, Mathf.Abs(value) * 0.5f);
    }

    return InformationReaction.None;
  }
  
  public string GetLines(Pawn speaker, Pawn listener, Pawn interacter, Pawn interactee, Pawn opposee = null, OctScriptContext context = null)
  {
    // Without grammar the plain sentence is used, and the opposee is dropped.
    if (grammar == null)
    {
      return GetDetails(speaker, listener, interacter, interactee);
    }
    else 
    {
      // Allocating a new context, or adding a reference to the caller's, is balanced by the single
      // Free below.
      if (context == null)
      {
        context = OctScriptContext.AllocateContext();
      }
      else
      {
        context.Reference();
      }

      context.SetValue("grammar.speaker", speaker);
      context.SetValue("grammar.listener", listener);
      context.SetValue("grammar.interacter", interacter);
      context.SetValue("grammar.interactee", interactee);
      context.SetValue("grammar.opposee", opposee);
      
      string result = Manager<GrammarManager>.Instance.Resolve(grammar, context);

      context.Free();

      return result;
    }
  }
  /// <summary>
  /// Builds "I/You &lt;verb&gt; me/you." from the two pawns.
  /// </summary>
  public string GetDetails(Pawn speaker, Pawn listener, Pawn interacter, Pawn interactee)
  {
    return Information.NameVariant(speaker, listener, interacter, "I", "You") + " " + verb + " " + Information.NameVariant(speaker, listener, interactee, "me", "you") + ".";
  }
}
