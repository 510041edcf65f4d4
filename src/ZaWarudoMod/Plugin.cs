using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using BlackMagicAPI.Helpers;
using BlackMagicAPI.Managers;
using BlackMagicAPI.Modules.Spells;
using BlackMagicAPI.Enums;
using ModFramework;
using HarmonyLib;

namespace ZaWarudoMod
{
    // Zeroes incoming damage for players whose suppression window is still open.
    [HarmonyLib.HarmonyPatch(typeof(PlayerMovement), "NonRpcDamagePlayer")]
    public static class Patch_NonRpcDamagePlayer
    {
        static void Prefix(PlayerMovement __instance, ref float dmg)
        {
            // Keyed by the PlayerMovement's GameObject instance ID, the same key CastSpell writes,
            // so both sides must keep using gameObject.GetInstanceID().
            int id = __instance.gameObject.GetInstanceID();
            // The window is inclusive: damage arriving on the exact frame where Time.time equals
            // the stored time is still zeroed. Entries are overwritten on each cast but never
            // removed, so expired ones simply stop matching.
            if (ZaWarudoSpellLogic.SuppressDamageUntil.TryGetValue(id, out float until) && Time.time <= until)
                dmg = 0f;
        }
    }

    public class ZaWarudoSpellLogic : SpellLogicBase
    {
        private static AudioClip _timeStop;
        private static bool _loading;

        private const float FreezeRadius   = 25f;    // AOE bubble size
        private const int   FreezeLevel    = 5;      // ice level passed to CallSummonIceBox

        // Sphere animation: how long it takes to reach full size, and how far.
        // Pure visual — does not control how long the freeze lasts.
        private const float SphereDuration  = 1f;      // expansion duration
        private const float SphereMaxScale  = 50f;     // max scale; radius = scale / 2

        // While SuppressDamageUntil[instanceId] >= Time.time, the NonRpcDamagePlayer
        // Prefix zeros dmg.
        internal static readonly Dictionary<int, float> SuppressDamageUntil = new Dictionary<int, float>();
        public override void CastSpell(GameObject casterObj, PageController page, Vector3 spawnPos, Vector3 direction, int level)
        {
            // Load the time-stop audio the first time anyone casts, then play it.
            StartRoutine(LoadAndPlaySound(casterObj.transform.position, LoadSoundIfNeeded, () => _timeStop));

            // A zero spawnPos is treated as "no spawn position given" and the caster's position is
            // used instead, so a cast placed exactly at the world origin is centred on the caster.
            Vector3 center = (spawnPos != Vector3.zero) ? spawnPos : casterObj.transform.position;
            // ~0 checks every layer, and trigger colliders are skipped. The caster is inside the
            // sphere too, so it is frozen like everyone else.
            Collider[] cols = Physics.OverlapSphere(center, FreezeRadius, ~0, QueryTriggerInteraction.Ignore);
            foreach (Collider col in cols)
            {
                // Unity's overloaded bool test also catches destroyed objects, not just null
                // references.
                if (!col) continue;

                PlayerMovement target = col.GetComponent<PlayerMovement>();
                // A collider with PlayerMovement is handled as a player only, and the continue
                // keeps it from also being checked as a ShadowWizardAI.
                if (target)
                {
                    // Pre-register suppression BEFORE the freeze so the first
                    // NonRpcDamagePlayer Prefix sees the cache and no-ops.
                    SuppressDamageUntil[target.gameObject.GetInstanceID()] = Time.time + 0.5f;
                    // The damage window is half a second from now. The ice box itself is not timed
                    // here; its length comes from FreezeLevel and the called code.
                    target.CallSummonIceBox(FreezeLevel, null);
                    continue;
                }

                ShadowWizardAI shadow = col.GetComponent<ShadowWizardAI>();
                if (shadow)
                {
                    // The damage patch only hooks PlayerMovement, so this entry for an AI is
                    // stored but no shown code reads it.
                    SuppressDamageUntil[shadow.gameObject.GetInstanceID()] = Time.time + 0.5f;
                    shadow.CallSummonIceBox(FreezeLevel);
                    continue;
                }

            }

            // Visual sphere: spawn at the cast spot and animate a one-shot
            // expansion + destroy. Client-side only. Sphere scale grows
            // linearly from 0 to SphereMaxScale over SphereDuration.
            StartRoutine(SpawnExpandingSphere(center));
        }

        // One-shot audio load of TimeStop.wav from the plugin directory.
        private IEnumerator LoadSoundIfNeeded()
        {
            // This guard stops a second cast from starting another load while one is running. That
            // second caller ends at once, and its LoadAndPlaySound then plays whatever _timeStop
            // holds, which can still be null.
            if (_timeStop != null || _loading) yield break;
            _loading = true;

            Assembly asm = Assembly.GetExecutingAssembly();
            string dir = System.IO.Path.GetDirectoryName(asm.Location) ?? string.Empty;
            string path = System.IO.Path.Combine(dir, "TimeStop.wav");
            if (System.IO.File.Exists(path))
            {
                // The file URI is built by plain concatenation of the assembly directory and the
                // file name.
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.WAV))
                {
                    yield return req.SendWebRequest();
                    // If the load fails, _timeStop stays null, so a later cast tries again and
                    // PlaySpatialSoundAtPosition skips playback.
                    if (req.result == UnityWebRequest.Result.Success)
                        _timeStop = DownloadHandlerAudioClip.GetContent(req);
                }
            }

