// Stand-in for Wwise (Ak*): the sound engine's Unity components; no sound is played.
using UnityEngine;

public partial class AkGameObj : MonoBehaviour { }

public partial class AkAudioListener : MonoBehaviour { }
