/*
 * A submodule that freezes every agent except the player, and the player's mount, for a set time
 * when a hotkey is pressed, then restores them. OnSubModuleLoad loads the config and applies every
 * Harmony patch. OnMissionBehaviourInitialize resets the shared static state for each mission and
 * turns the mod off in sieges. OnApplicationTick drives activation, the per-tick freeze and the
 * release. In-flight missiles are turned into stuck items and recorded in missiles. Deaths
 * intercepted by the Agent patch collect in agentsToDie. On release, both lists are replayed into
 * the mission and then cleared.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace ZaWarudo
{
    public class Main : MBSubModuleBase
    {
        /// <summary>
        /// Set per mission by OnMissionBehaviourInitialize. While false, OnApplicationTick does
        /// nothing.
        /// </summary>
        public static bool enabled = false;
        /// <summary>
        /// True while time is stopped. The Harmony patches read it to decide whether to intercept
        /// Die, Mount, AdjustSpeedLimit.
        /// </summary>
        public static bool zaWarudo = false;
        /// <summary>
        /// Missiles frozen during the current stop, each with the item entity that stands in for
        /// it. They are relaunched on release.
        /// </summary>
        public static List<Missile> missiles = new List<Missile>();
        /// <summary>
        /// Deaths queued by the Die prefix while stopped. They run on release, after zaWarudo is
        /// cleared.
        /// </summary>
        public static List<AgentToDie> agentsToDie = new List<AgentToDie>();
        public static GameEntity currentMissileGameEntity;

        // Fields for time tracking
        private float activatedTime = 0f;
        /// <summary>
        /// Mission time of the last release. The cooldown is measured from here.
        /// </summary>
        private float finishedTime = 0f;
        /// <summary>
        /// Mission time seen on the last unpaused tick. isMissionPaused compares against it.
        /// </summary>
        private float time = 0f;
        /// <summary>
        /// Mounted or riderless-mount agents that were too fast to halt at once. They are braked
        /// tick by tick until their speed drops to 0.7 or less.
        /// </summary>
        private List<Agent> agentsStillMoving = new List<Agent>();


        /// <summary>
        /// Expanding debug sphere drawn around the player for animationDuration seconds after
        /// activation.
        /// </summary>
        public static class Circle {
            public static Vec3 center = new Vec3();
            public static float radius = 0;
            public static float animationDuration = 0.75f;

            /// <summary>
            /// Fields are written one by one because center is a shared static instance. The radius
            /// restarts from 0 for the new animation.
            /// </summary>
            public static void reset() {
                Vec3 newCenter = Mission.Current.MainAgent.Position; // Center on main agent
                center.x = newCenter.X;
                center.y = newCenter.Y;
                center.z = newCenter.Z;
                radius = 0;
            }

            public static void tick() {
                if (Main.config.showSphereEffect) {
                    uint colourOfSphere = 0xffffffff;
                    // The growth is per application tick, not per second, so the final size
                    // depends on frame rate. For example, at 60 ticks over 0.75 s it is about 45 ×
                    // 0.7 = 31.5.
                    radius += 0.7f;
                    MBDebug.RenderDebugSphere(center, radius, colourOfSphere, true, 0.01f);
                }
            }
        }

        public static Config config { get; set; }

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            // Reads config.json from the folder holding this assembly.
            try
            {
                string configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"config.json");
                if (File.Exists(configFilePath))
                    config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(configFilePath));
            }
            catch (Exception)
            {
                // If the config file can't be read, fall back to default values
                config = new Config();
                config.cooldown = 5f;
                config.duration = 10f;
                config.hotkey = TaleWorlds.InputSystem.InputKey.Q;
                config.showSphereEffect = true;
                config.playSoundEffect = true;
            }
            // Covers both a missing file and JSON that deserializes to null; the catch only covers
            // read or parse exceptions.
            if (config == null)
            {
                config = new Config { cooldown = 5f, duration = 10f, hotkey = TaleWorlds.InputSystem.InputKey.Q, showSphereEffect = true, playSoundEffect = true };
            }
            // Applies every [HarmonyPatch] class in this assembly, including the Agent, Mission
            // and formation prefixes.
            new Harmony("sylaza.zawarudo").PatchAll();
        }

        public bool isMissionPaused() {  // Helper function to check if mission is paused
            // Equality means the mission clock has not moved since time was last stored. Because
            // time is only updated after this check passes, a paused mission keeps reporting
            // paused until the clock advances.
            return (Mission.Current.Time-time==0);
        }

        public override void OnMissionBehaviourInitialize(Mission mission)
        {
            base.OnMissionBehaviourInitialize(mission);
            // Reset variables on mission launch
            zaWarudo = false;
            missiles.Clear();
            agentsToDie.Clear();
            agentsStillMoving.Clear();
            time = 0;
            activatedTime = 0;
            // Starting at minus the cooldown lets the hotkey work right away. For example, with a
            // cooldown of 5 at mission time 0, the check 0 - (-5) = 5 >= 5 passes.
            finishedTime = -config.cooldown;
            enabled = true;
            // Any battering ram, siege tower or ladder in the mission disables the mod for the
            // whole mission.
            foreach (var item in Mission.Current.ActiveMissionObjects)
            {
                if (item is BatteringRam || item is SiegeTower || item is SiegeLadder)
                {
                    enabled = false;
                }
            }
        }

        protected override void OnApplicationTick(float dt)
        {
            if (!enabled)
            {
                return;
            }

            // Check necessary checks for mod to work safely
            if (!(Game.Current == null || Game.Current.CurrentState != Game.State.Running || Mission.Current == null || Mission.Current.Scene == null || Mission.Current.MainAgent == null || isMissionPaused()))
            {
                // Make sure the mod stops when the player isn't alive

                time = Mission.Current.Time;

                // While active, each tick either plays the opening effect, ends the stop, or keeps
                // missiles and moving horsemen frozen.
                if (zaWarudo)
                {
                    // The sphere and sound run on every tick within the first animationDuration
                    // seconds.
                    if (Mission.Current.Time - activatedTime <= Circle.animationDuration)
                    {
                        Circle.tick();

                        if (config.playSoundEffect)
                        {
                            Mission.Current.MakeSoundOnlyOnRelatedPeer(CombatSoundContainer.SoundCodeMissionCombatPlayerhit, Mission.Current.GetCameraFrame().origin, Mission.Current.MainAgent.Index);
                        }
                    }

                    // The stop ends when the duration runs out or the hotkey is pressed again, so
                    // the same key also cancels early.
                    if (Mission.Current.Time - activatedTime >= config.duration || Input.IsKeyPressed(config.hotkey))
                    {
                        // Time resumes
                        zaWarudo = false;

                        // Release all agents except the main agent.
                        foreach (var agent in Mission.Current.Agents) {
                            if (agent != Mission.Current.MainAgent) {
                                // A limit of -1 replaces the 0.01 limit set on activation.
                                agent.SetMaximumSpeedLimit(-1, false);
                                if (agent.MountAgent == null)
                                {
                                    // Normal agents get to choose an action again, attack, defend, move etc
                                    agent.Controller = Agent.ControllerType.AI;
                                }
                                else
                                {
                                    // Agents with horses get to move on their own
                                    agent.Controller = Agent.ControllerType.AI;

                                }
                            }
                        }
                        // Replays deaths in the order they were intercepted, with their original
                        // blow and kill info.
                        foreach (var agentToDie in agentsToDie)
                        {
                            agentToDie.die();
                        }
                        foreach (var missile in missiles)
                        {
                            Mission.Missile currentMissile = missile.missile;
                            currentMissileGameEntity = currentMissile.Entity;
                            var spawnedItem = missile.spawnedItem;
                            if (spawnedItem.GameEntity != null)
                            {
                                addMissileToMission(missile);
                                spawnedItem.GameEntity.Remove();
                                spawnedItem.OnSpawnedItemEntityRemoved();
                            }
                        }
                        missiles.Clear();
                        agentsToDie.Clear();
                        // Starts the cooldown measured by the activation branch.
                        finishedTime = Mission.Current.Time;
                    }
                    else
                    {
                        // Freezes any missile that appeared since the last tick, such as the
                        // player's own shots. ToList copies the collection because stopMissile
                        // removes missiles from it.
                        foreach (var missile in Mission.Current.Missiles.ToList())
                        {
                            stopMissile(missile);
                        }
                        for (int i = 0; i < agentsStillMoving.Count; i++)
                        {
                            Agent agent = agentsStillMoving.ElementAt(i);
                            if (Mission.Current.MainAgent != agent) {
                                // A horseman that has slowed to 0.7 or below is halted for good
                                // and dropped from the list. The index steps back so the next
                                // agent is not skipped.
                                if (horsemanWillStop(agent))
                                {
                                    stopHorseman(agent);
                                    agentsStillMoving.RemoveAt(i);
                                    i--;  // Adjust index after removal
                                }
                                else if (!agent.MovementFlags.HasFlag(Agent.MovementControlFlag.Backward) &&
                                         !agent.MovementFlags.HasFlag(Agent.MovementControlFlag.Forward))
                                {
                                    // With no forward or backward flag, Forward is set on two out
                                    // of every three tenth-second steps. For example, time 12.45
                                    // gives 124 % 3 = 1, so Forward is set; time 12.34 gives 123 %
                                    // 3 = 0, so it is not.
                                    if ((int)(Mission.Current.Time * 10f) % 3 != 0)
                                    {
                                        agent.MovementFlags |= Agent.MovementControlFlag.Forward;
                                    }
                                    agent.MovementFlags &= ~Agent.MovementControlFlag.TurnLeft;
                                    agent.MovementFlags &= ~Agent.MovementControlFlag.TurnRight;
                                }
                                else if (agent.MovementFlags.HasFlag(Agent.MovementControlFlag.Backward) &&
                                 Mission.Current.Time - activatedTime >= 5f)
                                {
                                    agent.MovementFlags |= Agent.MovementControlFlag.Forward; 
                                }
                            }
                        }
                    }

                }
                else
                {
                    // Activation needs the hotkey and a full cooldown since the last release.
                    if (Input.IsKeyPressed(config.hotkey) && Mission.Current.Time - finishedTime >= config.cooldown)
                    {
                        // ZA WARUDO!!!
                        zaWarudo = true;
                        activatedTime = Mission.Current.Time;
                        // Takes the main agent's current position as the sphere center.
                        Circle.reset();
                        // Empties the per-stop lists before filling them again.
                        missiles.Clear();
                        agentsStillMoving.Clear();
                        agentsToDie.Clear();
                        foreach (var agent in Mission.Current.Agents) {
                            // The player's own mount keeps moving with the player.
                            if (agent != Mission.Current.MainAgent && agent != Mission.Current.MainAgent.MountAgent) {
                                agent.SetMaximumSpeedLimit(0.01f, false);
                                // Foot soldiers and mounts carrying a rider take the first branch.
                                // Riders, which have a MountAgent, and riderless mounts go to the
                                // horseman handling.
                                if (agent.MountAgent == null && (!agent.IsMount || agent.RiderAgent != null))
                                {
                                    // Normal agents don't get to choose an action again for the duration
                                    agent.Controller = Agent.ControllerType.None;
                                    agent.MovementFlags &= ~Agent.MovementControlFlag.Forward;
                                    agent.MovementFlags &= ~Agent.MovementControlFlag.Backward;
                                }
                                else
                                {
                                    // Agents with horses are stopped
                                    if (horsemanWillStop(agent))
                                    {
                                        stopHorseman(agent);
                                    }
                                    else
                                    {
                                        // A horseman that is too fast is left uncontrolled with
                                        // only Backward set, as a brake. The tick loop above
                                        // watches it until it can be stopped.
                                        agentsStillMoving.Add(agent);
                                        agent.Controller = Agent.ControllerType.None;
                                        agent.MovementFlags &= ~Agent.MovementControlFlag.TurnLeft;
                                        agent.MovementFlags &= ~Agent.MovementControlFlag.TurnRight;
                                        agent.MovementFlags &= ~Agent.MovementControlFlag.Forward;
                                        agent.MovementFlags &= ~Agent.MovementControlFlag.StrafeLeft;
                                        agent.MovementFlags &= ~Agent.MovementControlFlag.StrafeRight;
                                        agent.MovementFlags |= Agent.MovementControlFlag.Backward;
                                    }
                                }
                                // Any agent without a Character is also left with no controller.
                                if (agent.Character==null)
                                {
                                    agent.Controller = Agent.ControllerType.None;
                                }

                            }
                        }
                        // Freezes every missile already in flight at the moment of activation.
                        foreach (var missile in Mission.Current.Missiles.ToList())
                        {
                            stopMissile(missile);
                        }

                    }
                }
            }
        }

        public bool horsemanWillStop(Agent agent)
        {
            // 0.7 is the speed at or below which a horseman is halted outright rather than braked.
            return agent.Velocity.Length <= 0.7f;
        }


        public void stopHorseman(Agent agent)
        {
            // this will make the horseman stop and take away its controller
            agent.Controller = Agent.ControllerType.None;
            agent.MovementFlags &= ~Agent.MovementControlFlag.TurnLeft;
            agent.MovementFlags &= ~Agent.MovementControlFlag.TurnRight;
            agent.MovementFlags &= ~Agent.MovementControlFlag.Backward;  // walking backwards
            agent.MovementFlags &= ~Agent.MovementControlFlag.Forward;
            agent.MovementFlags &= ~Agent.MovementControlFlag.StrafeLeft;
            agent.MovementFlags &= ~Agent.MovementControlFlag.StrafeRight;
        }


        /// <summary>
        /// One more than the highest index among frozen and live missiles, so the relaunched
        /// missile gets an unused index. With none it returns 1. For example, frozen 3 and 7 with
        /// live 5 gives 8.
        /// </summary>
        public int getFreeMissileIndex()
        {
            int currentMax = 0;
            foreach (var missile in missiles)
            {
                if (missile.missile.Index > currentMax)
                {
                    currentMax = missile.missile.Index;
                }
            }
            foreach (var missile in Mission.Current.Missiles)
            {
                if (missile.Index > currentMax)
                {
                    currentMax = missile.Index;
                }
            }
            return currentMax + 1;
        }



        public static void stopMissile(Mission.Missile missile)
        {
            // The rotation by -π/2 about the side axis is undone by the +π/2 turn in
            // addMissileToMission.
            missile.Entity.SetMobility(GameEntity.Mobility.stationary);
            MatrixFrame globalFrame = missile.Entity.GetGlobalFrame();
            globalFrame.rotation.RotateAboutSide(-1.5707964f);
            // The Stick reaction leaves the missile as a stuck item in place. The missile is then
            // removed from both the client list and, through Traverse, the private
            // RemoveMissileAtIndex.
            Mission.Current.HandleMissileCollisionReaction(missile.Index, Mission.MissileCollisionReaction.Stick, globalFrame, missile.ShooterAgent, null, false,
                -1, null, Vec3.Zero, Vec3.Zero, -1);
            Mission.Current.RemoveMissileAsClient(missile.Index);
            Traverse.Create(Mission.Current).Method("RemoveMissileAtIndex", new object[] { missile.Index }).GetValue();
            // The stuck missile is the last spawned mission object:
            SpawnedItemEntity lastSpawnedItem = (SpawnedItemEntity)Mission.Current.ActiveMissionObjects.Last();
            missiles.Add(new Missile(missile, lastSpawnedItem));
        }

        public static WeaponComponentData findRangedWeapon(Equipment equipment)
        {
            WeaponComponentData weaponData;
            // Checks only the first five equipment slots and returns the first weapon usage found
            // with the RangedWeapon flag, or null.
            for (int i = 0; i < 5; i++)
            {
                if (equipment[i].Item == null || equipment[i].Item.WeaponComponent == null)
                    continue;
                // A random usage is picked for each item, so an item with several usages may match
                // on one call and not on another.
                weaponData = equipment[i].Item.WeaponComponent.Weapons.GetRandomElement();
                if (weaponData.WeaponFlags.HasFlag(WeaponFlags.RangedWeapon))
                {
                    return weaponData;
                }
            }
            return null;
        }

        public void addMissileToMission(Missile missileItem)
        {
            // Reuses the snapshot taken in stopMissile and rotates the frame back by +π/2. The
            // missile is relaunched with its saved position and velocity, the velocity's length,
            // and a fresh index from getFreeMissileIndex.
            Vec3 position = missileItem.position;
            Vec3 velocity = missileItem.velocity;
            MatrixFrame matrixFrame = missileItem.matrixFrame;
            matrixFrame.rotation.RotateAboutSide(1.5707964f);
            Mission.Missile originalMissile = missileItem.missile;
            Mission.Current.AddCustomMissile(originalMissile.ShooterAgent, originalMissile.Weapon, position, velocity, matrixFrame.rotation, velocity.Length, 1f, originalMissile.GetHasRigidBody(), originalMissile.MissionObjectToIgnore, getFreeMissileIndex());
        }

        /// <summary>
        /// A snapshot of a frozen missile plus the item entity that stands in for it while time is
        /// stopped.
        /// </summary>
        public class Missile
        {
            // Copies values of the missile and its spawned item
            public Mission.Missile missile;
            public SpawnedItemEntity spawnedItem;
            public MissionWeapon missionWeapon;
            public Vec3 position;
            public Vec3 velocity;
            public MatrixFrame matrixFrame;
            public Missile(Mission.Missile missile, SpawnedItemEntity spawnedItem)
            {
                this.missile = missile;
                this.spawnedItem = spawnedItem;
                this.position = missile.GetPosition();
                this.velocity = missile.GetVelocity();
                this.matrixFrame = missile.Entity.GetGlobalFrame();
                if (missile.ShooterAgent != null)
                {
                    // missionWeapon stays at its default when the missile has no shooter.
                    this.missionWeapon = missile.ShooterAgent.WieldedWeapon;
                }
            }
        }

        /// <summary>
        /// A death call held back by the Die prefix and replayed on release.
        /// </summary>
        public class AgentToDie
        {
            public Agent agent;
            public Blow blow;
            private Agent.KillInfo killInfo;
            public AgentToDie(Agent agent, Blow blow, Agent.KillInfo killInfo)
            {
                this.agent = agent;
                this.blow = blow;
                this.killInfo = killInfo;
            }

            public void die()
            {
                // A null agent is skipped.
                if (agent!=null) {
                    agent.Die(blow, killInfo);
                }
            }
        }

    }
}
