/*
 * Records a pawn's moral alignment as a snapshot and decides how other pawns feel about it. The
 * fact is informed to the pawn and to the shared high-level Alignments subject. Reactions toward
 * that subject are none, and so is the pawn's own reaction. Every other listener reacts along a
 * curve chosen by its own known alignment. Lines go through the grammar resolver only when the
 * speaker is in a place that is being played; otherwise the plain details are used.
 */
using UnityEngine;

public class AlignmentInformation : Information
{
    public Pawn pawn { get; private set; }
    public PawnAlignment alignment { get; private set; }

    public AlignmentInformation(Pawn pawn)
    {
        this.pawn = pawn;
        // Stores the bucketed alignment, not the raw value, so later drift in the pawn doesn't
        // change this fact.
        alignment = Pawn.AlignmentFromValue(pawn.alignment);
        InformSubjects();
    }

    public AlignmentInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitSubject(pawn);
        VisitSubject(Manager<InformationManager>.Instance.GetHighLevelSubject("Alignments"));
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        if (target is HighLevelInformationSubject)
        {
            return InformationReaction.None;
        }

        if (from == pawn)
        {
            return InformationReaction.None;
        }

        // A listener with no known alignment of its own has no basis for judging.
        if (from.alignmentInfo == null)
        {
            return InformationReaction.None;
        }

        // The stored bucket is turned back into a number. The Good branch shows that a positive
        // value counts as favourable. For a Neutral listener, 0 gives 0.25 and ±1 gives -0.5. For
        // a Good listener with alignment 1, an impression of 0.5 gives 0.125, and -1 gives
        // -(1.33²)·1.5 ≈ -2.65.
        var impression = Pawn.AlignmentToValue(alignment);
        var value = 0.0f;
        switch (from.alignmentInfo.alignment)
        {
            case PawnAlignment.Evil:
                value = 0.25f - Mathf.Pow((impression + 0.66f) * 0.75f, 0.75f) * 1.5f;
                break;
            case PawnAlignment.Neutral:
                value = 0.25f - Mathf.Abs(impression) * 0.75f;
                break;
            case PawnAlignment.Good:
                if (impression > 0.0f)
                {
                    value = impression * from.alignment * 0.25f;
                }
                else
                {
                    value = -Mathf.Pow(-impression + 0.33f, 2f) * from.alignment * 1.5f;
                }

                break;
        }

        // Scaled by how much the target matters to the listener.
        value *= target.GetImportance();
        return new InformationReaction(value);
    }

    public override float GetStoryValue()
    {
        return 1f;
    }

    public override string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        if (speaker.place == null)
            return GetDetails(speaker, listener, context);
        if (!speaker.place.playing)
            return GetDetails(speaker, listener, context);
        // A passed-in context gets an extra reference, so the Free below drops only this method's
        // share. Otherwise a new context is allocated and then released.
        if (context == null)
            context = OctScriptContext.AllocateContext();
        else
            context.Reference();
        context.SetValue("grammar.pawn", (object) pawn);
        context.SetValue("grammar.speaker", (object) speaker);
        context.SetValue("grammar.listener", (object) listener);
        context.SetValue("grammar.alignment", (object) alignment);
        string str = Manager<GrammarManager>.Instance.Resolve("Oct.Grammar.Lines.Alignment", context);
        context.Free();
        return str;
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return NameVariant(speaker, listener, pawn, "I am ", "You are ", "{subject} is ") + alignment.ToString() +
               ".";
    }

    public override Information GetResponse(Pawn speaker, Pawn listener)
    {
        if (listener != null)
        {
            // The base result is discarded. With a listener, the reply is always the listener's
            // own alignment fact, which may be null.
            base.GetResponse(speaker, listener);
            return listener.alignmentInfo;
        }

        return base.GetResponse(speaker, listener);
    }

    public override float MemoryDurationMultiplier(Pawn to)
    {
        return 0.5f;
    }

    protected override float ConversationScore(Pawn speaker, Pawn listener)
    {
        var score = base.ConversationScore(speaker, listener);
        if (pawn == speaker)
        {
            // Pawns talk more about their own alignment the more extreme it is: an alignment of
            // 0.5 adds 1 + 0.5·2 = 2.0.
            score += 1.0f + Mathf.Abs(pawn.alignment) * 2f;
        }

        return score;
    }

    /// <summary>
    /// Overrides the base scaling with nothing, so reactions stay exactly as computed above.
    /// </summary>
    public override void ScaleReaction(ref InformationReaction reaction)
    {
    }
}
