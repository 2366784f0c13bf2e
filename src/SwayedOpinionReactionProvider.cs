/// <summary>
/// A script-side reaction source for swaying. It reads the reacting target, swayer, swayed subject
/// and direction from the context under configurable keys, which default to "swayer", "of" and
/// "direction". It then delegates to SwayedOpinionInformation.GetReaction, so scripted and stored
/// reactions match.
/// </summary>
public class SwayedOpinionReactionProvider : ReactionProvider {

    public string swayerKey = "swayer";
    public string ofKey = "of";
    public string directionKey = "direction";

    public SwayedOpinionReactionProvider() {
    }

    public SwayedOpinionReactionProvider(string subjectKey, string swayerKey = "swayer", string ofKey = "of", string directionKey = "direction") : base(subjectKey) {
        this.swayerKey = swayerKey;
        this.ofKey = ofKey;
        this.directionKey = directionKey;
    }

    public override InformationReaction GetReaction(Pawn from, OctScriptContext context) {
        return SwayedOpinionInformation.GetReaction(from, context.GetValue<ISubject>(subjectKey), context.GetValue<Pawn>(swayerKey), context.GetValue<ISubject>(ofKey), context.GetValue<float>(directionKey));
    }

}
