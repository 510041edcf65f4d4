// Stand-in for the game's TaleWorlds.InputSystem assembly: the host puts the keys pressed for the
// current tick in PressedThisTick and clears it after the tick. Not the game's code.
using System.Collections.Generic;

namespace TaleWorlds.InputSystem
{
    // Keyboard scan codes.
    public enum InputKey
    {
        Escape = 1, Q = 16, W, E, R, T, Y, U, I, O, P,
        A = 30, S, D, F, G, H, J, K, L, Z = 44, X, C, V, B, N, M
    }

    public static class Input
    {
        public static readonly HashSet<InputKey> PressedThisTick = new HashSet<InputKey>();

        public static bool IsKeyPressed(InputKey key) => PressedThisTick.Contains(key);
    }
}
