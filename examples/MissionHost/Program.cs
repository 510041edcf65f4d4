// Does the TaleWorlds game's part for the mission mod and no more: loads the module that
// SubModule.xml names as the game does, builds a mission from lines on standard input and runs it,
// 1/60 s a tick. The lines:
//   player | soldier | archer | horse | rider SPEED       place an agent (a rider comes on its horse)
//   siege ladder|tower|ram                               add a siege engine
//   start                                                start the mission
//   shoot AGENT                                          the agent looses an arrow
//   hit VICTIM DAMAGE ATTACKER                           a missile hit, dying when health runs out
//   kill AGENT | mount AGENT HORSE | speed AGENT SPEED   agents are named by their number
//   press KEY | run TICKS | status
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

// A single tick length drives both the mission and the module, so 60 ticks make one second of
// mission time.
const float Tick = 1f / 60f;
// The first SubModule element anywhere in the file is used; Value reads the value attribute of its
// named child, so <DLLName value="M.dll"/> gives "M.dll".
XElement subModule = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "SubModule.xml")).Descendants("SubModule").First();
string Value(string name) => subModule.Element(name).Attribute("value").Value;
// The class named by SubModuleClassType is created from the DLL in the host's directory with its
// parameterless constructor, then its load step runs before any game or mission exists.
var module = (MBSubModuleBase)Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, Value("DLLName"))).CreateInstance(Value("SubModuleClassType"));
module.CallSubModuleLoad();
Console.WriteLine($"loaded {module.GetType().FullName} from {Value("DLLName")}");

// Both statics are set once, and every line below works on this one mission.
Game.Current = new Game();
Mission mission = Mission.Current = new Mission();
// One bow is shared by archers, the player and every shot, so missiles fly at 40 and carry 20
// damage; every other agent wields the sword.
var bow = new WeaponComponentData { MissileSpeed = 40, MissileDamage = 20, WeaponFlags = WeaponFlags.RangedWeapon };
var sword = new WeaponComponentData { WeaponFlags = WeaponFlags.MeleeWeapon };
// Kinds are stored by agent number, with room for 64 agents: placing a 65th throws here before the
// agent is added to the mission, and the line is reported as bad.
string[] kinds = new string[64];

