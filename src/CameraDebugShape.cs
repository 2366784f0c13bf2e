/*
 * Pairs a Shapes renderer with the time value stored in until.
 */
using UnityEngine;
using Shapes;


public struct CameraDebugShape
{
    public ShapeRenderer shape;
    public float until;


    public CameraDebugShape(ShapeRenderer shape, float until)
    {
	this.shape = shape;
	this.until = until;
    }
}
