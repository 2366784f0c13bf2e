/*
 * A Unity component whose only member is a public name string.
 */
using UnityEngine;

public class UnityDiorama : MonoBehaviour
{
    public string name;
}
