// Stand-in for the game's TaleWorlds.Core assembly: the game state, characters, their equipment
// and weapons. Not the game's code.
using System;
using System.Collections.Generic;

namespace TaleWorlds.Core
{
    public class Game
    {
        public enum State { Initializing, Running, Destroyed }

        public static Game Current { get; set; }
        public State CurrentState { get; set; } = State.Running;
    }

    public class BasicCharacterObject
    {
        public Equipment Equipment { get; } = new Equipment();
    }

    public class Equipment
    {
        private readonly EquipmentElement[] slots = new EquipmentElement[12];

        public EquipmentElement this[int index] { get => slots[index]; set => slots[index] = value; }
    }

    public struct EquipmentElement
    {
        public ItemObject Item;

        public EquipmentElement(ItemObject item) { Item = item; }
    }

    public class ItemObject
    {
        public WeaponComponent WeaponComponent { get; set; }
    }

    public class WeaponComponent
    {
        public List<WeaponComponentData> Weapons { get; } = new List<WeaponComponentData>();
    }

    [Flags]
    public enum WeaponFlags : ulong { MeleeWeapon = 1, RangedWeapon = 2 }

    public class WeaponComponentData
    {
        public int MissileSpeed { get; set; }
        public int MissileDamage { get; set; }
        public WeaponFlags WeaponFlags { get; set; }
    }

    public struct MissionWeapon
    {
        public List<WeaponComponentData> Weapons;

        public MissionWeapon(params WeaponComponentData[] weapons) { Weapons = new List<WeaponComponentData>(weapons); }
    }

    public static class Extensions
    {
        private static readonly Random random = new Random();

        public static T GetRandomElement<T>(this IReadOnlyList<T> list)
            => list.Count == 0 ? default : list[random.Next(list.Count)];
    }
}
