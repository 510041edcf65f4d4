/*
 * Settings that Newtonsoft.Json reads from config.json: how long the stop lasts and its cooldown
 * in mission seconds, the toggle key, and switches for the sphere and sound effects.
 */
using Newtonsoft.Json;
using TaleWorlds.InputSystem;

namespace ZaWarudo
{
    public class Config
    {
        [JsonProperty("duration")]
        public float duration { get; set; }

        [JsonProperty("cooldown")]
        public float cooldown { get; set; }

        [JsonProperty("hotkey")]
        public InputKey hotkey { get; set; }

        [JsonProperty("showSphereEffect")]
        public bool showSphereEffect { get; set; }

        [JsonProperty("playSoundEffect")]
        public bool playSoundEffect { get; set; }
    }
}
