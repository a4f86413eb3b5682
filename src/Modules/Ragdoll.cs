using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace HakuMod.Modules
{
    // The model falls limp on death: the game's RagdollController over the main bones, each with a
    // rigidbody and a collider that stay asleep (kinematic, off) until the ragdoll begins.
    public static class Ragdoll
    {
        private static readonly (string, float)[] limbs =
        {
            (" pelvis", 0.14f), (" spine1", 0.14f), (" head", 0.12f),
            (" l thigh", 0.08f), (" r thigh", 0.08f), (" l calf", 0.07f), (" r calf", 0.07f),
            (" l upperarm", 0.06f), (" r upperarm", 0.06f), (" l forearm", 0.05f), (" r forearm", 0.05f),
        };

        public static void Setup(GameObject model)
        {
            if (!model) return;
            var bones = new List<Transform>();
            foreach ((string ending, float radius) in limbs)
            {
                Transform bone = Find(model.transform, ending);
                if (!bone || bones.Contains(bone)) continue;
                bone.gameObject.layer = LayerIndex.ragdoll.intVal;
                Rigidbody rigidbody = bone.gameObject.AddComponent<Rigidbody>();
                rigidbody.isKinematic = true;
                SphereCollider collider = bone.gameObject.AddComponent<SphereCollider>();
                collider.radius = radius;
                collider.enabled = false;
                bones.Add(bone);
            }
            if (bones.Count == 0) Log.Warning($"{model.name}: no bones for a ragdoll");

            RagdollController ragdoll = model.GetComponent<RagdollController>();
            if (!ragdoll) ragdoll = model.AddComponent<RagdollController>();
            // the controller stops the model's Animator itself when the ragdoll begins
            ragdoll.bones = bones.ToArray();
        }

        // the first bone whose name ends so
        private static Transform Find(Transform root, string ending)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.EndsWith(ending)) return t;
            return null;
        }
    }
}
