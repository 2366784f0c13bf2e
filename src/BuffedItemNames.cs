/*
 * Pairs a buff count with a list of names, and implements IOctSaveIgnore.
 */
using System.Collections.Generic;

public class BuffedItemNames : IOctSaveIgnore
{
    public int buffs;
    public List<string> names;
}
