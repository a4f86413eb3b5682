using UnityEngine;

namespace HakuMod.Survivors.Haku.Components
{
    // An entity state has no Instantiate of its own; the bond parts import these.
    public static class HakuSkillStateBase
    {
        public static GameObject Instantiate(GameObject original, Transform parent) => Object.Instantiate(original, parent);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Object.Instantiate(original, position, rotation);
    }
}
