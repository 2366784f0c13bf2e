// Stand-in for Unity's uGUI package (UnityEngine.EventSystems): the base class of the UI components.
namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour
	{
		/// <summary>True while the component is enabled on an active GameObject.</summary>
		public virtual bool IsActive() => isActiveAndEnabled;
	}
}
