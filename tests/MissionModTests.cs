using System.IO;
using System.Linq;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;
using ZaWarudo;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Drives ZaWarudo.Main as the game does: module load, mission start, then a tick at a time.
    public class MissionModTests
    {
        /// <summary>
        /// One tick is a sixtieth of a second, so tick counts in the tests turn into seconds by
        /// dividing by 60: 600 ticks are 10 s.
        /// </summary>
        private const float Dt = 1f / 60f;
        /// <summary>
        /// The tests write config.json into the folder of the assembly that holds Main, which is
        /// the file the module load reads.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(typeof(Main).Assembly.Location), "config.json");
        /// <summary>
        /// This is read once, when the class is first used and before any test overwrites the file,
        /// so every test can put the shipped settings back.
        /// </summary>
        private static readonly string ShippedConfig = File.ReadAllText(ConfigPath);

        private readonly Main main = new Main();
        private Mission mission;
        private Agent player;

        /// <summary>
        /// Writes the given text, or the shipped config when none is given. It then clears
        /// Main.config before CallSubModuleLoad, so the values a test checks come from this load
        /// and not from an earlier test.
        /// </summary>
        private void Load(string configText = null)
        {
            File.WriteAllText(ConfigPath, configText ?? ShippedConfig);
            Main.config = null;
            main.CallSubModuleLoad();
        }

        /// <summary>
        /// Mission objects are added before OnMissionBehaviourInitialize, so anything the mod looks
        /// at when a mission starts, such as a siege ladder, is already in place. The player is
        /// agent 0, has speed 0 and is also MainAgent.
        /// </summary>
        private void StartMission(params MissionObject[] objects)
        {
            Game.Current = new Game();
            mission = Mission.Current = new Mission();
            player = AddAgent(0f);
            player.Controller = Agent.ControllerType.Player;
            mission.MainAgent = player;
            mission.ActiveMissionObjects.AddRange(objects);
            main.OnMissionBehaviourInitialize(mission);
        }

        /// <summary>
        /// Agents get consecutive indices from 0 and a velocity of the given speed along x. Each
        /// starts with the Forward flag, so a test can see the mod clear it.
        /// </summary>
        private Agent AddAgent(float speed)
        {
            var agent = new Agent { Index = mission.Agents.Count, Velocity = new Vec3(speed), Character = new BasicCharacterObject() };
            agent.MovementFlags = Agent.MovementControlFlag.Forward;
            mission.Agents.Add(agent);
            return agent;
        }

        /// <summary>
        /// The missile starts at (1, 2, 3) with direction (0, 40, 0) and speed 1, so its velocity
        /// is (0, 40, 0), and it takes the given index. The newest missile is the last one in the
        /// list.
        /// </summary>
        private Mission.Missile Fire(int index)
        {
            mission.AddCustomMissile(player, new MissionWeapon(new WeaponComponentData { MissileSpeed = 60 }), new Vec3(1f, 2f, 3f),
                new Vec3(0f, 40f), Mat3.Identity, 40f, 1f, true, null, index);
            return mission.Missiles.Last();
        }

        /// <summary>
        /// The mission ticks first and the module second, so Mission.Time has already moved on when
        /// the mod runs, and the mod will not stop time without that. The hotkey is pressed on the
        /// first tick only, so a batch of ticks counts as a single press. Clearing the set each
        /// tick keeps a key from carrying into the next tick.
        /// </summary>
        private void Tick(int ticks = 1, bool pressHotkey = false)
        {
            for (int i = 0; i < ticks; i++)
            {
                if (pressHotkey && i == 0) Input.PressedThisTick.Add(Main.config.hotkey);
                mission.Tick(Dt);
                main.CallApplicationTick(Dt);
                Input.PressedThisTick.Clear();
            }
        }

        /// <summary>
        /// Leaves time stopped after one tick, with the shipped settings and a mission that holds
        /// only the player.
        /// </summary>
        private void LoadAndStop()
        {
            Load();
            StartMission();
            Tick(pressHotkey: true);
        }

        /// <summary>
        /// A config with all five keys set is parsed into Main.config, and after loading the
        /// Harmony id sylaza.zawarudo owns a patch on Agent.Die. A second load with the shipped
        /// file brings back 10, 5, Q, true and true, so each load reads the file again.
        /// </summary>
        [Fact]
        public void ModuleLoadReadsConfigBesideTheDllAndAppliesPatches()
        {
            Load("{\"duration\": 3, \"cooldown\": 2, \"hotkey\": \"E\", \"showSphereEffect\": false, \"playSoundEffect\": true}");
            Assert.Equal((3f, 2f, InputKey.E, false, true), (Main.config.duration, Main.config.cooldown, Main.config.hotkey, Main.config.showSphereEffect, Main.config.playSoundEffect));
            Assert.Contains("sylaza.zawarudo", Harmony.GetPatchInfo(AccessTools.Method(typeof(Agent), "Die")).Owners);
            Load();
            Assert.Equal((10f, 5f, InputKey.Q, true, true), (Main.config.duration, Main.config.cooldown, Main.config.hotkey, Main.config.showSphereEffect, Main.config.playSoundEffect));
        }

        /// <summary>
        /// A deleted file, text that is not JSON and the JSON literal null all end with the same
        /// settings as the shipped file.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("{ not json")]
        [InlineData("null")]
        public void MissingBrokenOrNullConfigGivesTheDefaults(string configText)
        {
            if (configText == null) File.Delete(ConfigPath);
            else File.WriteAllText(ConfigPath, configText);
            Main.config = null;
            main.CallSubModuleLoad();
            // The shipped file is put back before the assertion, so a failing check still leaves
            // later tests a valid config.
            File.WriteAllText(ConfigPath, ShippedConfig);
            Assert.Equal((10f, 5f, InputKey.Q, true, true), (Main.config.duration, Main.config.cooldown, Main.config.hotkey, Main.config.showSphereEffect, Main.config.playSoundEffect));
        }

        /// <summary>
        /// A new mission starts while the earlier stop is still running and a missile fired during
        /// it is pending. The new mission must begin with no stop and no held missiles, and a
        /// single press then stops time at once.
        /// </summary>
        [Fact]
        public void MissionStartResetsTheStateOfTheLastMission()
        {
            LoadAndStop();
            Fire(1);
            Tick();
            StartMission();
            Assert.False(Main.zaWarudo);
            Assert.Empty(Main.missiles);
            Tick(pressHotkey: true);
            Assert.True(Main.zaWarudo);
        }

        /// <summary>
        /// A siege ladder present at mission start sets Main.enabled to false, and after that the
        /// hotkey does nothing.
        /// </summary>
        [Fact]
        public void SiegeEngineDisablesTheStopForTheMission()
        {
            Load();
            StartMission(new SiegeLadder());
            Tick(pressHotkey: true);
            Assert.False(Main.enabled);
            Assert.False(Main.zaWarudo);
        }

        /// <summary>
        /// After one press, a plain AI soldier loses its controller and movement flags and gets a
        /// 0.01 speed limit. The player keeps control, and the horse under the player keeps AI and
        /// no limit (-1). The flying arrow leaves mission.Missiles and is held in Main.missiles
        /// together with the item its Stick reaction spawned. Its entity becomes stationary.
        /// </summary>
        [Fact]
        public void HotkeyStopsAgentsMissilesAndShowsTheEffect()
        {
            Load();
            StartMission();
            Agent soldier = AddAgent(3f), ridden = AddAgent(3f);
            ridden.IsMount = true;
            player.Mount(ridden);
            Mission.Missile arrow = Fire(7);
            Tick(pressHotkey: true);

            Assert.True(Main.zaWarudo);
            Assert.Equal((Agent.ControllerType.None, 0.01f, (Agent.MovementControlFlag)0), (soldier.Controller, soldier.MaximumSpeedLimit, soldier.MovementFlags));
            Assert.Equal(Agent.ControllerType.Player, player.Controller);
            Assert.Equal((Agent.ControllerType.AI, -1f), (ridden.Controller, ridden.MaximumSpeedLimit));
            Assert.Empty(mission.Missiles);
            Main.Missile stuck = Assert.Single(Main.missiles);
            Assert.Same(arrow, stuck.missile);
            Assert.Same(mission.ActiveMissionObjects.Last(), stuck.spawnedItem);
            Assert.Equal(GameEntity.Mobility.stationary, arrow.Entity.CurrentMobility);

            // After 45 more ticks the sphere's radius is 31.5 and 45 hit sounds have been
            // recorded. Five further ticks add no sound.
            Tick(45);
            Assert.Equal(31.5f, MBDebug.LastSphereRadius, 3);
            Assert.Equal(45, mission.SoundsPlayed.Count);
            Tick(5);
            Assert.Equal(45, mission.SoundsPlayed.Count);
        }

        /// <summary>
        /// Two mounted pairs move at speeds 8 and 0.5, and both horses lose their controller. The
        /// slow rider halts at once, with no controller and no flags. The fast rider is set to move
        /// Backward, is still backing after 31 more ticks, and has halted by 121.
        /// </summary>
        [Fact]
        public void FastRiderBacksUpUntilSlowThenHaltsWhileSlowRiderHaltsAtOnce()
        {
            Load();
            StartMission();
            Agent horse = AddAgent(8f), rider = AddAgent(8f), slowHorse = AddAgent(0.5f), slowRider = AddAgent(0.5f);
            horse.IsMount = slowHorse.IsMount = true;
            rider.Mount(horse);
            slowRider.Mount(slowHorse);
            Tick(pressHotkey: true);

            Assert.Equal(Agent.ControllerType.None, horse.Controller);
            Assert.Equal((Agent.ControllerType.None, (Agent.MovementControlFlag)0), (slowRider.Controller, slowRider.MovementFlags));
            Assert.Equal(Agent.MovementControlFlag.Backward, rider.MovementFlags);
            Tick(30);
            Assert.True(rider.MovementFlags.HasFlag(Agent.MovementControlFlag.Backward));
            Tick(90);
            Assert.Equal((Agent.ControllerType.None, (Agent.MovementControlFlag)0), (rider.Controller, rider.MovementFlags));
        }

        /// <summary>
        /// The test checks what happens after the stop has begun. A newly fired missile is caught
        /// like the earlier ones. A death is held in agentsToDie while the soldier stays active. A
        /// horse with no controller gets AI back when the player mounts it.
        /// </summary>
        [Fact]
        public void WhileStoppedMissilesStickDeathsQueueMountsGetAiAndFormationsKeepTheLimit()
        {
            LoadAndStop();
            Agent soldier = AddAgent(0f), horse = AddAgent(0f);
            soldier.SetMaximumSpeedLimit(0.01f, false);
            Fire(1);
            soldier.Die(new Blow(), Agent.KillInfo.Invalid);
            horse.Controller = Agent.ControllerType.None;
            player.Mount(horse);
            Tick();

            Assert.Empty(mission.Missiles);
            Assert.Single(Main.missiles);
            Assert.True(soldier.IsActive());
            Assert.Single(Main.agentsToDie);
            Assert.Equal(Agent.ControllerType.AI, horse.Controller);
            // The stub's Agent.Tick passes -1 to AdjustSpeedLimit on every tick, which would lift
            // the limit. The limit still being 0.01 shows that the mod keeps the formation from
            // overriding it during the stop.
            Assert.Equal(0.01f, soldier.MaximumSpeedLimit);
        }

        /// <summary>
        /// A press during an application tick with no mission tick before it, so Mission.Time has
        /// not moved, stops nothing. A press in a mission without a main agent stops nothing
        /// either.
        /// </summary>
        [Fact]
        public void NoStopWhileTimeDoesNotAdvanceOrWithoutPlayer()
        {
            Load();
            StartMission();
            Input.PressedThisTick.Add(InputKey.Q);
            main.CallApplicationTick(Dt);
            Assert.False(Main.zaWarudo);
            mission.MainAgent = null;
            Tick(pressHotkey: true);
            Assert.False(Main.zaWarudo);
        }

        /// <summary>
        /// The press falls on tick 1, and 599 more ticks bring the count to 600 with time still
        /// stopped. Tick 601 comes 600 ticks, the 10 s duration, after the press and resumes time.
        /// </summary>
        [Fact]
        public void TimeResumesAfterDurationReplayingDeathsAndMissiles()
        {
            Load();
            StartMission();
            Agent soldier = AddAgent(0f);
            Mission.Missile arrow = Fire(4);
            Tick(pressHotkey: true);
            // This is read after the press tick. The mission had already moved the arrow by one
            // tick of velocity, from (1, 2, 3) to about (1, 2.67, 3), before the mod took it out
            // of mission.Missiles, and a held missile moves no further.
            Vec3 stuckAt = arrow.GetPosition();
            soldier.Die(new Blow(), Agent.KillInfo.Invalid);
            SpawnedItemEntity item = Main.missiles[0].spawnedItem;
            Tick(599);
            Assert.True(Main.zaWarudo);
            // On resume the soldier gets AI and no limit back, and the queued death is carried
            // out. The arrow is fired again from where it stopped, with its old velocity and index
            // 5, one above its old 4. The spawned item is removed and both of Main's lists are
            // empty.
            Tick();

            Assert.False(Main.zaWarudo);
            Assert.Equal((Agent.ControllerType.AI, -1f), (soldier.Controller, soldier.MaximumSpeedLimit));
            Assert.False(soldier.IsActive());
            Mission.Missile flying = Assert.Single(mission.Missiles);
            Assert.Equal((stuckAt, new Vec3(0f, 40f), 5), (flying.GetPosition(), flying.GetVelocity(), flying.Index));
            Assert.DoesNotContain(item, mission.ActiveMissionObjects);
            Assert.Empty(Main.missiles);
            Assert.Empty(Main.agentsToDie);
        }

        /// <summary>
        /// The stop comes on tick 1, and the press after 120 ticks resumes it on tick 122. A press
        /// on tick 123 is refused. The last press lands on tick 422, exactly 300 ticks or 5 s after
        /// the resume, and stops time again.
        /// </summary>
        [Fact]
        public void SecondPressResumesAndCooldownCountsFromTheResume()
        {
            LoadAndStop();
            Tick(120);
            Tick(pressHotkey: true);
            Assert.False(Main.zaWarudo);
            Tick(60, pressHotkey: true);
            Assert.False(Main.zaWarudo);
            Tick(239);
            Tick(pressHotkey: true);
            Assert.True(Main.zaWarudo);
        }

        /// <summary>
        /// An attacker whose slot 3 holds a ranged weapon with MissileDamage 30 turns a missile hit
        /// of 4 into 34, which is 4 plus 30. A hit of 12 from the same attacker stays 12, and a
        /// melee-only attacker's 4 stays 4. So only ranged attackers gain, and only on hits below
        /// some point between 4 and 12.
        /// </summary>
        [Fact]
        public void WeakMissileHitGetsTheRangedWeaponDamageAdded()
        {
            Load();
            var archer = new BasicCharacterObject();
            var bow = new ItemObject { WeaponComponent = new WeaponComponent() };
            bow.WeaponComponent.Weapons.Add(new WeaponComponentData { MissileDamage = 30, WeaponFlags = WeaponFlags.RangedWeapon });
            archer.Equipment[3] = new EquipmentElement(bow);
            var swordsman = new BasicCharacterObject();
            var sword = new ItemObject { WeaponComponent = new WeaponComponent() };
            sword.WeaponComponent.Weapons.Add(new WeaponComponentData { WeaponFlags = WeaponFlags.MeleeWeapon });
            swordsman.Equipment[0] = new EquipmentElement(sword);

            Assert.Equal(34, Hit(archer, 4f));
            Assert.Equal(12, Hit(archer, 12f));
            Assert.Equal(4, Hit(swordsman, 4f));
        }

        /// <summary>
        /// With momentum 1 and damage not cancelled, the stub's result is the missile damage cast
        /// to int, so any change in it comes from the mod's patch.
        /// </summary>
        private static int Hit(BasicCharacterObject attacker, float missileDamage)
        {
            var information = new AttackInformation { AttackerAgentCharacter = attacker };
            var collision = new AttackCollisionData { IsMissile = true, MissileTotalDamage = missileDamage };
            Mission.GetAttackCollisionResults(ref information, false, 1f, ref collision, false, out CombatLogData log);
            return log.InflictedDamage;
        }
    }
}
