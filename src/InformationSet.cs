/*
 * Holds a private hash set of Information, which compares by reference through Information's
 * equality.
 */
using System.Collections.Generic;
using UnityEngine;

public class InformationSet
{
	HashSet<Information> information = new HashSet<Information>();
}
