// Stand-in for Unity (UnityEngine.EventSystems): the base of the UI components.
namespace UnityEngine.EventSystems {
    public partial class UIBehaviour : MonoBehaviour {
    }
}
