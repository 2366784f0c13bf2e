/*
 * Draws a pathing link as a thin cyan billboard polyline with a sphere at its last point. Awake
 * builds both shapes, so it must run before SetLink. SetLink hides the object for a null link, or
 * rebuilds the line through UpdateLine and then shows it.
 */
using UnityEngine;
using System.Collections.Generic;
using Shapes;

public class PropLinkVisualizer : MonoBehaviour
{
    Polyline line;
    Sphere end;
    Vector3 lastStart;

    // This link's some props.
    public PropPathingLinkInstance link { get; private set; }

    public void SetLink(PropPathingLinkInstance link)
    {
        // Remember.
        this.link = link;
        if ( link == null )
        {
            // Hide.
            gameObject.SetActive( false );

            // Clear out, update.
            positions.Clear();
            line.SetPoints( positions );
        }
        else
        {
            // Set link.
            UpdateLine();

            // Show.
            gameObject.SetActive( true );
        }
    }

    public void Awake()
    {
        // Add geometry.
        line = gameObject.AddComponent<Polyline>();
        line.Geometry = PolylineGeometry.Billboard;
        line.Closed = false;
        line.Color = Color.cyan;
        line.Thickness = 0.03125f;

        // End.
        var sphereObj = new GameObject();
        sphereObj.transform.parent = transform;
        end = sphereObj.AddComponent<Sphere>();
        end.Color = Color.cyan;
        end.Radius = 0.0625f;
    }

    public void UpdateLine()
    {
        // Collect points along the path.
        positions.Clear();
        link.VisitLinkPoints( pos => 
        {
            // Each point is lifted 0.125 above its tile's pathing offset, so the line floats over
            // the ground.
            pos.y += 0.125f + Manager<PathingManager>.Instance.GetOffset((TilePos)pos);
            positions.Add( pos );
        } );
        line.SetPoints( positions);
        line.UpdateMesh( true );

        // End sphere.
        if ( positions.Count > 0 )
        {
            // At end.
            end.enabled = true;
            // The sphere marks the last collected point and is disabled when the link yields no
            // points.
            end.transform.position = positions[positions.Count - 1];
        }
        else
        {
            // No end.
            end.enabled = false;
        }
    }

    List<Vector3> positions = new List<Vector3>();
}
