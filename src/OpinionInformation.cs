/*
 * Represents one pawn's opinion of a subject, graded by an Opinion.Strength, as information others
 * can hear and react to. The constructor picks a justification that matches the opinion's sign,
 * then files the information with its holder and, when the subject is a ruler of the player's
 * kingdom, with that kingdom too. A hearer's reaction toward the holder weighs the hearer's own
 * view of the same subject against the stated one. Text switches between present and past tense
 * through present, and GetLines can route live conversation through the grammar manager.
 */
using UnityEngine;

public class OpinionInformation : Information
{
    public Pawn pawn { get; private set; }
    public ISubject of { get; private set; }
    public Opinion.Strength strength { get; private set; }
    /// <summary>
    /// Starts true. OutOfDate clears it, and nothing here sets it back.
    /// </summary>
    public bool current { get; private set; } = true;

    public void OutOfDate() {
        current = false;
    }

    /// <summary>
    /// True only while current and, when the subject is a pawn, while that pawn's character is not
    /// dead. Once false, the wording turns to past tense and base reaction scaling turns on.
    /// </summary>
    public bool present {
        get {
            if (current) {
                if (of is Pawn pers) {
                    return !pers.character.dead;
                } else {
                    return true;
                }
            }

            return false;
        }
    }
    
    public OpinionInformation(Pawn pawn, ISubject of, Opinion.Strength strength) {
        this.pawn     = pawn;
        this.of       = of;
        this.strength = strength;

        // Positive strengths request a justification with true and negative ones with false.
        // NoOpinion matches no case and gets no reason. The subject is also passed as Information
        // when it is one.
        switch (strength) {
            case Opinion.Strength.Loves:
            case Opinion.Strength.Likes: {
                if (pawn.GetJustification(of, out var reason, out _, true, of as Information)) {
                    SetReason(reason);
                }
                break;
            }
            case Opinion.Strength.Hates:
            case Opinion.Strength.Dislikes: {
                if (pawn.GetJustification(of, out var reason, out _, false, of as Information)) {
                    SetReason(reason);
                }
                break;
            }
        }

        // The information is filed directly with the holder through AddInformation, not through
        // InformSubjects.
        pawn.AddInformation(this, null);
        // The variable named title is the subject pawn. Only a Ruler-titled subject of the
        // player's kingdom also has the information added to its kingdom.
        if (of is Pawn title && title.title.type == PawnTitleType.Ruler && Manager<KingdomManager>.Instance.IsPlayerKingdom(title.title.kingdom)) {
            title.title.kingdom.AddInformation(this);
        }
    }
    
    public OpinionInformation(OctSaveInitializer initializer) : base(initializer) {
        
    }
    
    protected override void VisitSubjects() {
        VisitSubject(pawn);
        VisitSubject(of);
        // For an item-type subject, each related type it reports is visited as well.
        if (of is IItemType type) {
            type.VisitRelatedTypes(VisitSubject);
        }
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
        // Only hearers other than the holder react, and only toward the holder.
        if (from != pawn && target == pawn) {
            var val = Opinion.ToValue(strength);
            // When the subject itself hears the opinion, kind ones give a quarter of val and
            // unkind ones half, so criticism weighs twice as much as praise.
            if (from == of) {
                if (val > 0f) {
                    return new InformationReaction(val * 0.25f, 0f);
                } else {
                    return new InformationReaction(val * 0.5f, 0f);
                }
            }
            // prim is the hearer's own view of the subject. Its strength is taken before the
            // same-race bonus below, so the bonus raises the value but does not change which
            // NoOpinion branch is picked.
            var prim = from.GetOpinionValue(of, true);
            var primStrength = Opinion.ToStrength(prim);
            if (of is CharacterType charType && charType == from.character.type) {
                prim += 0.5f;
            }
            var imp = of.GetImportance(prim * val);
            // Agreement, meaning prim and val share a sign, gives a positive val2, halved and
            // scaled by the subject's importance.
            var val2 = prim * val * imp * 0.5f;

            if (val2 > 0f) {
                if (pawn == of) {
                    // Holding a good opinion of oneself earns only a quarter of the approval.
                    val2 *= 0.25f;
                }
            } else {
                // When neither holder nor hearer has an opinion, val2 becomes imp * 0.0625. If imp
                // is positive, this skips the penalty below.
                if (strength == Opinion.Strength.NoOpinion) {
                    if (primStrength == Opinion.Strength.NoOpinion) {
                        val2 = imp * 0.0625f;
                    }
                }
                if (val2 <= 0f) {
                    // Disagreement is rebuilt from the gap between the two views times the
                    // hearer's conviction. Example: prim -0.5 and val 0.5 give 1 * 0.5 * imp *
                    // -0.5 = -0.25 * imp. That is halved if either side has no opinion and
                    // quartered when the holder dislikes itself.
                    val2 = Mathf.Abs(prim - val) * Mathf.Abs(prim) * imp * -0.5f;
                    if (primStrength == Opinion.Strength.NoOpinion) {
                        val2 *= 0.5f;
                    } else if (strength == Opinion.Strength.NoOpinion) {
                        val2 *= 0.5f;
                    }
                    if (pawn == of && val < 0f) {
                        val2 *= 0.25f;
                    }
                }
            }

            return new InformationReaction(val2, 0f);
        }

        return InformationReaction.None;
    }

