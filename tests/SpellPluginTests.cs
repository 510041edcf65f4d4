using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BlackMagicAPI.Managers;
using BlackMagicAPI.Modules.Spells;
using FishNet.Managing;
using HarmonyLib;
using ModFramework;
using UnityEngine;
using Xunit;
using ZaWarudoMod;

namespace Tests
{
    // Loads the plug-in as BepInEx does and casts the spell as the game does, a frame at a time.
    public class SpellPluginTests : IDisposable
    {
        /// <summary>
        /// This is the folder of the plug-in's DLL, where a test writes a loose icon and where
        /// TimeStop.wav is found.
        /// </summary>
        private static readonly string PluginFolder = Path.GetDirectoryName(typeof(ZaWarudoPlugin).Assembly.Location);
        /// <summary>
        /// Receives everything written to the console from the constructor on, so the load message
        /// can be checked.
        /// </summary>
        private readonly StringWriter console = new StringWriter();
        private readonly ZaWarudoPlugin plugin;

        public SpellPluginTests()
        {
            Console.SetOut(console);
            // Adding the component is all the tests do to load the plug-in, and the first test
            // expects its setup to be done at this point.
            plugin = new GameObject("BepInEx").AddComponent<ZaWarudoPlugin>();
        }

        public void Dispose()
        {
            // Every GameObject has a Transform, so this reaches every object a test left behind,
            // the plug-in's own included.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>()) UnityEngine.Object.Destroy(t.gameObject);
            // Cleared so that a manager added by the F6 test cannot carry into later tests.
            NetworkManager.Instances.Clear();
        }

        /// <summary>
        /// Places a body with a Collider at (x, 0, z), named after the component type, and returns
        /// the component.
        /// </summary>
        private static T Place<T>(float x, float z = 0f) where T : Component
        {
            var body = new GameObject(typeof(T).Name);
            body.transform.position = new Vector3(x, 0f, z);
            body.AddComponent<Collider>();
            return body.AddComponent<T>();
        }

        /// <summary>
        /// Casts through a fresh spell object with no page, facing forward, at level 1. The freeze
        /// is centred on spawnPos, as the spawn-position test shows.
        /// </summary>
        private static void Cast(GameObject caster, Vector3 spawnPos)
            => new GameObject("spell").AddComponent<ZaWarudoSpellLogic>().CastSpell(caster, null, spawnPos, Vector3.forward, 1);

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame.Step();
        }

        /// <summary>
        /// Only sources that are still playing count, so a finished sound drops out.
        /// </summary>
        private static AudioSource[] Playing() => UnityEngine.Object.FindObjectsByType<AudioSource>().Where(s => s.isPlaying).ToArray();

