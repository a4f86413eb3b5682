// Stand-in for RoR2.Projectile: ProjectileManager spawns the prefab with its owner and team; the components hold only
// what src sets on, or strips off, its clone of the stock shiv (nothing here flies or strikes).
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Audio
{
    public class LoopSoundDef : ScriptableObject { public string startSoundName, stopSoundName; }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
    }

    public class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager _instance;
        public static ProjectileManager instance
        {
            get
            {
                if (_instance) return _instance;
                var go = new GameObject("ProjectileManager");
                DontDestroyOnLoad(go);
                return _instance = go.AddComponent<ProjectileManager>();
            }
        }

        /// <summary>
        /// Only the owner and team are applied to the clone here, and damage, force, crit and
        /// target in the info are dropped. The game's ProjectileManager passes those values on to
        /// the projectile's damage and target components.
        /// </summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!NetworkServer.active || !info.projectilePrefab) return;
            Quaternion rotation = info.rotation.x == 0f && info.rotation.y == 0f && info.rotation.z == 0f && info.rotation.w == 0f ? Quaternion.identity : info.rotation;
            GameObject go = Instantiate(info.projectilePrefab, info.position, rotation);
            ProjectileController controller = go.GetComponent<ProjectileController>();
            if (controller) controller.owner = info.owner;
            TeamFilter team = go.GetComponent<TeamFilter>();
            if (team) team.teamIndex = TeamComponent.GetObjectTeam(info.owner);
        }
    }

    public class ProjectileController : NetworkBehaviour
    {
        public GameObject owner, ghostPrefab;
        public float procCoefficient = 1f;
        public string startSound;
        public LoopSoundDef flightSoundLoop;
        public bool allowPrediction = true;

        private void Start()
        {
            Util.PlaySound(startSound, gameObject);
            if (flightSoundLoop) Util.PlaySound(flightSoundLoop.startSoundName, gameObject);
        }
    }

    public class TeamFilter : NetworkBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    public class ProjectileSimple : MonoBehaviour { }
    public class ProjectileSingleTargetImpact : MonoBehaviour { }
    public class ProjectileImpactExplosion : MonoBehaviour { }
    public class ProjectileNetworkTransform : NetworkBehaviour { public bool allowClientsideCollision; }
    public class ProjectileStickOnImpact : MonoBehaviour { }
    public class ProjectileDotZone : MonoBehaviour { }
    public class ProjectileSteerTowardTarget : MonoBehaviour { }
    public class ProjectileDirectionalTargetFinder : MonoBehaviour { }
}
