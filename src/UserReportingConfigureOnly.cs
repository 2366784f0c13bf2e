using Unity.Cloud.UserReporting.Plugin;
using UnityEngine;

/// <summary>
/// This component is a configure-only drop-in component.
///
/// Place it in your initial scene and it will configure the user reporting client.
///
/// If you do not configure the client on start,
/// the user reporting client will configure itself with default values on load.
/// </summary>
public class UserReportingConfigureOnly : MonoBehaviour
{

    private void Start()
    {
        // Configures with default values only when no client exists, leaving an existing client's
        // configuration in place.
        if (UnityUserReporting.CurrentClient == null)
        {
            UnityUserReporting.Configure();
        }
    }
}
