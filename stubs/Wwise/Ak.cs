// Stand-in for Wwise (Ak*): the sound engine's Unity components and calls; no sound is played.
using UnityEngine;

public partial class AkGameObj : MonoBehaviour {
    public bool isEnvironmentAware;
}

public partial class AkAudioListener : MonoBehaviour {
    public bool isDefaultListener = true;
}

public static partial class AkSoundEngine {
    public const uint AK_INVALID_PLAYING_ID = 0;

    public static uint PostEvent(string eventName, GameObject gameObject) => AK_INVALID_PLAYING_ID;
    public static uint PostEvent(uint eventId, GameObject gameObject) => AK_INVALID_PLAYING_ID;
    public static void StopPlayingID(uint playingId) { }
    public static int SetRTPCValue(string name, float value) => 0;
    public static int SetRTPCValue(string name, float value, GameObject gameObject) => 0;
    public static int StopAll(GameObject gameObject) => 0;
    public static int StopAll() => 0;
}
