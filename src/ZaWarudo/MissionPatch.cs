/*
 * A Harmony prefix on Mission.GetAttackCollisionResults that increases low missile damage. When
 * the collision's MissileTotalDamage is 5 or less and the attacker's character carries a ranged
 * weapon, the collision data is rebuilt with that weapon's MissileDamage added. The original
 * method then runs with the changed data.
 */
using HarmonyLib;
using System;
using TaleWorlds.MountAndBlade;

namespace ZaWarudo
{
    [HarmonyPatch(typeof(Mission))]
    internal class MissionPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("GetAttackCollisionResults", new Type[]
        {
            typeof(AttackInformation),
            typeof(bool),
            typeof(float),
            typeof(AttackCollisionData),
            typeof(bool),
            typeof(CombatLogData)
        }, new ArgumentType[]
        {
            ArgumentType.Ref,
            ArgumentType.Normal,
            ArgumentType.Normal,
            ArgumentType.Ref,
            ArgumentType.Normal,
            ArgumentType.Out
        })]
        private static bool GetAttackCollisionResultsPreFix(ref AttackInformation attackInformation, bool crushedThrough, float momentumRemaining, ref AttackCollisionData attackCollisionData, bool cancelDamage)
        {
            // The threshold is checked on every collision passing through this method, not only on
            // missiles frozen by Main.
            if (attackCollisionData.MissileTotalDamage <= 5f)
            {
                // Main.findRangedWeapon searches the first five equipment slots and picks a random
                // usage per item, so the match can vary between calls. With no match, the
                // collision data is left as it is.
                var rangedWeapon = Main.findRangedWeapon(attackInformation.AttackerAgentCharacter.Equipment);
                // Copies every field unchanged except MissileTotalDamage, which becomes the old
                // total plus the weapon's MissileDamage. For example, 3 + 20 = 23.
                if (rangedWeapon != null)
                attackCollisionData = AttackCollisionData.GetAttackCollisionDataForDebugPurpose(attackCollisionData.AttackBlockedWithShield, attackCollisionData.CorrectSideShieldBlock, attackCollisionData.IsAlternativeAttack, attackCollisionData.IsColliderAgent, attackCollisionData.CollidedWithShieldOnBack, attackCollisionData.IsMissile, attackCollisionData.MissileHasPhysics, attackCollisionData.EntityExists, attackCollisionData.ThrustTipHit, attackCollisionData.MissileGoneUnderWater, attackCollisionData.CollisionResult, attackCollisionData.CurrentUsageIndex, attackCollisionData.AffectorWeaponKind, attackCollisionData.StrikeType, attackCollisionData.DamageType, attackCollisionData.CollisionBoneIndex, attackCollisionData.VictimHitBodyPart, attackCollisionData.AttackBoneIndex, attackCollisionData.AttackDirection, attackCollisionData.PhysicsMaterialIndex, attackCollisionData.CollisionHitResultFlags, attackCollisionData.AttackProgress, attackCollisionData.CollisionDistanceOnWeapon, attackCollisionData.AttackerStunPeriod, attackCollisionData.DefenderStunPeriod, attackCollisionData.CurrentWeaponTipSpeed, attackCollisionData.MissileTotalDamage + rangedWeapon.MissileDamage, attackCollisionData.MissileStartingBaseSpeed, attackCollisionData.ChargeVelocity, attackCollisionData.FallSpeed, attackCollisionData.WeaponRotUp, attackCollisionData.WeaponBlowDir, attackCollisionData.CollisionGlobalPosition, attackCollisionData.MissileVelocity, attackCollisionData.MissileStartingPosition, attackCollisionData.VictimAgentCurVelocity, attackCollisionData.CollisionGlobalNormal);
            }
            // Always returns true, so the original runs, using the data written back through the
            // ref parameter.
            return true;
        }
    }
}
