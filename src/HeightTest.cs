using UnityEngine;

//auto run 
[ExecuteAlways]
public class HeightTest : MonoBehaviour
{
    /// <summary>
    /// ExecuteAlways makes this run in the editor too, so objects snap to the active terrain while
    /// being placed.
    /// </summary>
    void Update()
    {
        //update the position on y all time, each they move up or down
        float terrainHeight = Terrain.activeTerrain.SampleHeight(transform.position);

        // Only y is replaced; x and z are kept so the object slides over the terrain surface.
        Vector3 pos = transform.position;
        pos.y = terrainHeight;
        transform.position = pos;
    }
}
