/*
 * Behaviour for corpse items that adds nothing to ItemBehavior.
 */
using UnityEngine;


public class CorpseItemBehavior : ItemBehavior {
}
