/*
 * Holds the Camera that OverworldManager drives and renders.
 */
using UnityEngine;

public class OverworldCamera : MonoBehaviour {
	public Camera camera;

}
