/*
 * Groups the fires inside one 16 by 33 by 16 box and draws them in a single indirect instanced
 * call. Adding or removing a handle marks the cell dirty and queues it with FireManager until
 * Rebuild uploads fresh per-fire data and reports the cell clean. Sim runs FireManager's
 * simulation over each handle and resets the cell's age. CalcPriority ranks cells by time
 * unsimulated relative to camera distance.
 */
using System.Collections.Generic;
using UnityEngine;

public class FireCell
{
    public Bounds bounds { get; private set; }

    ComputeBuffer argsBuffer;
    ComputeBuffer flamesBuffer;
    Material material;

    bool animated;

    public bool active { get; private set; }
    public bool dirty { get; private set; }

    List<FireHandle> handles = new List<FireHandle>();
    TimeStamp lastSim;

    public void AddHandle(FireHandle handle)
    {
        handles.Add(handle);
        
        // An idle cell starts counting age when it gets its first fire, not from when it was last
        // simulated while empty.
        if (!active)
        {
            active = true;
            lastSim = Manager<TimeManager>.Instance.seconds;
        }

        MarkDirty();
    }

    public void RemoveHandle(FireHandle handle)
    {
        handles.Remove(handle);
        active = handles.Count > 0;
        MarkDirty();
    }

    public void MarkDirty()
    {
        // Only the first mark after a rebuild notifies FireManager, so a cell is queued at most
        // once.
        if (!dirty)
        {
            dirty = true;
            Manager<FireManager>.Instance.MarkDirty(this);
        }
    }

    public void MarkAnimated()
    {
        animated = true;
    }

    public float dist { get; private set; }
    public float age { get; private set; }
    public float priority { get; private set; }

    public void CalcPriority()
    {
        var delta = bounds.center - CameraManager.Instance.pos;
        delta.y = 0;

        // Only horizontal distance counts, and adding 1 keeps the divisor at least 1. Example: 10
        // seconds unsimulated at 8 units away gives 0.001 + 10 / 9, about 1.112, plus 1 more if
        // the cell was marked animated.
        this.dist = delta.magnitude + 1;

        if (active || dirty)
        {
            this.age = (float)(Manager<TimeManager>.Instance.seconds - lastSim);
            this.priority = 0.001f + (age / dist);

            if (animated)
            {
                this.priority += 1f;
            }
        }
        else 
        {
            this.age = 0;
            this.priority = 0;
        }
    }

    public FireCell(Vector3 center)
    {
        bounds = new Bounds(center, new Vector3(16f, 33f, 16f));

        argsBuffer = new ComputeBuffer(1, 20, ComputeBufferType.IndirectArguments);
        material = new Material(Manager<FireManager>.Instance.material);
        material.shader = ManagerBehavior.Instance.FireShader;
        material.EnableKeyword("_EMISSION");

        material.EnableKeyword("INSTANCED_FIRE");
        material.enableInstancing = true;
    }

    public void NewGame()
    {
        lastSim = Manager<TimeManager>.Instance.seconds;
    }

    public void Reset()
    {
        handles.Clear();

        if (flamesBuffer != null)
        {
            flamesBuffer.Release();
            flamesBuffer = null;
        }

        active = handles.Count > 0;
        dirty = false;
    }

    public void Sim()
    {
        this.animated = false;
        lastSim = Manager<TimeManager>.Instance.seconds;

        int i = handles.Count - 1;

        while (i >= 0)
        {
            Manager<FireManager>.Instance.Sim(handles[i]);

            // Clamping to the current count keeps the index inside the list if simulating a handle
            // removed handles from this cell.
            i = Mathf.Min(i - 1, handles.Count - 1);
        }
    }

    public void Rebuild()
    {
        if (dirty)
        {
            if (flamesBuffer != null)
            {
                flamesBuffer.Release();
                flamesBuffer = null;
            }

            if (handles.Count != 0)
            {
                // The args data we send into the args buffers 

                var data = new uint[5] { Manager<FireManager>.Instance.mesh.GetIndexCount(0), (uint)handles.Count, 0, 0, 0 };
                // The five values follow the indirect-arguments layout: the index count of submesh
                // 0, one instance per handle, then a zero start index, base vertex and start
                // instance, totaling 20 bytes to match the args buffer.
                argsBuffer.SetData(data);

                var flameVisuals = new FireVisual[handles.Count];

                int index = 0;

                foreach (var handle in handles)
                {
                    var fire = Manager<FireManager>.Instance.GetFire(handle);

                    flameVisuals[index].pos = fire.pos;
                    flameVisuals[index].scale = fire.volume;
                    flameVisuals[index].id = handle.id;

                    ++index;
                }

                flamesBuffer = new ComputeBuffer(handles.Count, FireVisual.Size());
                flamesBuffer.SetData(flameVisuals);

                material.SetBuffer("_flames", flamesBuffer);
            }

            // A cell left with no handles keeps no flames buffer, so Draw skips it.
            dirty = false;
            Manager<FireManager>.Instance.Clean(this);
        }
    }

    public void Draw()
    {
        if (flamesBuffer != null)
        {
            Graphics.DrawMeshInstancedIndirect(Manager<FireManager>.Instance.mesh, 0, material, bounds, argsBuffer);
        }
    }
}