Agent Place(string kind, float speed = 0f)
{
    WeaponComponentData weapon = kind == "archer" || kind == "player" ? bow : sword;
    var item = new ItemObject { WeaponComponent = new WeaponComponent() };
    item.WeaponComponent.Weapons.Add(weapon);
    // Index is the agent count before the add, so agents are numbered 0, 1, 2 in order of
    // placement, and lines name agents by these numbers; speed goes on the second axis of the
    // velocity.
    var agent = new Agent { Index = mission.Agents.Count, IsMount = kind == "horse", Velocity = new Vec3(0f, speed), Character = new BasicCharacterObject(), WieldedWeapon = new MissionWeapon(weapon) };
    agent.Character.Equipment[0] = new EquipmentElement(item);
    // Only an agent given a speed is set moving forward.
    if (speed > 0f) agent.MovementFlags = Agent.MovementControlFlag.Forward;
    kinds[agent.Index] = kind;
    mission.Agents.Add(agent);
    Console.WriteLine($"agent {agent.Index}: {kind}");
    return agent;
}

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    // A(i) reads word i as an agent number: a missing word gives IndexOutOfRangeException, a
    // non-number gives FormatException, and a number past the list gives
    // ArgumentOutOfRangeException, which the catch takes as an ArgumentException.
    Agent A(int i) => mission.Agents[int.Parse(w[i])];
    try
    {
        switch (w[0])
        {
            // A second player line only moves MainAgent to the new agent; the earlier one keeps
            // its Player controller.
            case "player": mission.MainAgent = Place("player"); mission.MainAgent.Controller = Agent.ControllerType.Player; break;
            case "soldier": case "archer": case "horse": Place(w[0]); break;
            // Rider and horse share the same speed, and the rider is placed first, so in an empty
            // mission the rider is agent 0 and its horse agent 1.
            case "rider": Place("rider", float.Parse(w[1])).Mount(Place("horse", float.Parse(w[1]))); break;
            // Any word other than ladder or tower adds a ram.
            case "siege": mission.ActiveMissionObjects.Add(w[1] == "ladder" ? new SiegeLadder() : w[1] == "tower" ? new SiegeTower() : (MissionObject)new BatteringRam()); break;
            case "start": module.OnMissionBehaviourInitialize(mission); break;
            case "shoot":
                Agent shooter = A(1);
                // The arrow starts 1.5 above the shooter on the third axis and flies along the
                // second axis at bow speed; its index is one above the highest in flight, or 1
                // when there is none, so with missiles 1 and 3 in flight it gets 4.
                mission.AddCustomMissile(shooter, new MissionWeapon(bow), shooter.Position + new Vec3(0f, 0f, 1.5f), new Vec3(0f, bow.MissileSpeed), Mat3.Identity, bow.MissileSpeed, 1f, true, null, mission.Missiles.Select(m => m.Index).DefaultIfEmpty(0).Max() + 1);
                break;
            case "hit":
                var information = new AttackInformation { AttackerAgentCharacter = A(3).Character };
                var collision = new AttackCollisionData { IsMissile = true, MissileTotalDamage = float.Parse(w[2]) };
                // The victim is not passed in; only the damage reported in the log is used, and it
                // is applied to the victim below.
                Mission.GetAttackCollisionResults(ref information, false, 1f, ref collision, false, out CombatLogData log);
                Console.WriteLine($"agent {w[1]} takes {log.InflictedDamage} damage");
                // The victim dies when the damage reaches its health, so 20 damage kills an agent
                // with 20 health; otherwise the damage is subtracted.
                if (A(1).Health <= log.InflictedDamage) A(1).Die(new Blow(), Agent.KillInfo.Invalid);
                else A(1).Health -= log.InflictedDamage;
                break;
            case "kill": A(1).Die(new Blow(), Agent.KillInfo.Invalid); break;
            case "mount": A(1).Mount(A(2)); break;
            case "speed": A(1).Velocity = new Vec3(0f, float.Parse(w[2])); break;
            // Key names parse ignoring case, and keys stay pressed until the end of the first tick
            // of the next run, so a press lasts exactly one tick.
            case "press": Input.PressedThisTick.Add((InputKey)Enum.Parse(typeof(InputKey), w[1], true)); break;
            case "run":
                for (int i = int.Parse(w[1]); i > 0; i--)
                {
                    // Within each tick the mission ticks before the module, and keys are cleared
                    // only after both, so both of them see that tick's presses.
                    mission.Tick(Tick);
                    module.CallApplicationTick(Tick);
                    Input.PressedThisTick.Clear();
                }
                break;
            case "status":
                Console.WriteLine($"  t={mission.Time:0.00}s, time {(ZaWarudo.Main.zaWarudo ? "STOPPED" : "flowing")}");
                foreach (Agent a in mission.Agents)
                    Console.WriteLine($"  agent {a.Index} {kinds[a.Index]}: {(a.IsActive() ? "alive" : "dead")}, health {a.Health}, controller {a.Controller}, speed {a.Velocity.Length:0.##}, limit {a.MaximumSpeedLimit}, moving {a.MovementFlags}");
                foreach (Mission.Missile m in mission.Missiles)
                    Console.WriteLine($"  missile {m.Index} in flight at {m.GetPosition()}, velocity {m.GetVelocity()}");
                // Arrows that have landed show up as SpawnedItemEntity objects; one with no
                // GameEntity prints an empty position.
                foreach (SpawnedItemEntity item in mission.ActiveMissionObjects.OfType<SpawnedItemEntity>())
                    Console.WriteLine($"  stuck arrow at {item.GameEntity?.GetGlobalFrame().origin}");
                Console.WriteLine($"  sphere radius {MBDebug.LastSphereRadius:0.#}, hit sounds played {mission.SoundsPlayed.Count}");
                break;
            default: Console.WriteLine("  unknown line, skipped"); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
    {
        Console.WriteLine("  bad line, skipped: " + e.Message);
    }
}
