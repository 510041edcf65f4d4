// Stand-in for the game's TaleWorlds.MountAndBlade assembly: the module base, the mission with its
// agents, missiles and objects, and the combat data that the mission mod patches. Only what the
// mod calls, plus what a host needs to set a mission up and tick it. Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad() { }
        public virtual void OnMissionBehaviourInitialize(Mission mission) { }
        protected virtual void OnApplicationTick(float dt) { }

        // The game's calls into a module, for the host that stands in for the game.
        public void CallSubModuleLoad() => OnSubModuleLoad();
        public void CallApplicationTick(float dt) => OnApplicationTick(dt);
    }

    public class Mission
    {
        public enum MissileCollisionReaction { Stick, PassThrough, BounceBack }

        public class Missile
        {
            private readonly Vec3 velocity;
            private readonly bool hasRigidBody;

            public Missile(int index, Agent shooterAgent, MissionWeapon weapon, MatrixFrame frame, Vec3 velocity, bool hasRigidBody, MissionObject missionObjectToIgnore)
            {
                Index = index;
                ShooterAgent = shooterAgent;
                Weapon = weapon;
                Entity = new GameEntity(frame);
                this.velocity = velocity;
                this.hasRigidBody = hasRigidBody;
                MissionObjectToIgnore = missionObjectToIgnore;
            }

            public int Index { get; }
            public Agent ShooterAgent { get; }
            public MissionWeapon Weapon { get; }
            public GameEntity Entity { get; }
            public MissionObject MissionObjectToIgnore { get; }

            public Vec3 GetPosition() => Entity.frame.origin;
            public Vec3 GetVelocity() => velocity;
            public bool GetHasRigidBody() => hasRigidBody;
        }

        public static Mission Current { get; set; }

        public float Time { get; set; }
        public Scene Scene { get; set; } = new Scene();
        public Agent MainAgent { get; set; }
        public List<Agent> Agents { get; } = new List<Agent>();
        public List<Missile> Missiles { get; } = new List<Missile>();
        public List<MissionObject> ActiveMissionObjects { get; } = new List<MissionObject>();
        public List<int> SoundsPlayed { get; } = new List<int>();

        // The game's own tick: time advances, missiles fly, agents act.
        public void Tick(float dt)
        {
            Time += dt;
            foreach (Missile missile in Missiles) missile.Entity.frame.origin += missile.GetVelocity() * dt;
            foreach (Agent agent in Agents) agent.Tick(dt);
        }

        /// <summary>
        /// The frame here is the identity rotation placed at MainAgent's position, and it throws
        /// when there is no MainAgent. The game returns the frame of the actual mission camera.
        /// </summary>
        public MatrixFrame GetCameraFrame() => new MatrixFrame { rotation = Mat3.Identity, origin = MainAgent.Position };

        /// <summary>
        /// Nothing is played here. The sound index is only recorded in SoundsPlayed, and the
        /// position and related agent are ignored, whereas the game plays the sound for the related
        /// agent's peer.
        /// </summary>
        public void MakeSoundOnlyOnRelatedPeer(int soundIndex, Vec3 position, int relatedAgent) => SoundsPlayed.Add(soundIndex);

        // A stuck missile leaves an item in the scene, the last of the active mission objects.
        public void HandleMissileCollisionReaction(int missileIndex, MissileCollisionReaction collisionReaction, MatrixFrame attachLocalFrame, Agent attackerAgent, Agent attachedAgent, bool attachedToShield, sbyte attachedBoneIndex, MissionObject attachedMissionObject, Vec3 bounceBackVelocity, Vec3 bounceBackAngularVelocity, int forcedSpawnIndex)
        {
            if (collisionReaction == MissileCollisionReaction.Stick)
                ActiveMissionObjects.Add(new SpawnedItemEntity { GameEntity = new GameEntity(attachLocalFrame) });
        }

        public void RemoveMissileAsClient(int missileIndex) => RemoveMissileAtIndex(missileIndex);

        private void RemoveMissileAtIndex(int missileIndex) => Missiles.RemoveAll(m => m.Index == missileIndex);

        public void AddCustomMissile(Agent shooterAgent, MissionWeapon missileWeapon, Vec3 position, Vec3 direction, Mat3 orientation, float baseSpeed, float speed, bool addRigidBody, MissionObject missionObjectToBeIgnored, int forcedMissileIndex)
            => Missiles.Add(new Missile(forcedMissileIndex, shooterAgent, missileWeapon, new MatrixFrame { rotation = orientation, origin = position }, direction * speed, addRigidBody, missionObjectToBeIgnored));

        // The damage that a hit deals.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GetAttackCollisionResults(ref AttackInformation attackInformation, bool crushedThrough, float momentumRemaining, ref AttackCollisionData attackCollisionData, bool cancelDamage, out CombatLogData combatLog)
            => combatLog = new CombatLogData { InflictedDamage = cancelDamage ? 0 : (int)(attackCollisionData.MissileTotalDamage * momentumRemaining) };
    }

    public class Agent
    {
        public enum ControllerType { None, AI, Player }
        public enum KillInfo { Invalid = -1, Generic }

        [Flags]
        public enum MovementControlFlag : uint { Forward = 1, Backward = 2, StrafeLeft = 4, StrafeRight = 8, TurnLeft = 16, TurnRight = 32 }

        private readonly FormationMovementComponent movement = new FormationMovementComponent();

        public int Index { get; set; }
        public bool IsMount { get; set; }
        public Vec3 Position { get; set; }
        public Vec3 Velocity { get; set; }
        public float Health { get; set; } = 100f;
        public float MaximumSpeedLimit { get; private set; } = -1f;
        public ControllerType Controller { get; set; } = ControllerType.AI;
        public MovementControlFlag MovementFlags { get; set; }
        public BasicCharacterObject Character { get; set; }
        public MissionWeapon WieldedWeapon { get; set; }
        public Agent MountAgent { get; private set; }
        public Agent RiderAgent { get; private set; }
        public bool IsMainAgent => Mission.Current?.MainAgent == this;

        public bool IsActive() => Health > 0f;

        // A negative limit lifts it.
        public void SetMaximumSpeedLimit(float maximumSpeedLimit, bool isMultiplier) => MaximumSpeedLimit = maximumSpeedLimit;

        /// <summary>
        /// Die here only sets Health to 0 and ignores the blow and the kill info, so IsActive turns
        /// false. The game's Die carries out the agent's death in full.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(Blow b, KillInfo overrideKillInfo = KillInfo.Invalid) => Health = 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mount(Agent mountAgent)
        {
            MountAgent = mountAgent;
            mountAgent.RiderAgent = this;
        }

        // The formation sets the speed limit; an agent faster than its limit slows by 5 a second.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(float dt)
        {
            movement.AdjustSpeedLimit(this, -1f, false);
            float speed = Velocity.Length;
            if (MaximumSpeedLimit >= 0f && speed > MaximumSpeedLimit)
                Velocity *= Math.Max(MaximumSpeedLimit, speed - 5f * dt) / speed;
        }
    }

    public class FormationMovementComponent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AdjustSpeedLimit(Agent agent, float desiredSpeed, bool limitIsMultiplier)
            => agent.SetMaximumSpeedLimit(desiredSpeed, limitIsMultiplier);
    }

    public struct Blow { }

    public class MissionObject
    {
        public GameEntity GameEntity { get; set; }
    }

    public class SpawnedItemEntity : MissionObject
    {
        public void OnSpawnedItemEntityRemoved() => GameEntity = null;
    }

    public class BatteringRam : MissionObject { }
    public class SiegeTower : MissionObject { }
    public class SiegeLadder : MissionObject { }

    public static class CombatSoundContainer
    {
        public static readonly int SoundCodeMissionCombatPlayerhit = 1;
    }

    public struct AttackInformation
    {
        public BasicCharacterObject AttackerAgentCharacter;
    }

    public struct CombatLogData
    {
        public int InflictedDamage;
    }

    public struct AttackCollisionData
    {
        public bool AttackBlockedWithShield, CorrectSideShieldBlock, IsAlternativeAttack, IsColliderAgent, CollidedWithShieldOnBack,
            IsMissile, MissileHasPhysics, EntityExists, ThrustTipHit, MissileGoneUnderWater;
        public int CollisionResult, CurrentUsageIndex, AffectorWeaponKind, StrikeType, DamageType, CollisionBoneIndex,
            VictimHitBodyPart, AttackBoneIndex, AttackDirection, PhysicsMaterialIndex, CollisionHitResultFlags;
        public float AttackProgress, CollisionDistanceOnWeapon, AttackerStunPeriod, DefenderStunPeriod, CurrentWeaponTipSpeed,
            MissileTotalDamage, MissileStartingBaseSpeed, ChargeVelocity, FallSpeed;
        public Vec3 WeaponRotUp, WeaponBlowDir, CollisionGlobalPosition, MissileVelocity, MissileStartingPosition,
            VictimAgentCurVelocity, CollisionGlobalNormal;

        public static AttackCollisionData GetAttackCollisionDataForDebugPurpose(bool attackBlockedWithShield, bool correctSideShieldBlock,
            bool isAlternativeAttack, bool isColliderAgent, bool collidedWithShieldOnBack, bool isMissile, bool missileHasPhysics,
            bool entityExists, bool thrustTipHit, bool missileGoneUnderWater, int collisionResult, int currentUsageIndex,
            int affectorWeaponKind, int strikeType, int damageType, int collisionBoneIndex, int victimHitBodyPart, int attackBoneIndex,
            int attackDirection, int physicsMaterialIndex, int collisionHitResultFlags, float attackProgress,
            float collisionDistanceOnWeapon, float attackerStunPeriod, float defenderStunPeriod, float currentWeaponTipSpeed,
            float missileTotalDamage, float missileStartingBaseSpeed, float chargeVelocity, float fallSpeed, Vec3 weaponRotUp,
            Vec3 weaponBlowDir, Vec3 collisionGlobalPosition, Vec3 missileVelocity, Vec3 missileStartingPosition,
            Vec3 victimAgentCurVelocity, Vec3 collisionGlobalNormal)
            => new AttackCollisionData
            {
                AttackBlockedWithShield = attackBlockedWithShield, CorrectSideShieldBlock = correctSideShieldBlock,
                IsAlternativeAttack = isAlternativeAttack, IsColliderAgent = isColliderAgent,
                CollidedWithShieldOnBack = collidedWithShieldOnBack, IsMissile = isMissile, MissileHasPhysics = missileHasPhysics,
                EntityExists = entityExists, ThrustTipHit = thrustTipHit, MissileGoneUnderWater = missileGoneUnderWater,
                CollisionResult = collisionResult, CurrentUsageIndex = currentUsageIndex, AffectorWeaponKind = affectorWeaponKind,
                StrikeType = strikeType, DamageType = damageType, CollisionBoneIndex = collisionBoneIndex,
                VictimHitBodyPart = victimHitBodyPart, AttackBoneIndex = attackBoneIndex, AttackDirection = attackDirection,
                PhysicsMaterialIndex = physicsMaterialIndex, CollisionHitResultFlags = collisionHitResultFlags,
                AttackProgress = attackProgress, CollisionDistanceOnWeapon = collisionDistanceOnWeapon,
                AttackerStunPeriod = attackerStunPeriod, DefenderStunPeriod = defenderStunPeriod,
                CurrentWeaponTipSpeed = currentWeaponTipSpeed, MissileTotalDamage = missileTotalDamage,
                MissileStartingBaseSpeed = missileStartingBaseSpeed, ChargeVelocity = chargeVelocity, FallSpeed = fallSpeed,
                WeaponRotUp = weaponRotUp, WeaponBlowDir = weaponBlowDir, CollisionGlobalPosition = collisionGlobalPosition,
                MissileVelocity = missileVelocity, MissileStartingPosition = missileStartingPosition,
                VictimAgentCurVelocity = victimAgentCurVelocity, CollisionGlobalNormal = collisionGlobalNormal
            };
    }
}
