/// <summary>
/// Gives a pawn's reaction in a script context, in place of a reaction provider.
/// </summary>
public delegate InformationReaction ReactionDelegate(Pawn pawn, OctScriptContext context);
