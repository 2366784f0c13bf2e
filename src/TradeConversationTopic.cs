/*
 * Conversation topic that opens the trade screen for the pawn being spoken to, offered only when
 * that pawn and the ruler belong to different kingdoms.
 */
using UnityEngine;
using SimpleJSON;

public class TradeConversationTopic : ConversationTopic {
    public TradeConversationTopic() {
        
    }

    public TradeConversationTopic(OctSaveInitializer initializer) : base(initializer) { }

    public override string GetCaption() {
        return "Trade with " + Manager<ConversationManager>.Instance.pawn.character.faction.GetName();
    }

    public override bool StillRelevant(OctScriptContext context) {
        if(!base.StillRelevant(context)) {
            return false;
        }
        Pawn pawn;
        // Both context values must be Pawns; if either is missing or of another type, the topic is
        // hidden.
        if((pawn = context.GetValue("pawn") as Pawn) != null) {
            Pawn ruler;
            if((ruler = context.GetValue("ruler") as Pawn) != null) {
                return pawn.title.kingdom != ruler.title.kingdom;
            }
        }
        return false;
    }

    public override void Chosen() {
        Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Visitors.TradeWith");
        // Opens the trade screen only if none is showing, then points its contents at the pawn's
        // character when they are trade screen contents.
        if(Manager<FactionManager>.Instance.tradeScreen == null) {
            Manager<FactionManager>.Instance.ShowTradeScreen();
        }
        UITradeScreenWindowContents contents;
        if((contents = Manager<FactionManager>.Instance.tradeScreen.contents as UITradeScreenWindowContents) != null) {
            contents.TradeWith(Manager<ConversationManager>.Instance.pawn.character);
        }
    }
}
