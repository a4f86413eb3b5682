// Stand-in for small game pieces: HG.Reflection.SearchableAttribute (attribute search over opted-in assemblies),
// RoR2BepInExPack asset path constants, DynamicBone/DynamicBoneCollider (settings only, no bone simulation),
// RoR2.SkinDef/ModelSkinController (skins applied to a model by child path), RoR2.AimAnimator, RoR2.Orbs.
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace HG.Reflection
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class SearchableAttribute : Attribute
    {
        [AttributeUsage(AttributeTargets.Assembly)]
        public class OptInAttribute : Attribute { }

        public object target { get; private set; }

        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        public static List<SearchableAttribute> GetInstances<T>() where T : SearchableAttribute
        {
            var found = new List<SearchableAttribute>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly != typeof(SearchableAttribute).Assembly && !assembly.IsDefined(typeof(OptInAttribute), false)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type type in types)
                {
                    Collect<T>(type, found);
                    foreach (MemberInfo member in type.GetMembers(All)) if (!(member is Type)) Collect<T>(member, found);
                }
            }
            return found;
        }

        private static void Collect<T>(MemberInfo member, List<SearchableAttribute> found) where T : SearchableAttribute
        {
            foreach (T attribute in member.GetCustomAttributes<T>(false))
            {
                attribute.target = member;
                found.Add(attribute);
            }
        }
    }
}

namespace RoR2BepInExPack.GameAssetPathsBetter
{
    public static class RoR2_Base_Bandit2
    {
        public const string Bandit2ShivProjectile_prefab = "RoR2/Base/Bandit2/Bandit2ShivProjectile.prefab";
    }
}

public class DynamicBoneColliderBase : MonoBehaviour
{
    public enum Direction { X, Y, Z }
    public Direction m_Direction = Direction.Y;
    public Vector3 m_Center = Vector3.zero;
}

public class DynamicBoneCollider : DynamicBoneColliderBase
{
    public float m_Radius = 0.5f;
    public float m_Height;
}

public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_UpdateRate = 60f;
    public float m_Damping = 0.1f;
    public float m_Elasticity = 0.1f;
    public float m_Stiffness = 0.1f;
    public float m_Inert;
    public float m_Radius;
    public float m_EndLength;
    public Vector3 m_Gravity = Vector3.zero;
    public List<DynamicBoneColliderBase> m_Colliders;
}

namespace RoR2.Orbs
{
    /// <summary>
    /// Empty in this stub; the game's Orb carries an origin, a target and a travel time, and
    /// OrbManager runs it until arrival.
    /// </summary>
    public abstract class Orb { }
}

namespace RoR2
{
    /// <summary>
    /// Empty in this stub; the game's AimAnimator sets the model animator's aim pitch and yaw from
    /// the body's aim direction.
    /// </summary>
    public class AimAnimator : MonoBehaviour { }

    public class SkinDef : ScriptableObject
    {
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }

        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();

        private Transform Resolve(GameObject model, Transform original)
        {
            if (!original) return null;
            if (!rootObject || !original.IsChildOf(rootObject.transform)) return original;
            var path = new List<string>();
            for (Transform t = original; t && t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
            return path.Count == 0 ? model.transform : model.transform.Find(string.Join("/", path));
        }

        /// <summary>
        /// Only renderer infos and object activations are applied here; the game's SkinDef also
        /// swaps meshes through its mesh replacements.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            if (!modelObject) return;
            foreach (SkinDef baseSkin in baseSkins) if (baseSkin) baseSkin.Apply(modelObject);
            if (rendererInfos != null && rendererInfos.Length > 0)
            {
                var applied = new CharacterModel.RendererInfo[rendererInfos.Length];
                for (int i = 0; i < rendererInfos.Length; i++)
                {
                    applied[i] = rendererInfos[i];
                    Transform found = rendererInfos[i].renderer ? Resolve(modelObject, rendererInfos[i].renderer.transform) : null;
                    applied[i].renderer = found ? found.GetComponent<Renderer>() : null;
                    if (applied[i].renderer && applied[i].defaultMaterial) applied[i].renderer.sharedMaterial = applied[i].defaultMaterial;
                }
                CharacterModel model = modelObject.GetComponent<CharacterModel>();
                if (model) model.baseRendererInfos = applied;
            }
            foreach (GameObjectActivation activation in gameObjectActivations)
            {
                Transform found = activation.gameObject ? Resolve(modelObject, activation.gameObject.transform) : null;
                if (found) found.gameObject.SetActive(activation.shouldActivate);
            }
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;
        public CharacterModel characterModel { get; private set; }

        private void Awake() => characterModel = GetComponent<CharacterModel>();

        private void Start()
        {
            CharacterBody body = characterModel ? characterModel.body : null;
            ApplySkin(body ? (int)body.skinIndex : 0);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || skinIndex == currentSkinIndex || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }
}
