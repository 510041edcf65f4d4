// Stand-in for BlackMagicAPI, the game's spell-modding library: the spell data and logic base
// classes, the registry of spells, which keeps each registration and spawns a registered spell, and
// texture loading that sizes a texture from its PNG header. Not BlackMagicAPI's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using BlackMagicAPI.Enums;
using BlackMagicAPI.Modules.Spells;
using UnityEngine;

namespace BlackMagicAPI.Enums
{
    public enum SpellType { Page }
}

namespace BlackMagicAPI.Modules.Spells
{
    public abstract class SpellData
    {
        public abstract SpellType SpellType { get; }
        public abstract string Name { get; }
        public abstract float Cooldown { get; }
        public abstract Color GlowColor { get; }
        public abstract bool CanSpawnInTeamChest { get; }
        public virtual string[] SubNames => new string[0];

        public abstract Texture2D GetMainTexture();
        public abstract Texture2D GetEmissionTexture();
        public abstract Task<SpellLogic> GetLogicPrefab();
    }

    public abstract class SpellLogic : MonoBehaviour
    {
        public abstract void CastSpell(GameObject casterObj, PageController page, Vector3 spawnPos, Vector3 direction, int level);
    }
}

namespace BlackMagicAPI.Managers
{
    public static class BlackMagicManager
    {
        public static readonly List<(BaseUnityPlugin Plugin, Type DataType, Type LogicType)> Spells = new List<(BaseUnityPlugin, Type, Type)>();

        public static void RegisterSpell(BaseUnityPlugin plugin, Type spellDataType, Type spellLogicType)
            => Spells.Add((plugin, spellDataType, spellLogicType));

        // Makes the spell's logic at the position, from the data's logic prefab or else a new object
        // with the registered logic, and casts it there in the rotation's direction.
        public static void SpawnSpell<T>(Vector3 position, Quaternion rotation) where T : SpellLogic
        {
            var spell = Spells.First(s => s.LogicType == typeof(T));
            var data = (SpellData)Activator.CreateInstance(spell.DataType);
            SpellLogic logic = data.GetLogicPrefab().Result ?? (SpellLogic)new GameObject(data.Name).AddComponent(spell.LogicType);
            logic.transform.position = position;
            logic.CastSpell(logic.gameObject, null, position, rotation.forward, 1);
        }
    }
}

namespace BlackMagicAPI.Helpers
{
    public static class Utils
    {
        public static Texture2D LoadTextureFromDisk(string filePath)
            => File.Exists(filePath) ? FromPng(File.ReadAllBytes(filePath)) : null;

        public static Texture2D LoadTextureFromResources(Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                return FromPng(bytes.ToArray());
            }
        }

        // Null unless the bytes start with a PNG signature and header.
        private static Texture2D FromPng(byte[] png)
            => png.Length >= 24 && png[1] == 'P' && png[2] == 'N' && png[3] == 'G'
                ? new Texture2D(BigEndian(png, 16), BigEndian(png, 20)) : null;

        private static int BigEndian(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
    }
}
