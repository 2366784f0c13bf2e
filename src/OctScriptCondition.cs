/*
 * Defines the conditions that OctScript.Score multiplies together, each mapping the context and
 * game state to a score. Apart from the random and constant ones, every condition here returns
 * exactly 1 or 0. Most look up pawns or kingdoms in the context by the string keys stored in their
 * fields, and a missing value or one of the wrong type usually gives 0.
 */
using UnityEngine;

public class OctScriptCondition : OctDatGlobal
{
  public OctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// A score of 1 leaves the script's product unchanged.
  /// </summary>
  public virtual float Score(OctScriptContext context)
  {
    return 1;
  }

  public bool debug;
}

public class RandomOctScriptCondition : OctScriptCondition
{
  public RandomOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// A uniform value from 0 to 1 inclusive, so it scales the product by a random factor and can
  /// zero it.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    return UnityEngine.Random.value;
  }
}

public class RandomChanceOctScriptCondition : OctScriptCondition
{
  public float chance;

  public RandomChanceOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Passes when the draw is at most chance; e.g. chance 0.3 passes about 30% of the time, chance 0
  /// only on an exact 0 draw, and 1 or more always.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    if (Random.value > chance)
    {
      return 0;
    }

    return 1;
  }
}

public class PlayerHasMetOctScriptCondition : OctScriptCondition
{
  public string pawnKey;

  public PlayerHasMetOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Scores 1 only if the keyed pawn exists, a player kingdom exists, and that kingdom has met the
  /// pawn.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn pawn = context.GetValue(this.pawnKey) as Pawn;

    if (pawn != null)
    {
      if (Manager<KingdomManager>.Instance.playerKingdom != null)
      {
        if (Manager<KingdomManager>.Instance.playerKingdom.HasMet(pawn))
        {
          return 1;
        }
      }
    }

    return 0;
  }
}

public class ConstantOctScriptCondition : OctScriptCondition
{
  public float constant;

  public ConstantOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Returns the configured number unchanged; 0 or a negative value makes the script score 0, and
  /// values above 1 raise the product.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    return this.constant;
  }
}

public class NoKingdomOctScriptCondition : OctScriptCondition
{
  public string pawn;

  public NoKingdomOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Scores 1 when the keyed pawn's title has no kingdom.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn realPawn = context.GetValue(this.pawn) as Pawn;

    if (realPawn == null)
    {
      return 0;
    }

    return realPawn.title.kingdom == null ? 1 : 0;
  }
}

public class NoImportantConversationsOctScriptCondition : OctScriptCondition
{
  public string pawn;

  public NoImportantConversationsOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Scores 1 when the keyed pawn has no important conversations.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn realPawn = context.GetValue(this.pawn) as Pawn;

    if (realPawn == null)
    {
      return 0;
    }

    return realPawn.importantConversations.Count == 0 ? 1 : 0;
  }
}

public class InRulerModeOctScriptCondition : OctScriptCondition
{
  public InRulerModeOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Reads no context; scores 1 only while the camera manager has a third-person target.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    if (Manager<CameraManager>.Instance.thirdPersonTarget == null)
    {
      return 0;
    }

    return 1;
  }
}

public class InKingdomOctScriptCondition : OctScriptCondition
{
  public string kingdomKey;
  public string pawnKey;

  public InKingdomOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  public override float Score(OctScriptContext context)
  {
    Kingdom kingdom = context.GetValue(this.kingdomKey) as Kingdom;
    if (kingdom == null)
    {
      return 0;
    }

    Pawn pawn = context.GetValue(this.pawnKey) as Pawn;
    if (pawn == null)
    {
      return 0;
    }

    return pawn.title.kingdom == kingdom ? 1 : 0;
  }
}


public class PawnTitleOctScriptCondition : OctScriptCondition
{
  public string key;
  public string kingdomKey;
  public PawnTitleType title;

  public PawnTitleOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// With no kingdomKey the title type alone decides; with one set, the pawn must also belong to
  /// that kingdom, and a missing kingdom value gives 0.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn pawn = context.GetValue(this.key) as Pawn;

    if (pawn != null && pawn.title.type == this.title)
    {
      if (this.kingdomKey != null)
      {
        Kingdom kingdom = context.GetValue(this.kingdomKey) as Kingdom;
        if (kingdom != null && pawn.title.kingdom == kingdom)
        {
          return 1;
        }
      }
      else
      {
        return 1;
      }
    }

