/*
 * A breadth-first search returns the nearest transform under the given parent, itself included,
 * whose name matches, or null. The queue is static and shared by every call; it is cleared on a
 * hit and already empty after a miss.
 */
using System.Collections.Generic;
using UnityEngine;

public static class TransformFindInChildrenExtension
{
    static Queue<Transform> queue = new Queue<Transform>();

    public static Transform FindInChildren (this Transform parent, string name)
    {
        queue.Enqueue(parent);
        while (queue.Count > 0)
        {
            Transform next = queue.Dequeue();

            if (next.name == name)
            {
                queue.Clear();
                return next;
            }
            else
            {
                for (int i = 0; i < next.childCount; i++)
                {
                    queue.Enqueue(next.GetChild(i));
                }
            }
        }
        return null;
    }
}
