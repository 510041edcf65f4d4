using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BlackMagicAPI.Enums;
using BlackMagicAPI.Helpers;
using BlackMagicAPI.Modules.Spells;
using HarmonyLib;
using UnityEngine;

// =============================================================================
// ModFramework.cs — reusable BepInEx + BlackMagicAPI helpers.
//
// Provides:
//   ModPluginBase    — abstract BepInEx.BaseUnityPlugin base. Handles logger
//                      wiring and exposes a static FrameworkContext so any class
//                      can reach the logger and host plugin without plumbing.
//   SpellDataBase    — abstract BlackMagicAPI.SpellData with 2D-icon loading from
//                      either disk (preferred) or an embedded resource.
//   SpellLogicBase   — abstract SpellLogic with helpers: TryRaycastFrom() for
//                      aim-based spells and PlaySpatialSoundAtPosition() /
//                      LoadAndPlaySound() for positional audio.
// =============================================================================

namespace ModFramework
{
    // -------------------------------------------------------------------------
    // FrameworkContext — set by ModPluginBase on Awake so static helpers
    // can emit through BepInEx without each call site holding a reference.
    // -------------------------------------------------------------------------
    public static class FrameworkContext
    {
        public static ManualLogSource Log { get; internal set; }
        public static BaseUnityPlugin Host { get; internal set; }
    }

    // -------------------------------------------------------------------------
    // ModPluginBase — framework behavior shared by all plugins.
    // -------------------------------------------------------------------------
    public abstract class ModPluginBase : BaseUnityPlugin
    {
        // Publish the ModSync policy.
        public static string ModSyncPolicy { get; protected set; } = "all";

        /// <summary>
        /// Runs inside Awake after FrameworkContext is set. Subclasses put spell registration and
        /// Harmony patching here.
        /// </summary>
        protected abstract void OnPluginAwake();

        protected void Awake()
        {
            // Both are published before OnPluginAwake runs, so registration code and patches can
            // already use FrameworkContext.
            FrameworkContext.Log  = Logger;
            FrameworkContext.Host = this;

            // The plugin's hard [BepInDependency] on ModSync means BepInEx only
            // loads this mod when ModSync is present.
            Logger.LogInfo("ModSync found! Initializing mod...");

            OnPluginAwake();

            Logger.LogInfo($"Plugin {Info.Metadata.GUID} is loaded!");
        }
    }

    // -------------------------------------------------------------------------
    // SpellDataBase — loose-on-disk textures are authoritative, with embedded
    // resources as a fallback.
    // -------------------------------------------------------------------------
    public abstract class SpellDataBase : SpellData
    {
        // Prefix for embedded-resource lookups, e.g. "MyMod.Resources".
        protected abstract string ResourcePrefix { get; }

        // ---- SpellData defaults (override in subclass for anything custom) ----
        public override SpellType SpellType          => default(SpellType);
        public override string    Name               => GetType().Name;
        public override float     Cooldown           => 25f;
        public override Color     GlowColor          => Color.white;
        public override bool      CanSpawnInTeamChest => false;

        // Filenames the loose-on-disk lookup uses.
        protected virtual string MainPngName      => ShortId + "_Main.png";
        protected virtual string EmissionPngName  => ShortId + "_Emission.png";

        // ShortId is the class name minus a trailing "Data".
        protected virtual string ShortId
        {
            get
            {
                string n = GetType().Name;
                // For example, "ZaWarudoData" becomes "ZaWarudo". A name that is exactly "Data"
                // becomes an empty string.
                return n.EndsWith("Data") ? n.Substring(0, n.Length - 4) : n;
            }
        }

        public override Texture2D GetMainTexture()
            => LoadTextureFlexible(MainPngName, ResourcePrefix + "." + ShortId + "Main.png");

        public override Texture2D GetEmissionTexture()
            => LoadTextureFlexible(EmissionPngName, ResourcePrefix + "." + ShortId + "Emission.png");

