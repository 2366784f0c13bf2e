/*
 * Named group of cosmetics that a character type variant can offer in one slot.
 */
using System.Collections.Generic;

public class CharacterCosmeticSlot
{
    public string name;
    public List <CharacterCosmetic> cosmetics;
}
