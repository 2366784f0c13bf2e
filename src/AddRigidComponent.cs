/*
 * On each Space key press, adds a new RayfireRigid to targetObject, sets it to dynamic simulation,
 * runtime demolition and mesh object type, and then initializes it.
 */
using UnityEngine;

public class AddRigidComponent : MonoBehaviour
{
    public GameObject targetObject;

    private void Update()
    {
        // Проверяем нажатие пробела
        if (Input.GetKeyDown("space"))
        {
            // With no target assigned, the key press does nothing.
            if (targetObject != null)
            {
                // Добавляем компонент
                var rayfireRigid = targetObject.AddComponent<RayFire.RayfireRigid>();
                rayfireRigid.simulationType = RayFire.SimType.Dynamic;
                rayfireRigid.demolitionType = RayFire.DemolitionType.Runtime;
                rayfireRigid.objectType = RayFire.ObjectType.Mesh;
                rayfireRigid.Initialize();
            }
        }
    }
}