    /// <summary>
    /// Builds a short tense-aware summary such as "Likes" plus the subject, with no reason
    /// attached. A strength outside the five cases leaves the verb empty.
    /// </summary>
    public string AsOpinion() {
        var s = "";
        
        if (present) {
            switch (strength) {
                case Opinion.Strength.Loves:
                    s += "Loves";
                    break;
                case Opinion.Strength.Likes:
                    s += "Likes";
                    break;
                case Opinion.Strength.Dislikes:
                    s += "Dislikes";
                    break;
                case Opinion.Strength.Hates:
                    s += "Hates";
                    break;
                case Opinion.Strength.NoOpinion:
                    s += "Doesn't care about";
                    break;
            }
        } else {
            switch (strength) {
                case Opinion.Strength.Loves:
                    s += "Loved";
                    break;
                case Opinion.Strength.Likes:
                    s += "Liked";
                    break;
                case Opinion.Strength.Dislikes:
                    s += "Disliked";
                    break;
                case Opinion.Strength.Hates:
                    s += "Hated";
                    break;
                case Opinion.Strength.NoOpinion:
                    s += "Didn't care about";
                    break;
            }
        }
        if (of == pawn) {
            s += " themself";
        } else if (of is IPluralTextSubstitution sub) {
            s += " " + sub.ToPluralString();
        } else {
            s += " " + of;
        }

        return s;        
    }
    
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        // s stays null for an unmatched strength, and the += below then treats it as empty text.
        string s = null;
        if (present) {
            switch (strength) {
                case Opinion.Strength.Loves:
                    s = NameVariant(speaker, listener, pawn, "I love", "You love", "{subject} loves");
                    break;
                case Opinion.Strength.Likes:
                    s = NameVariant(speaker, listener, pawn, "I like", "You like", "{subject} likes");
                    break;
                case Opinion.Strength.Dislikes:
                    s = NameVariant(speaker, listener, pawn, "I don't like", "You don't like", "{subject} doesn't like");
                    break;
                case Opinion.Strength.Hates:
                    s = NameVariant(speaker, listener, pawn, "I hate", "You hate", "{subject} hates");
                    break;
                case Opinion.Strength.NoOpinion:
                    s = NameVariant(speaker, listener, pawn, "I don't care about", "You don't care about", "{subject} doesn't care about");
                    break;
            }
        } else {
            switch (strength) {
                case Opinion.Strength.Loves:
                    s = NameVariant(speaker, listener, pawn, "I loved", "You loved", "{subject} loved");
                    break;
                case Opinion.Strength.Likes:
                    s = NameVariant(speaker, listener, pawn, "I liked", "You liked", "{subject} liked");
                    break;
                case Opinion.Strength.Dislikes:
                    s = NameVariant(speaker, listener, pawn, "I didn't like", "You didn't like", "{subject} didn't like");
                    break;
                case Opinion.Strength.Hates:
                    s = NameVariant(speaker, listener, pawn, "I hated", "You hated", "{subject} hated");
                    break;
                case Opinion.Strength.NoOpinion:
                    s = NameVariant(speaker, listener, pawn, "I didn't care about", "You didn't care about", "{subject} didn't care about");
                    break;
            }
        }

