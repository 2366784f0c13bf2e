/*
 * A MonoBehaviour whose Start and Update are both empty, so attaching it has no effect.
 */
using UnityEngine;

public class CharacterPainTooltipWindowContents : MonoBehaviour
{
	private void Start()
	{
	}

	private void Update()
	{
	}
}
