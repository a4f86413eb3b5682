/*
 * Rewires a cloned body's entity state machines and builds a bare master. ClearEntityStateMachines
 * comes first: it destroys the clone's machines and empties the arrays that refer to them.
 * AddMainEntityStateMachine and AddEntityStateMachine then add machines through Add, which appends
 * each one to the NetworkStateMachine. The first makes its machine the death and stun target; the
 * second appends its machine to the idle lists, in call order.
 */
using System;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace HakuMod.Modules
{
    public static class Prefabs
    {
        // removes the cloned body's machines, and every reference to them
        public static void ClearEntityStateMachines(GameObject body)
        {
            // Removed at once, so the component list no longer holds them when new machines are
            // added to the same body.
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>()) UnityEngine.Object.DestroyImmediate(machine);

            NetworkStateMachine network = body.GetComponent<NetworkStateMachine>();
            // Emptied rather than nulled, so later appends start from an empty array.
            if (network) network.stateMachines = new EntityStateMachine[0];
            CharacterDeathBehavior death = body.GetComponent<CharacterDeathBehavior>();
            if (death)
            {
                death.deathStateMachine = null;
                death.idleStateMachine = new EntityStateMachine[0];
            }
            SetStateOnHurt hurt = body.GetComponent<SetStateOnHurt>();
            if (hurt)
            {
                hurt.targetStateMachine = null;
                hurt.idleStateMachine = new EntityStateMachine[0];
            }
        }

        // the body's main machine: death and stuns act on it
        public static void AddMainEntityStateMachine(GameObject body, string name, Type mainState, Type initialState)
        {
            EntityStateMachine machine = Add(body, name, mainState, initialState);
            CharacterDeathBehavior death = body.GetComponent<CharacterDeathBehavior>();
            // Missing components are skipped, leaving the machine networked but not tied to death
            // or stuns.
            if (death) death.deathStateMachine = machine;
            SetStateOnHurt hurt = body.GetComponent<SetStateOnHurt>();
            if (hurt) hurt.targetStateMachine = machine;
        }

        // another networked machine, idled on death and stuns
        public static void AddEntityStateMachine(GameObject body, string name)
        {
            EntityStateMachine machine = Add(body, name, typeof(Idle), typeof(Idle));
            CharacterDeathBehavior death = body.GetComponent<CharacterDeathBehavior>();
            // Appends keep call order, and a null array is treated as empty.
            if (death) death.idleStateMachine = (death.idleStateMachine ?? new EntityStateMachine[0]).Append(machine).ToArray();
            SetStateOnHurt hurt = body.GetComponent<SetStateOnHurt>();
            if (hurt) hurt.idleStateMachine = (hurt.idleStateMachine ?? new EntityStateMachine[0]).Append(machine).ToArray();
        }

        private static EntityStateMachine Add(GameObject body, string name, Type mainState, Type initialState)
        {
            EntityStateMachine machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(mainState);
            machine.initialStateType = new SerializableEntityStateType(initialState);
            NetworkStateMachine network = body.GetComponent<NetworkStateMachine>();
            // The network array's order follows the order in which machines are added.
            if (network) network.stateMachines = (network.stateMachines ?? new EntityStateMachine[0]).Append(machine).ToArray();
            return machine;
        }

        // a master for the body with a brain that has no skill drivers yet
        public static GameObject CreateBlankMasterPrefab(GameObject bodyPrefab, string masterName)
        {
            GameObject blank = new GameObject(masterName);
            // Cloning a plain object yields a networked prefab; the scene original is destroyed
            // right after.
            GameObject prefab = PrefabAPI.InstantiateClone(blank, masterName, true);
            UnityEngine.Object.DestroyImmediate(blank);

            CharacterMaster master = prefab.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Monster;
            prefab.AddComponent<BaseAI>();
            // The master is queued in Content before it is returned, so the caller configures it
            // in place.
            Content.AddMaster(prefab);
            return prefab;
        }
    }
}
