/*
 * On Start, the shared black flame object is cloned under this transform, 1.6 units up and at 1.3
 * scale, and then activated. Nothing happens if the shared object is not found.
 */
using KizunaMod;
using UnityEngine;

namespace HakuMod.Survivors.Haku.Bonds {
    /// <summary>
    /// Sasuke's black flames, lit above this object.
    /// </summary>
    public class LitMirrorLook : MonoBehaviour {
        private void Start() {
            GameObject black = Kizuna.Shared("SasukeMangekyou.BlackFlames");
            if (!black) return;
            GameObject flame = Object.Instantiate(black, transform);
            flame.transform.localPosition = Vector3.up * 1.6f;
            flame.transform.localRotation = Quaternion.identity;
            flame.transform.localScale = Vector3.one * 1.3f;
            flame.SetActive(true);
        }
    }
}