            // This is reset on every path that got past the guard, so a missing file does not
            // block future attempts.
            _loading = false;
        }

        // Spawns a translucent golden sphere that expands over SphereDuration
        // to SphereMaxScale, then destroys it.
        private static IEnumerator SpawnExpandingSphere(Vector3 center)
        {
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.transform.position = center;
            sphere.transform.localScale = Vector3.zero;

            Shader litShader = Shader.Find("HDRP/Lit");
            Material mat = new Material(litShader);
            // These are HDRP Lit properties: _SurfaceType 1 makes the surface transparent, so the
            // 0.25 alpha in _BaseColor shows. This relies on the scene using HDRP. Set from code,
            // the keywords, alpha blending, depth writes and render queue that go with a
            // transparent surface must be set too.
            mat.SetFloat("_SurfaceType", 1f);
            mat.SetFloat("_BlendMode", 0f);
            mat.SetFloat("_AlphaCutoffEnable", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.EnableKeyword("_BLENDMODE_ALPHA");
            mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.renderQueue = (int)RenderQueue.Transparent;
            mat.SetColor("_BaseColor", new Color(1f, 0.85f, 0f, 0.25f));
            sphere.GetComponent<Renderer>().material = mat;
            // The collider is removed so the growing sphere cannot block movement or appear in
            // later OverlapSphere queries.
            UnityEngine.Object.Destroy(sphere.GetComponent<Collider>());

            float t = 0f;
            while (t < SphereDuration)
            {
                t += Time.deltaTime;
                // t/SphereDuration can go past 1 on the last frame, but Mathf.Lerp clamps it, so
                // the scale stops at 50 (radius 25, matching FreezeRadius). For example, at t =
                // 0.5 the scale is 25.
                float scale = Mathf.Lerp(0f, SphereMaxScale, t / SphereDuration);
                sphere.transform.localScale = new Vector3(scale, scale, scale);
                yield return null;
            }
            UnityEngine.Object.Destroy(sphere);
        }
    }

    public class ZaWarudoSpellData : SpellDataBase
    {
        public override SpellType SpellType => default(SpellType);
        public override string Name          => "Za Warudo";
        public override float  Cooldown      => 30f;
        public override Color  GlowColor     => new Color(1f, 0.85f, 0f);
        public override bool   CanSpawnInTeamChest => false;

        protected override string ResourcePrefix => "ZaWarudo.Resources";
        protected override string MainPngName       => "ZaWarudo_Main.png";
        protected override string EmissionPngName   => "ZaWarudo_Emission.png";

        public override string[] SubNames => new[] { "za warudo", "the world", "za warldo", "zah waldo" };

        // No logic prefab: returns a completed task holding null.
        public override System.Threading.Tasks.Task<SpellLogic> GetLogicPrefab()
            => System.Threading.Tasks.Task.FromResult<SpellLogic>(null);
    }

    [BepInPlugin("ZaWarudoMod", "Za Warudo", "1.0.0")]
    [BepInProcess("MageArena.exe")]
    [BepInDependency("com.magearena.modsync", BepInDependency.DependencyFlags.HardDependency)]
    public class ZaWarudoPlugin : ModPluginBase
    {
        /// <summary>
        /// This static field is separate from ModPluginBase.ModSyncPolicy; both hold "all".
        /// </summary>
        public static string modsync = "all";
        protected override void OnPluginAwake()
        {
            BlackMagicManager.RegisterSpell(this, typeof(ZaWarudoSpellData), typeof(ZaWarudoSpellLogic));

            new Harmony("ZaWarudoMod.Patches").PatchAll();
        }


        // F6 spawns the spell in front of the first PlayerMovement found in
        // the scene.
        private void Update()
        {
            if (!Input.GetKeyDown(KeyCode.F6)) return;

            // Server/host only.
            IReadOnlyList<FishNet.Managing.NetworkManager> networkManagers = FishNet.Managing.NetworkManager.Instances;
            FishNet.Managing.NetworkManager networkManager = (networkManagers != null && networkManagers.Count > 0) ? networkManagers[0] : null;
            // Only the first NetworkManager instance is checked. Clients, and the case with no
            // manager at all, return here.
            if (networkManager == null || (!networkManager.IsServerStarted && !networkManager.IsHostStarted))
                return;

            // This takes whichever PlayerMovement Unity finds first, which may not be the local
            // host's player.
            PlayerMovement caster = FindFirstObjectByType<PlayerMovement>();
            if (caster == null)
                return;

            // Spawns 2 units ahead of the player and 1 unit up, facing the way the player faces.
            Vector3 spawnPos = caster.transform.position
                             + caster.transform.forward * 2f
                             + Vector3.up * 1f;
            Quaternion spawnRot = Quaternion.LookRotation(caster.transform.forward, Vector3.up);

            BlackMagicManager.SpawnSpell<ZaWarudoSpellLogic>(spawnPos, spawnRot);
        }
    }

}
