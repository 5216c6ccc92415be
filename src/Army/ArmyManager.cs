using System.Collections.Generic;
using EntityStates;
using TorvoNex.Orders;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.CharacterAI;

namespace TorvoNex.Army
{
    /// <summary>
    /// Server-side owner of all recruited heroes.
    ///
    /// A recruited hero is: a CharacterBody with a survivor loadout, on the player
    /// team, controlled by a CharacterMaster, which is driven by a HeroBrain. No
    /// player ever binds to any of these bodies.
    /// </summary>
    public sealed class ArmyManager
    {
        /// <summary>
        /// Held in recruit order. Each hero's JoinOrder is its index here at the time it joined.
        /// </summary>
        private readonly List<Hero> heroes = new List<Hero>();
        /// <summary>
        /// Ids start at 1. Clear restarts them, and a failed summon hands its id back.
        /// </summary>
        private int nextId = 1;

        /// <summary>Equipment collected for the whole force, shared across heroes.
        /// Emptied by Clear.</summary>
        public readonly List<EquipmentIndex> EquipmentPool = new List<EquipmentIndex>();

        public IReadOnlyList<Hero> Heroes => heroes;
        public int Count => heroes.Count;

        public int AliveCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < heroes.Count; i++) if (heroes[i].IsAlive) n++;
                return n;
            }
        }

        /// <summary>
        /// Linear scan that returns the first hero on this master, or null when none is recruited.
        /// </summary>
        public Hero Find(CharacterMaster master)
        {
            for (int i = 0; i < heroes.Count; i++)
                if (heroes[i].Master == master) return heroes[i];
            return null;
        }

        public Hero Find(CharacterBody body)
        {
            // Unity's bool check also rejects a destroyed body, so this returns null instead of
            // touching a dead reference.
            return body ? Find(body.master) : null;
        }

        public bool Contains(SurvivorDef survivor)
        {
            for (int i = 0; i < heroes.Count; i++)
                if (heroes[i].Survivor == survivor) return true;
            return false;
        }

        /// <summary>Bodies of the heroes still fighting.</summary>
        public void CollectLivingBodies(List<CharacterBody> into)
        {
            for (int i = 0; i < heroes.Count; i++)
                if (heroes[i].IsAlive)
                {
                    CharacterBody body = heroes[i].Body;
                    if (body) into.Add(body);
                }
        }

        /// <summary>Forget every hero, empty the equipment pool and restart the ids.</summary>
        public void Clear()
        {
            EquipmentPool.Clear();
            heroes.Clear();
            nextId = 1;
        }

        // ---- master resolution ------------------------------------------------

        /// <summary>The survivor's own AI master when the catalog has one; otherwise
        /// Commando's.</summary>
        internal static GameObject FindMasterPrefab(BodyIndex bodyIndex, out bool exact)
        {
            // Stays false unless the body has its own AI master with a loadable prefab.
            exact = false;

            MasterCatalog.MasterIndex index = MasterCatalog.FindAiMasterIndexForBody(bodyIndex);
            if (index.isValid)
            {
                GameObject prefab = MasterCatalog.GetMasterPrefab(index);
                if (prefab)
                {
                    exact = true;
                    return prefab;
                }
            }

            // Safety net for any survivor without a dedicated AI master: Commando's AI
            // plus a body prefab override.
            return MasterCatalog.FindMasterPrefab("CommandoMonsterMaster");
        }

        public Hero Recruit(
            SurvivorDef survivor,
            Loadout loadout,
            Vector3 position,
            Quaternion rotation,
            bool withPod = false)
        {
            // Summoning masters is server work; clients get null and a warning.
            if (!NetworkServer.active)
            {
                Plugin.Log.LogWarning("ArmyManager.Recruit called on a client.");
                return null;
            }
            if (!survivor || !survivor.bodyPrefab)
            {
                Plugin.Log.LogWarning("ArmyManager.Recruit: no survivor.");
                return null;
            }

            CharacterBody bodyPrefab = survivor.bodyPrefab.GetComponent<CharacterBody>();
            if (!bodyPrefab)
            {
                Plugin.Log.LogWarning("ArmyManager.Recruit: " + survivor.cachedName + " has no CharacterBody.");
                return null;
            }

            // The body index picks the AI master and is stored on the hero.
            BodyIndex bodyIndex = bodyPrefab.bodyIndex;

            GameObject masterPrefab = FindMasterPrefab(bodyIndex, out bool exact);
            if (!masterPrefab)
            {
                Plugin.Log.LogError("ArmyManager.Recruit: no AI master prefab available.");
                return null;
            }

            // The id and JoinOrder are taken before the summon. JoinOrder counts from 0, so the
            // first hero gets 0 and the second gets 1.
            Hero hero = new Hero
            {
                Id = nextId++,
                Survivor = survivor,
                BodyIndex = bodyIndex,
                JoinOrder = heroes.Count
            };

            // ignoreTeamMemberLimit lets a recruit spawn even when the player team is at its cap.
            // useAmbientLevel is off, so the ambient monster level is not applied.
            MasterSummon summon = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = position,
                rotation = rotation,
                teamIndexOverride = TeamIndex.Player,
                ignoreTeamMemberLimit = true,
                loadout = loadout,
                useAmbientLevel = false,
                // Set up the master before its body spawns.
                preSpawnSetupCallback = summoned => PrepareMaster(summoned, hero, survivor, exact)
            };

            // Perform runs PrepareMaster before the body exists. Hero.Brain is therefore set while
            // hero.Master is still null.
            CharacterMaster master = summon.Perform();
            if (!master)
            {
                Plugin.Log.LogError("ArmyManager.Recruit: MasterSummon failed for " + survivor.cachedName + ".");
                // Hands back the id taken above so ids stay consecutive. The hero was never added
                // to the list.
                nextId--;
                return null;
            }

            // The hero is registered only after a successful summon, so Find cannot see it during
            // PrepareMaster.
            hero.Master = master;
            heroes.Add(hero);

            // May be null. Everything below tolerates a missing body.
            CharacterBody body = master.GetBody();

            // Play the drop-pod entry when asked.
            if (withPod && body && Run.instance)
            {
                // A failed pod animation must not undo the recruit. The hero is already in the
                // list, so the error is only logged.
                try { Run.instance.HandlePlayerFirstEntryAnimation(body, position, rotation); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("Hero pod entry failed: " + ex.Message); }
            }

            Plugin.Log.LogInfo($"Recruited {hero} master={master.name} body={(body ? body.name : "none")} exactAiMaster={exact} at {position}");
            return hero;
        }

        private static void PrepareMaster(
            CharacterMaster master,
            Hero hero,
            SurvivorDef survivor,
            bool exactMaster)
        {
            // The HC_ prefix tells recruited masters apart from stock ones of the same survivor.
            master.name = "HC_" + survivor.cachedName + "Master";

            // Keep the master when its body dies.
            master.destroyOnBodyDeath = false;

            // The Commando fallback would otherwise spawn Commando's body.
            if (!exactMaster)
            {
                // Fallback path only: override the survivor's body on the shared master.
                // Exact-survivor AI masters already configure the correct body.
                master.SetBodyPrefabSilently(survivor.bodyPrefab);
            }

            // Keep the master across scene changes.
            if (!master.GetComponent<SetDontDestroyOnLoad>())
                master.gameObject.AddComponent<SetDontDestroyOnLoad>();

            HeroMarker marker = master.gameObject.AddComponent<HeroMarker>();
            marker.Hero = hero;

            // The brain and hero are linked both ways here, before any AI state starts.
            HeroBrain brain = master.gameObject.AddComponent<HeroBrain>();
            brain.Hero = hero;
            hero.Brain = brain;

            // Run the hero AI state instead of the stock AI states.
            BaseAI baseAI = master.GetComponent<BaseAI>();
            if (baseAI)
            {
                // As the scan state, the hero state replaces what the AI drops back to when it
                // looks for targets.
                SerializableEntityStateType heroState = new SerializableEntityStateType(typeof(HeroAIState));
                baseAI.scanState = heroState;

                // Falls back to the machine named "AI" when BaseAI has not cached its state
                // machine yet.
                EntityStateMachine machine = baseAI.stateMachine ? baseAI.stateMachine
                    : EntityStateMachine.FindByCustomName(master.gameObject, "AI");

                if (machine)
                {
                    // Setting both initial and main makes the machine start in the hero state and
                    // return to it after any other state ends.
                    machine.initialStateType = heroState;
                    machine.mainStateType = heroState;
                }
            }
        }
    }
}
