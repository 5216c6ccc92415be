// Stand-in for Risk of Rain 2 (RoR2): Util, the game's grab-bag of helpers (sounds, rolls, network lookups).
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Util
    {
        /// <summary>
        /// This stub plays no sound and always returns 0, unlike the game, which plays the named
        /// sound on the object and returns its playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0u;

        public static bool IsChatWindowOpen() => false;

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => NetworkServer.FindLocalObject(networkInstanceId);

        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null) {
            if (percentChance <= 0f) return false;
            return UnityEngine.Random.Range(0f, 100f) < percentChance;
        }

        public static bool CheckRoll(float percentChance, CharacterMaster master) => CheckRoll(percentChance, master ? master.luck : 0f, master);
    }
}

namespace RoR2
{
    public static partial class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle) {
            if (!body) return;
            if (forceOutOfVehicle && body.currentVehicle) body.currentVehicle = null;
            body.transform.position = targetFootPosition;
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
        }
    }
}

namespace RoR2
{
    public static partial class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => Resources.Load<T>(path);
    }
}
