// Stand-in for the game's TaleWorlds.DotNet assembly: the engine's tuning parameters, which the
// host may set. Not the game's code.
using System.Collections.Generic;
using TaleWorlds.Core;

namespace TaleWorlds.DotNet
{
    public class ManagedParameters
    {
        public static ManagedParameters Instance { get; } = new ManagedParameters();
        public Dictionary<ManagedParametersEnum, float> Values { get; } = new Dictionary<ManagedParametersEnum, float>();

        public float GetManagedParameter(ManagedParametersEnum parameter)
            => Values.TryGetValue(parameter, out float value) ? value : 0f;
    }
}
