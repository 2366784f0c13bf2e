/*
 * A Unity component that holds a reference to a Pawn.
 */
using Shapes;
using TMPro;
using UnityEngine;

public class PawnBehavior : MonoBehaviour
{
	public Pawn pawn;
}