    return 0;
  }
}

public class PawnInKingdomOctScriptCondition : OctScriptCondition
{
  public string key;
  public string kingdomKey;

  public PawnInKingdomOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Unlike the title condition, a null kingdomKey here always scores 0.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn pawn = context.GetValue(this.key) as Pawn;

    if (pawn != null)
    {
      if (this.kingdomKey != null)
      {
        Kingdom kingdom = context.GetValue(this.kingdomKey) as Kingdom;
        if (kingdom != null && pawn.title.kingdom == kingdom)
        {
          return 1;
        }
      }
    }

    return 0;
  }
}

public class PawnOffMapOctScriptCondition : OctScriptCondition
{
  public string key;

  public PawnOffMapOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// A missing pawn scores 0 rather than counting as off map.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn pawn = context.GetValue(this.key) as Pawn;

    if (pawn != null && pawn.character.offMap)
    {
      return 1;
    }

    return 0;
  }
}

public class PawnDeadOctScriptCondition : OctScriptCondition
{
  public string key;

  public PawnDeadOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// A missing pawn scores 0 rather than counting as dead.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn pawn = context.GetValue(this.key) as Pawn;

    if (pawn != null && pawn.character.dead)
    {
      return 1;
    }

    return 0;
  }
}

public class SameKingdomOctScriptCondition : OctScriptCondition
{
  public string pawn1;
  public string pawn2;

  public SameKingdomOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Two pawns that both lack a kingdom score 1, since null equals null.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn realPawn1 = context.GetValue(this.pawn1) as Pawn;

    if (realPawn1 == null)
    {
      return 0;
    }

    Pawn realPawn2 = context.GetValue(this.pawn2) as Pawn;

    if (realPawn2 == null)
    {
      return 0;
    }

    return realPawn1.title.kingdom == realPawn2.title.kingdom ? 1 : 0;
  }
}

public class DifferentKingdomsOctScriptCondition : OctScriptCondition
{
  public string pawn1;
  public string pawn2;

  public DifferentKingdomsOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// A pawn with no kingdom counts as different from anyone: if pawn1 has none, it returns 1
  /// without looking up pawn2. When both have kingdoms, it scores 1 only if they differ.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn realPawn1 = context.GetValue(this.pawn1) as Pawn;

    if (realPawn1 == null)
    {
      return 0;
    }

    if (realPawn1.title.kingdom == null)
    {
      return 1;
    }

    Pawn realPawn2 = context.GetValue(this.pawn2) as Pawn;

    if (realPawn2 == null)
    {
      return 0;
    }

    if (realPawn2.title.kingdom == null)
    {
      return 1;
    }

    return realPawn1.title.kingdom == realPawn2.title.kingdom ? 0 : 1;
  }
}

public class AmbitionLessThanPrestigePawnOctScriptCondition : OctScriptCondition
{
  public string pawn1;
  public string pawn2;
  public int threshold = 25;

  public AmbitionLessThanPrestigePawnOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Compares pawn1's ambition minus pawn2's prestige with threshold; e.g. ambition 40 and prestige
  /// 20 give 20, below the default 25, so 1.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn realPawn1 = context.GetValue(this.pawn1) as Pawn;

    if (realPawn1 == null)
    {
      return 0;
    }

    Pawn realPawn2 = context.GetValue(this.pawn2) as Pawn;

    if (realPawn2 == null)
    {
      return 0;
    }

    return realPawn1.GetAmbition() - realPawn2.GetPrestige() < this.threshold ? 1 : 0;
  }
}

public class AmbitionGreaterThanPrestigePawnOctScriptCondition : OctScriptCondition
{
  public string pawn1;
  public string pawn2;
  public int threshold = 25;

  public AmbitionGreaterThanPrestigePawnOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
  {
  }

  /// <summary>
  /// Strictly greater, so a gap exactly equal to threshold fails both this and the less-than
  /// condition; e.g. 50 minus 20 is 30, above 25, so 1.
  /// </summary>
  public override float Score(OctScriptContext context)
  {
    Pawn realPawn1 = context.GetValue(this.pawn1) as Pawn;

    if (realPawn1 == null)
    {
      return 0;
    }

    Pawn realPawn2 = context.GetValue(this.pawn2) as Pawn;

    if (realPawn2 == null)
    {
      return 0;
    }

    return realPawn1.GetAmbition() - realPawn2.GetPrestige() > this.threshold ? 1 : 0;
  }
}
