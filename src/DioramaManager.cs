/*
 * Registry of diorama definitions, looked up by id with a linear scan that returns the first match
 * or null; a game reset ends any active diorama first.
 */
using System.Collections.Generic;
using UnityEngine;

public class DioramaManager : Manager<DioramaManager>
{
    private List<Diorama> dioramas = new List<Diorama>();

    public void AddDiorama(Diorama diorama)
    {
        dioramas.Add(diorama);
    }

    public Diorama GetDiorama(string id)
    {
        foreach (var dioramaData in dioramas)
        {
            if (dioramaData.id == id)
                return dioramaData;
        }
        return null;
    }

    public override void ResetGame()
    {
        if (DioramaBooth.Instance != null)
        {
            DioramaBooth.Instance.EndDiorama();
        }

        base.ResetGame();
    }
}