        /// <summary>
        /// After construction the plug-in is the framework host and has a log. The spell is
        /// registered with its data and logic types, the Harmony id ZaWarudoMod.Patches patches
        /// PlayerMovement.NonRpcDamagePlayer, the load message is printed and both mod-sync values
        /// are all.
        /// </summary>
        [Fact]
        public void AwakePublishesContextRegistersTheSpellAndPatches()
        {
            Assert.Same(plugin, FrameworkContext.Host);
            Assert.NotNull(FrameworkContext.Log);
            Assert.Contains((plugin, typeof(ZaWarudoSpellData), typeof(ZaWarudoSpellLogic)), BlackMagicManager.Spells);
            Assert.Contains("ZaWarudoMod.Patches", Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerMovement), "NonRpcDamagePlayer")).Owners);
            Assert.Contains("Plugin ZaWarudoMod is loaded!", console.ToString());
            Assert.Equal(("all", "all"), (ZaWarudoPlugin.modsync, ModPluginBase.ModSyncPolicy));
        }

        /// <summary>
        /// The emission texture comes from an embedded resource 32 wide. A loose ZaWarudo_Main.png
        /// beside the DLL, read as 8 wide, wins over the resource. Once the file is deleted the
        /// 32-wide texture is back, so the main texture is looked up on each call.
        /// </summary>
        [Fact]
        public void SpellDataWithIconsFromDiskOverEmbeddedResource()
        {
            var data = new ZaWarudoSpellData();
            Assert.Equal(("Za Warudo", 30f, new Color(1f, 0.85f, 0f), false), (data.Name, data.Cooldown, data.GlowColor, data.CanSpawnInTeamChest));
            Assert.Equal(new[] { "za warudo", "the world", "za warldo", "zah waldo" }, data.SubNames);
            Assert.Equal(32, data.GetEmissionTexture().width);

            string loose = Path.Combine(PluginFolder, "ZaWarudo_Main.png");
            File.WriteAllBytes(loose, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 8, 0, 0, 0, 8 });
            try { Assert.Equal(8, data.GetMainTexture().width); }
            finally { File.Delete(loose); }
            Assert.Equal(32, data.GetMainTexture().width);
            // When no resource matches the prefix, the texture is 1 wide rather than null.
            Assert.Equal(1, new NoIconData().GetMainTexture().width);
        }

        /// <summary>
        /// Spell data whose resource prefix matches no resource, used to reach that 1-wide texture.
        /// </summary>
        private class NoIconData : SpellDataBase
        {
            protected override string ResourcePrefix => "Missing.Resources";
            public override Task<SpellLogic> GetLogicPrefab() => Task.FromResult<SpellLogic>(null);
        }

        /// <summary>
        /// The caster is at 0 and players at 24 and 26 on x, with a wizard at 20 on z. All but the
        /// one at 26 get freeze level 5, so the reach ends between 24 and 26, and no one's health
        /// changes. The sphere has no collider and a transparent material with alpha 0.25.
        /// </summary>
        [Fact]
        public void CastFreezesPlayersAndWizardsInRangePlaysSoundAndGrowsSphere()
        {
            PlayerMovement caster = Place<PlayerMovement>(0f), near = Place<PlayerMovement>(24f), far = Place<PlayerMovement>(26f);
            ShadowWizardAI wizard = Place<ShadowWizardAI>(0f, 20f);
            Cast(caster.gameObject, Vector3.zero);

            Assert.Equal((5, 5, 0, 5), (caster.iceBoxLevel, near.iceBoxLevel, far.iceBoxLevel, wizard.iceBoxLevel));
            Assert.Equal((100f, 100f), (caster.playerHealth, near.playerHealth));
            GameObject sphere = GameObject.FindFirstObjectByType<Renderer>().gameObject;
            Assert.Null(sphere.GetComponent<Collider>());
            Material material = sphere.GetComponent<Renderer>().material;
            Assert.Equal(new Color(1f, 0.85f, 0f, 0.25f), material.GetColor("_BaseColor"));
            // The transparent keyword, queue 3000 (Unity's Transparent queue) and no depth writes
            // set the sphere up for see-through drawing.
            Assert.Equal((true, 3000, 0f), (material.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"), material.renderQueue, material.GetFloat("_ZWrite")));

            // The sphere's scale is 25 after 29 frames and 50 after 59, and two frames later it
            // has been destroyed, which Unity's bool test on an object reports as false. The
            // single sound plays at the caster with a 0.5 s clip and has stopped by then.
            Frames(29);
            Assert.Equal(25f, sphere.transform.localScale.x, 2);
            AudioSource sound = Assert.Single(Playing());
            Assert.Equal((caster.transform.position, 0.5f), (sound.transform.position, sound.clip.length));
            Frames(30);
            Assert.Equal(50f, sphere.transform.localScale.x, 2);
            Frames(2);
            Assert.False(sphere);
            Assert.Empty(Playing());
        }

        [Fact]
        public void CastCentresOnTheSpawnPositionWhenGivenAndWithoutTheSoundFileIsSilent()
        {
            PlayerMovement caster = Place<PlayerMovement>(0f);
            string wav = Path.Combine(PluginFolder, "TimeStop.wav");
            // The clip is kept in the static _timeStop, so it is set to null to make this cast
            // load the sound again while TimeStop.wav is moved aside. The finally block puts the
            // file back for later tests.
            AccessTools.Field(typeof(ZaWarudoSpellLogic), "_timeStop").SetValue(null, null);
            File.Move(wav, wav + ".away");
            try
            {
                // The spawn point is 100 away from the caster, and the caster is left unfrozen, so
                // the freeze is centred on spawnPos and not on the caster.
                Cast(caster.gameObject, new Vector3(100f, 0f, 0f));
                Frames(2);
            }
            finally { File.Move(wav + ".away", wav); }
            Assert.Equal(0, caster.iceBoxLevel);
            // Without the sound file the cast plays nothing and does not throw.
            Assert.Empty(Playing());
        }

        /// <summary>
        /// Damage right after the cast and again after 30 frames is dropped, leaving 100 health.
        /// After the 31st frame 30 damage lands and leaves 70, so the window closes between frames
        /// 30 and 31.
        /// </summary>
        [Fact]
        public void DamageIsZeroedInsideTheWindowAndAppliesAfter()
        {
            PlayerMovement player = Place<PlayerMovement>(0f);
            Cast(player.gameObject, Vector3.zero);
            player.NonRpcDamagePlayer(30f);
            Frames(30);
            player.NonRpcDamagePlayer(30f);
            Assert.Equal(100f, player.playerHealth);
            Frames(1);
            player.NonRpcDamagePlayer(30f);
            Assert.Equal(70f, player.playerHealth);
        }

        /// <summary>
        /// F6 does nothing with no network manager, or with one whose host has not started. With
        /// the host started, F6 spawns the spell at (2, 1, 0), 2 ahead of the player, who faces +x
        /// from the origin, and 1 up, and it freezes the player. Once the player is gone, F6 spawns
        /// nothing.
        /// </summary>
        [Fact]
        public void F6SpawnsTheSpellAheadOfThePlayerOnTheHostOnly()
        {
            PlayerMovement player = Place<PlayerMovement>(0f);
            player.transform.forward = new Vector3(1f, 0f, 0f);
            var network = new NetworkManager();
            foreach (var started in new[] { false, true })
            {
                if (started) NetworkManager.Instances.Add(network);
                Input.PressKey(KeyCode.F6);
                Frame.Step();
                Assert.Null(UnityEngine.Object.FindFirstObjectByType<ZaWarudoSpellLogic>());
            }
            network.IsHostStarted = true;
            Input.PressKey(KeyCode.F6);
            Frame.Step();
            ZaWarudoSpellLogic spell = UnityEngine.Object.FindFirstObjectByType<ZaWarudoSpellLogic>();
            Assert.Equal(new Vector3(2f, 1f, 0f), spell.transform.position);
            Assert.Equal(5, player.iceBoxLevel);

            UnityEngine.Object.Destroy(player.gameObject);
            UnityEngine.Object.Destroy(spell.gameObject);
            Input.PressKey(KeyCode.F6);
            Frame.Step();
            Assert.Null(UnityEngine.Object.FindFirstObjectByType<ZaWarudoSpellLogic>());
        }

        /// <summary>
        /// A ray forward from the caster with spawnPos zero hits a target collider at (0, 1.5, 5)
        /// at distance 4.5. With spawnPos (0, 5, 0) it misses, so a non-zero spawnPos changes where
        /// the ray starts.
        /// </summary>
        [Fact]
        public void FrameworkHelpersRaycastAndPlaySounds()
        {
            GameObject caster = new GameObject("caster"), target = Place<Collider>(0f, 5f).gameObject;
            target.transform.position = new Vector3(0f, 1.5f, 5f);
            var probe = new GameObject("probe").AddComponent<ProbeSpell>();
            Assert.True(probe.Ray(caster, Vector3.zero, out RaycastHit hit));
            Assert.Equal((target.GetComponent<Collider>(), 4.5f), (hit.collider, hit.distance));
            Assert.False(probe.Ray(caster, new Vector3(0f, 5f, 0f), out _));

            AudioClip clip = null;
            // A loader in the form the sound helper takes: it yields the web request for the wav
            // file and then stores the decoded clip, which the getter passed below returns.
            IEnumerator Load()
            {
                using (var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file://" + Path.Combine(PluginFolder, "TimeStop.wav"), AudioType.WAV))
                {
                    yield return request.SendWebRequest();
                    clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
                }
            }
            // Nothing plays until a frame runs the loader. After one frame a fully 3D source with
            // linear rolloff between 5 and 350 plays at (3, 0, 0), and 37 frames later it has
            // stopped.
            ProbeSpell.Play(new Vector3(3f, 0f, 0f), Load, () => clip);
            Assert.Empty(Playing());
            Frame.Step();
            AudioSource sound = Assert.Single(Playing());
            Assert.Equal((new Vector3(3f, 0f, 0f), 1f, AudioRolloffMode.Linear, 5f, 350f), (sound.transform.position, sound.spatialBlend, sound.rolloffMode, sound.minDistance, sound.maxDistance));
            Frames(37);
            Assert.Empty(Playing());
        }

        /// <summary>
        /// Exposes the base class's TryRaycastFrom, StartRoutine and LoadAndPlaySound helpers to
        /// the tests, and its CastSpell does nothing.
        /// </summary>
        private class ProbeSpell : SpellLogicBase
        {
            public override void CastSpell(GameObject casterObj, PageController page, Vector3 spawnPos, Vector3 direction, int level) { }
            public bool Ray(GameObject caster, Vector3 spawnPos, out RaycastHit hit) => TryRaycastFrom(caster, spawnPos, Vector3.forward, out hit);
            public static void Play(Vector3 at, Func<IEnumerator> load, Func<AudioClip> clip) => StartRoutine(LoadAndPlaySound(at, load, clip));
        }
    }
}