        if (of == pawn) {
            s += NameVariant(speaker, listener, of, " myself", " yourself", " themself");
        } else {
            // For subjects other than the holder, this passes object forms for speaker, listener
            // and third party, followed by two kingdom phrasings.
            s += NameVariant(speaker, listener, of, " me", " you", " {subject}", " our kingdom", " your kingdom");
        }
        
        return s + ReasonString(speaker, listener, context) + ".";
    }

    public override Information GetResponse(Pawn speaker, Pawn listener) {
        var s = base.GetResponse(speaker, listener);

        // With no listener, the base response stands. A listener hearing its own opinion gets no
        // response. The subject of the opinion responds about the holder, and anyone else responds
        // about the subject.
        if (listener != null) {
            if (pawn == listener) {
                s = null;
            } else if (of == listener) {
                s = ChooseResponseForSubject(listener, pawn);
            } else {
                s = ChooseResponseForSubject(listener, of);
            }   
        }

        return s;
    }
    
    public override string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null) {
        // Falls back to the fixed GetDetails text unless the speaker is in a place that is
        // playing, the opinion is present and no reason is to be included.
        if (speaker.place == null) {
            return GetDetails(speaker, listener, context);
        }
        if (!speaker.place.playing) {
            return GetDetails(speaker, listener, context);
        }
        if (!present)
            return GetDetails(speaker, listener, context);

        if (IncludeReason(speaker, context)) {
            return GetDetails(speaker, listener, context);
        }
        
        // A fresh context is allocated when none is given; otherwise the caller's context gets an
        // extra reference. Either way, the single Free below releases only what this method took.
        if (context == null) {
            context = OctScriptContext.AllocateContext();
        } else {
            context.Reference();
        }

        // These keys feed the Oct.Grammar.Lines.Opinion rule: holder, speaker, listener, subject,
        // strength and the speaker character's top-of-mind information.
        context.SetValue("grammar.pawn", pawn);
        context.SetValue("grammar.speaker", speaker);
        context.SetValue("grammar.listener", listener);
        context.SetValue("grammar.subject", of);
        context.SetValue("grammar.opinion", strength);
        context.SetValue("grammar.lastInfo", speaker.character.GetTopOfMindInformation());
        var s = Manager<GrammarManager>.Instance.Resolve("Oct.Grammar.Lines.Opinion", context);
        
        
        context.Free();

        return s;
    }

    protected override float ConversationScore(Pawn speaker, Pawn listener) {
        float val = base.ConversationScore(speaker, listener);

        // Adjustments apply only to a positive base score. Example: base 1, where the speaker
        // holds an opinion about a third subject it values at -0.5, gives 1 + 1 + 0.5 * 2 = 3. If
        // the opinion is no longer current, that drops to 0.75.
        if (val > 0f) {
            if (pawn == speaker) {
                // An opinion about the listener or about the speaker itself drops to an eighth.
                if (of == listener) {
                    val *= 0.125f;
                } else if (of == speaker) {
                    val *= 0.125f;
                } else {
                    val += 1f + Mathf.Abs(speaker.GetOpinionValue(of, true)) * 2f;
                }
            } else if (pawn == listener) {
                // Telling the holder its own opinion also drops to an eighth.
                val *= 0.125f;
            } else {
                // Third-party gossip gains the speaker's conviction about the holder, plus double
                // its conviction about the subject unless the subject is the speaker.
                val += Mathf.Abs(speaker.GetOpinionValue(pawn, true));
                if (of != speaker) {
                    val += Mathf.Abs(speaker.GetOpinionValue(of, true)) * 2f;
                }
            }
        }

        // This runs after the branches, so an out-of-date opinion is quartered even when the base
        // score was not positive.
        if (!current) {
            val *= 0.25f;
        }
        
        return val;
    }
    
    /// <summary>
    /// The subject of the opinion keeps the memory at full length, and every other pawn keeps it at
    /// half.
    /// </summary>
    public override float MemoryDurationMultiplier(Pawn to) {
        if (to == of) {
            return 1f;
        }
        
        return 0.5f;
    }

    /// <summary>
    /// Base scaling runs only once the opinion is no longer present; a present opinion's reaction
    /// passes through unchanged.
    /// </summary>
    public override void ScaleReaction(ref InformationReaction reaction) {
        if (!present) {
            base.ScaleReaction(ref reaction);
        }
    }
}