        protected Texture2D LoadTextureFlexible(string diskFileName, string embeddedResourceFullName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Location is the folder of the DLL that contains this framework code, which is the
            // same folder the mod's own DLL sits in here.
            string dir  = Path.GetDirectoryName(asm.Location) ?? string.Empty;
            string path = Path.Combine(dir, diskFileName);

            // Disk takes priority: a loose PNG next to the DLL overrides the embedded copy.
            Texture2D tex = BlackMagicAPI.Helpers.Utils.LoadTextureFromDisk(path);
            if (tex == null)
            {
                FrameworkContext.Log?.LogWarning($"[{ShortId}] Texture '{diskFileName}' not found on disk - trying embedded '{embeddedResourceFullName}'.");
                tex = BlackMagicAPI.Helpers.Utils.LoadTextureFromResources(asm, embeddedResourceFullName);
            }
            if (tex == null)
            {
                FrameworkContext.Log?.LogWarning($"[{ShortId}] No texture found - using 1x1 fallback.");
                // This always returns a non-null texture, so callers never get null even when both
                // sources are missing.
                tex = new Texture2D(1, 1);
            }
            return tex;
        }
    }

    // -------------------------------------------------------------------------
    // SpellLogicBase — helpers for subclasses:
    //   * TryRaycastFrom()              : hit-scan from the spell spawn position.
    //   * PlaySpatialSoundAtPosition()  : one-shot 3D AudioSource at a world position.
    // -------------------------------------------------------------------------
    public abstract class SpellLogicBase : SpellLogic
    {
        // ------------------------------------------------------------------
        // TryRaycastFrom — hit-scan along `direction`. Starts at spawnPos, or,
        // when spawnPos is zero, at the caster's position raised by eyeOffset.
        // ------------------------------------------------------------------
        protected bool TryRaycastFrom(GameObject casterObj, Vector3 spawnPos, Vector3 direction,
                                      out RaycastHit hit, float maxDistance = 100f, float eyeOffset = 1.5f)
        {
            // As in CastSpell, a zero spawnPos means "unset". The fallback origin is raised to
            // roughly eye height.
            Vector3 origin = (spawnPos != Vector3.zero) ? spawnPos : casterObj.transform.position + Vector3.up * eyeOffset;
            // No layer mask is passed, so this uses the default raycast layers and can hit the
            // caster's own collider.
            return Physics.Raycast(origin, direction, out hit, maxDistance);
        }

        // ------------------------------------------------------------------
        // PlaySpatialSoundAtPosition — spawns a throw-away GameObject at
        // `position`, adds a fully 3D AudioSource, plays `clip` once at
        // volume 1, and destroys the host after the clip finishes.
        // ------------------------------------------------------------------
        protected static void PlaySpatialSoundAtPosition(Vector3 position, AudioClip clip)
        {
            if (clip == null) return;
            var host = new GameObject("ModFrameworkAudio");
            host.transform.position = position;
            AudioSource src = host.AddComponent<AudioSource>();
            src.clip               = clip;
            src.volume             = 1.0f;
            src.spatialBlend       = 1.0f;
            // With linear rolloff the volume is full within 5 units and fades to silent at 350
            // units.
            src.rolloffMode        = AudioRolloffMode.Linear;
            src.minDistance        = 5f;
            src.maxDistance        = 350f;
            src.Play();
            // The object is destroyed 0.1 s after the clip length so the tail is not cut off. The
            // clip's pitch is left at its default.
            UnityEngine.Object.Destroy(host, clip.length + 0.1f);
        }

        // ------------------------------------------------------------------
        // StartRoutine — starts a coroutine on the plugin host set in
        // ModPluginBase.Awake.
        // ------------------------------------------------------------------
        protected static Coroutine StartRoutine(IEnumerator routine)
            => FrameworkContext.Host?.StartCoroutine(routine);

        // ------------------------------------------------------------------
        // LoadAndPlaySound — runs the optional load routine, then plays the
        // clip returned by the getter at `position`. Run via StartRoutine.
        // ------------------------------------------------------------------
        protected static IEnumerator LoadAndPlaySound(Vector3 position,
            Func<IEnumerator> loadRoutine, Func<AudioClip> getLoadedClip)
        {
            // Yielding the inner IEnumerator makes Unity run it as a nested coroutine and wait
            // until it finishes before reading the clip.
            if (loadRoutine != null) yield return loadRoutine();
            AudioClip clip = getLoadedClip?.Invoke();
            PlaySpatialSoundAtPosition(position, clip);
        }
    }
}
