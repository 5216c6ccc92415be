// Stand-in for Unity (UnityEngine.EventSystems): the UI behaviour base and the event system.
namespace UnityEngine.EventSystems {
    public partial class UIBehaviour : MonoBehaviour {
    }

    public partial class EventSystem : UIBehaviour {
        public static EventSystem current { get; set; }
    }
}
