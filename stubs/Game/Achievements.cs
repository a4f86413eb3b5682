// Stand-in for RoR2's achievements (RegisterAchievementAttribute, AchievementDef, AchievementManager,
// UserAchievementManager, ServerAchievementTracker, RoR2.Achievements.BaseAchievement/BaseServerAchievement): classes
// marked [RegisterAchievement] in opted-in assemblies are installed for the local user; Grant adds the achievement to
// the profile, which grants its unlockable.
using System;
using System.Collections.Generic;
using HG.Reflection;
using RoR2.Achievements;
using UnityEngine;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : SearchableAttribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier; this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.lunarCoinReward = lunarCoinReward; this.serverTrackerType = serverTrackerType;
        }
    }

    public class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public string nameToken;
        public string descriptionToken;
        public uint lunarCoinReward;
        public Type type;
        public Type serverTrackerType;
        public int index;
        public int serverIndex = -1;
    }

    public static class AchievementManager
    {
        private static readonly List<AchievementDef> achievementDefs = new List<AchievementDef>();
        private static readonly List<AchievementDef> serverAchievementDefs = new List<AchievementDef>();
        private static readonly Dictionary<LocalUser, UserAchievementManager> userManagers = new Dictionary<LocalUser, UserAchievementManager>();
        public static int achievementCount => achievementDefs.Count;

        internal static void CollectAchievementDefs()
        {
            achievementDefs.Clear(); serverAchievementDefs.Clear();
            foreach (SearchableAttribute found in SearchableAttribute.GetInstances<RegisterAchievementAttribute>())
            {
                var attribute = (RegisterAchievementAttribute)found;
                if (!(attribute.target is Type type) || !type.IsSubclassOf(typeof(BaseAchievement)) || GetAchievementDef(attribute.identifier) != null) continue;
                string token = "ACHIEVEMENT_" + attribute.identifier.ToUpperInvariant();
                var def = new AchievementDef
                {
                    identifier = attribute.identifier, unlockableRewardIdentifier = attribute.unlockableRewardIdentifier,
                    prerequisiteAchievementIdentifier = attribute.prerequisiteAchievementIdentifier, lunarCoinReward = attribute.lunarCoinReward,
                    type = type, serverTrackerType = attribute.serverTrackerType, nameToken = token + "_NAME", descriptionToken = token + "_DESCRIPTION",
                    index = achievementDefs.Count,
                };
                if (def.serverTrackerType != null) { def.serverIndex = serverAchievementDefs.Count; serverAchievementDefs.Add(def); }
                achievementDefs.Add(def);
            }
        }

        public static AchievementDef GetAchievementDef(string identifier) => achievementDefs.Find(d => d.identifier == identifier);
        public static AchievementDef GetAchievementDef(int index) => index >= 0 && index < achievementDefs.Count ? achievementDefs[index] : null;
        public static AchievementDef GetServerAchievementDef(int serverIndex) =>
            serverIndex >= 0 && serverIndex < serverAchievementDefs.Count ? serverAchievementDefs[serverIndex] : null;
        public static UserAchievementManager GetUserAchievementManager(LocalUser user) =>
            user != null && userManagers.TryGetValue(user, out UserAchievementManager m) ? m : null;

        internal static void InstallFor(LocalUser user)
        {
            if (user == null || userManagers.ContainsKey(user)) return;
            var manager = new UserAchievementManager();
            userManagers[user] = manager;
            manager.OnInstall(user);
        }
    }

    public class UserAchievementManager
    {
        private readonly List<BaseAchievement> achievementsList = new List<BaseAchievement>();
        public LocalUser localUser { get; private set; }
        public UserProfile userProfile { get; private set; }

        public void OnInstall(LocalUser user)
        {
            localUser = user;
            userProfile = user.userProfile;
            InstallEligible();
        }

        private void InstallEligible()
        {
            for (int i = 0; i < AchievementManager.achievementCount; i++)
            {
                AchievementDef def = AchievementManager.GetAchievementDef(i);
                if (userProfile.HasAchievement(def.identifier) || achievementsList.Exists(a => a.achievementDef == def)) continue;
                if (!string.IsNullOrEmpty(def.prerequisiteAchievementIdentifier) && !userProfile.HasAchievement(def.prerequisiteAchievementIdentifier)) continue;
                var achievement = (BaseAchievement)Activator.CreateInstance(def.type, true);
                achievement.achievementDef = def;
                achievement.owner = this;
                achievementsList.Add(achievement);
                achievement.OnInstall();
            }
        }

        private void Uninstall(BaseAchievement achievement)
        {
            if (!achievementsList.Remove(achievement)) return;
            achievement.OnUninstall();
        }

        public void GrantAchievement(AchievementDef achievementDef)
        {
            BaseAchievement achievement = achievementsList.Find(a => a.achievementDef == achievementDef);
            if (achievement != null) Uninstall(achievement);
            if (userProfile.HasAchievement(achievementDef.identifier)) return;
            userProfile.AddAchievement(achievementDef.identifier, true);
            achievement?.OnGranted();
            InstallEligible();
        }

        /// <summary>
        /// In this stub the tracker component is added on demand and set directly in the same
        /// process; in RoR2 the client sends its tracking requests to the server, which keeps the
        /// trackers.
        /// </summary>
        public void SetServerAchievementTracked(int serverIndex, bool shouldTrack)
        {
            NetworkUser networkUser = localUser?.currentNetworkUser;
            if (!networkUser) return;
            ServerAchievementTracker tracker = networkUser.GetComponent<ServerAchievementTracker>();
            if (!tracker) tracker = networkUser.gameObject.AddComponent<ServerAchievementTracker>();
            tracker.SetAchievementTracked(serverIndex, shouldTrack);
        }

        public void HandleServerAchievementCompleted(int serverIndex)
        {
            AchievementDef def = AchievementManager.GetServerAchievementDef(serverIndex);
            BaseAchievement achievement = def != null ? achievementsList.Find(a => a.achievementDef == def) : null;
            achievement?.Grant();
        }
    }

    public class ServerAchievementTracker : MonoBehaviour
    {
        private readonly Dictionary<int, BaseServerAchievement> trackers = new Dictionary<int, BaseServerAchievement>();
        public NetworkUser networkUser { get; private set; }

        private void Awake() => networkUser = GetComponent<NetworkUser>();

        public void SetAchievementTracked(int serverIndex, bool shouldTrack)
        {
            bool tracked = trackers.TryGetValue(serverIndex, out BaseServerAchievement current);
            if (shouldTrack == tracked) return;
            if (!shouldTrack) { trackers.Remove(serverIndex); current.OnUninstall(); return; }
            AchievementDef def = AchievementManager.GetServerAchievementDef(serverIndex);
            if (def == null) return;
            var created = (BaseServerAchievement)Activator.CreateInstance(def.serverTrackerType, true);
            created.serverAchievementTracker = this;
            created.achievementDef = def;
            trackers[serverIndex] = created;
            created.OnInstall();
        }

        /// <summary>
        /// Calls the local user's manager directly in the same process; in RoR2 this is a networked
        /// RPC that the server sends to the owning client.
        /// </summary>
        public void CallRpcGrantAchievement(int serverIndex)
        {
            LocalUser user = networkUser ? networkUser.localUser : null;
            AchievementManager.GetUserAchievementManager(user)?.HandleServerAchievementCompleted(serverIndex);
        }

        private void OnDestroy()
        {
            foreach (BaseServerAchievement a in trackers.Values) a.OnUninstall();
            trackers.Clear();
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public LocalUser localUser;
        public UserProfile userProfile;
        public AchievementDef achievementDef;
        public UserAchievementManager owner;
        public BodyIndex requiredBodyIndex = BodyIndex.None;
        public bool meetsBodyRequirement { get; private set; }
        public bool shouldGrant { get; private set; }

        public virtual void OnInstall()
        {
            localUser = owner.localUser;
            userProfile = owner.userProfile;
            requiredBodyIndex = LookUpRequiredBodyIndex();
            if (requiredBodyIndex == BodyIndex.None) return;
            localUser.onBodyChanged += HandleBodyChangedForBodyRequirement;
            HandleBodyChangedForBodyRequirement();
        }

        public virtual void OnUninstall()
        {
            if (achievementDef.serverTrackerType != null) SetServerTracked(false);
            if (requiredBodyIndex != BodyIndex.None && localUser != null)
            {
                localUser.onBodyChanged -= HandleBodyChangedForBodyRequirement;
                if (meetsBodyRequirement) { meetsBodyRequirement = false; OnBodyRequirementBroken(); }
            }
            owner = null; localUser = null; userProfile = null;
        }

        public virtual void OnGranted() { }
        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        public virtual void OnBodyRequirementMet() { }
        public virtual void OnBodyRequirementBroken() { }

        private void HandleBodyChangedForBodyRequirement()
        {
            CharacterBody body = localUser?.cachedBody;
            bool met = body && body.bodyIndex == requiredBodyIndex;
            if (met == meetsBodyRequirement) return;
            meetsBodyRequirement = met;
            if (met) OnBodyRequirementMet();
            else OnBodyRequirementBroken();
        }

        public void Grant()
        {
            // In this stub the grant runs at once, inside this call; in RoR2, Grant only marks the
            // achievement, and the user's achievement manager applies pending grants on a later
            // update.
            if (shouldGrant || owner == null) return;
            shouldGrant = true;
            owner.GrantAchievement(achievementDef);
        }

        public void SetServerTracked(bool shouldTrack)
        {
            if (owner != null && achievementDef.serverIndex >= 0) owner.SetServerAchievementTracked(achievementDef.serverIndex, shouldTrack);
        }
    }

    public abstract class BaseServerAchievement
    {
        public ServerAchievementTracker serverAchievementTracker;
        public AchievementDef achievementDef;
        public NetworkUser networkUser => serverAchievementTracker ? serverAchievementTracker.networkUser : null;

        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
        public CharacterBody GetCurrentBody() => networkUser ? networkUser.GetCurrentBody() : null;
        public void Grant() { if (serverAchievementTracker) serverAchievementTracker.CallRpcGrantAchievement(achievementDef.serverIndex); }
    }
}
