// Stand-in for FishNet's network manager, whose instances and started state the host sets, and for
// the classes of the game MageArena that the spell plug-in calls: the player, the shadow wizard and
// the page. Not FishNet's or the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager
    {
        public static readonly List<NetworkManager> Instances = new List<NetworkManager>();

        public bool IsServerStarted { get; set; }
        public bool IsHostStarted { get; set; }
    }
}

public class PlayerMovement : MonoBehaviour
{
    // The damage that the forming ice deals.
    public const float IceBoxDamage = 10f;

    public float playerHealth = 100f;
    // The level of the ice box that holds the player; 0 when free.
    public int iceBoxLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NonRpcDamagePlayer(float dmg) => playerHealth -= dmg;

    public void CallSummonIceBox(int level, GameObject iceOwner)
    {
        iceBoxLevel = level;
        NonRpcDamagePlayer(IceBoxDamage);
    }
}

public class ShadowWizardAI : MonoBehaviour
{
    public int iceBoxLevel;

    public void CallSummonIceBox(int level) => iceBoxLevel = level;
}

public class PageController : MonoBehaviour { }
