// Does the part of BepInEx and the game MageArena for the spell plug-in and no more: creates the
// plug-in that the DLL marks with [BepInPlugin], builds a scene from lines on standard input and
// runs it, 1/60 s a frame. The lines:
//   player NAME X Z [FACING_X FACING_Z] | wizard NAME X Z    place a player or a shadow wizard
//   network host|client|none                                 the network manager's state
//   say NAME PHRASE                                          the player speaks a spell's name
//   press F6 | damage NAME AMOUNT | wait SECONDS | status
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BlackMagicAPI.Managers;
using BlackMagicAPI.Modules.Spells;
using FishNet.Managing;
using UnityEngine;

Type pluginType = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ZaWarudoMod.dll")).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
new GameObject("BepInEx").AddComponent(pluginType);
// The field is read as a static field, so null is passed as the target object.
Console.WriteLine($"ModSync policy: {pluginType.GetField("modsync").GetValue(null)}");
foreach (var spell in BlackMagicManager.Spells)
{
    // Each registration holds a data type rather than an instance, so a fresh SpellData is made
    // with its parameterless constructor just to read its name, cooldown, sub names and textures.
    var data = (SpellData)Activator.CreateInstance(spell.DataType);
    Texture2D main = data.GetMainTexture(), emission = data.GetEmissionTexture();
    Console.WriteLine($"spell \"{data.Name}\": cooldown {data.Cooldown}, glow {data.GlowColor}, sub names: {string.Join(", ", data.SubNames)}, icons {main.width}x{main.height} and {emission.width}x{emission.height}");
}

// Maps each placed name to its body; placing a name again replaces the entry, and the earlier body
// stays in the scene under the same name.
var bodies = new Dictionary<string, GameObject>();
// One manager is reused throughout: the network line only adds it to or removes it from
// NetworkManager.Instances and sets its host flag.
var network = new NetworkManager();

// The collider lets the physics queries find the body, and T's Awake runs as it is added; y is
// always 0, so "player Ann 2 -3" stands at (2, 0, -3).
GameObject Place<T>(string name, string x, string z) where T : Component
{
    var body = bodies[name] = new GameObject(name);
    body.transform.position = new Vector3(float.Parse(x), 0f, float.Parse(z));
    body.AddComponent<Collider>();
    body.AddComponent<T>();
    return body;
}

string line;
while ((line = Console.ReadLine()) != null)
{
    // Null separators split on any whitespace, and RemoveEmptyEntries drops the gaps that runs of
    // spaces leave, so "say  Ann   x" gives three words.
    string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    // Only the listed exception types are caught: a missing word gives IndexOutOfRangeException,
    // an unplaced name KeyNotFoundException, a bad number FormatException and an unknown key
    // ArgumentException; the line is reported and reading goes on, while any other exception ends
    // the host.
    try
    {
        switch (w[0])
        {
            case "player":
                GameObject player = Place<PlayerMovement>(w[1], w[2], w[3]);
                // Facing is set only when both of its words are present, and it is flattened and
                // normalised, so "player Ann 0 0 3 4" faces (0.6, 0, 0.8); a facing of 0 0 gives a
                // zero forward.
                if (w.Length > 5) player.transform.forward = new Vector3(float.Parse(w[4]), 0f, float.Parse(w[5])).normalized;
                break;
            case "wizard": Place<ShadowWizardAI>(w[1], w[2], w[3]); break;
            case "network":
                // Clearing first keeps the manager listed at most once; "none" leaves the list
                // empty, and "client" lists it with IsHostStarted false.
                NetworkManager.Instances.Clear();
                if (w[1] != "none") NetworkManager.Instances.Add(network);
                network.IsHostStarted = w[1] == "host";
                break;
            case "say":
                // The phrase is every word after the name, lowercased and joined by single spaces;
                // it matches a lowercased Name, but SubNames are compared as they stand, so only a
                // lowercase sub name can match, and every matching spell is cast, not only the
                // first.
                string phrase = string.Join(" ", w.Skip(2)).ToLowerInvariant();
                foreach (var spell in BlackMagicManager.Spells)
                {
                    var data = (SpellData)Activator.CreateInstance(spell.DataType);
                    if (data.Name.ToLowerInvariant() != phrase && !data.SubNames.Contains(phrase)) continue;
                    Console.WriteLine($"  {w[1]} casts {data.Name}");
                    // The logic lives on a new object named after the spell and is cast from the
                    // speaker's body along its facing, with no page, a zero spawn position and
                    // level 1.
                    var logic = (SpellLogic)new GameObject(data.Name).AddComponent(spell.LogicType);
                    logic.CastSpell(bodies[w[1]], null, Vector3.zero, bodies[w[1]].transform.forward, 1);
                }
                break;
            // Enum.Parse ignores case, so "press f6" works; the key counts as down only until the
            // end of the next frame, so a wait must follow for Update to see it.
            case "press": Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
            case "damage":
                var target = bodies[w[1]].GetComponent<PlayerMovement>();
                // The loss is measured before and after rather than taken from the argument, so it
                // shows what the call actually subtracted: 100 before and 85 after prints 15.
                float before = target.playerHealth;
                target.NonRpcDamagePlayer(float.Parse(w[2]));
                Console.WriteLine($"  {w[1]} loses {before - target.playerHealth} health");
                break;
            case "wait":
                // Frames are seconds divided by the frame length and rounded, so "wait 0.5" at
                // 1/60 s runs 30 frames, and 0 or a negative time runs none.
                for (int i = (int)Math.Round(float.Parse(w[1]) / Time.deltaTime); i > 0; i--) Frame.Step();
                break;
            case "status":
                Console.WriteLine($"  t={Time.time:0.00}s");
                // A destroyed body converts to false and is skipped.
                foreach (var body in bodies.Values.Where(b => b))
                {
                    var movement = body.GetComponent<PlayerMovement>();
                    // A body with no PlayerMovement is taken to be a wizard, so it must carry a
                    // ShadowWizardAI.
                    int ice = movement ? movement.iceBoxLevel : body.GetComponent<ShadowWizardAI>().iceBoxLevel;
                    Console.WriteLine($"  {(movement ? "player" : "wizard")} {body.name} at {body.transform.position}: {(ice > 0 ? $"frozen in ice level {ice}" : "free")}{(movement ? $", health {movement.playerHealth}" : "")}");
                }
                // Every live object with a Renderer is listed as a sphere, with the x of its scale
                // as its size.
                foreach (Renderer sphere in UnityEngine.Object.FindObjectsByType<Renderer>())
                    Console.WriteLine($"  sphere at {sphere.transform.position}, scale {sphere.transform.localScale.x:0.#}, colour {sphere.material.GetColor("_BaseColor")}");
                // The stub's Play marks a source as playing only when it has a clip, so each
                // source listed here has one.
                foreach (AudioSource sound in UnityEngine.Object.FindObjectsByType<AudioSource>().Where(s => s.isPlaying))
                    Console.WriteLine($"  sound playing at {sound.transform.position}, {sound.clip.length:0.##}s long");
                break;
            default: Console.WriteLine("  unknown line, skipped"); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is ArgumentException)
    {
        Console.WriteLine("  bad line, skipped: " + e.Message);
    }
}
