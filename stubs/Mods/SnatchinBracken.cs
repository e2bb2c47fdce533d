// Stand-in for the SnatchinBracken mod: its shared data with the players each Bracken drags and
// the distance from the favourite spot at which it executes them.
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;

namespace SnatchinBracken
{
    [BepInPlugin("Ovchinikov.SnatchinBracken.Main", "SnatchinBracken", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
    }
}

namespace SnatchinBracken.Patches.data
{
    public sealed class SharedData
    {
        public static SharedData Instance { get; } = new();
        public Dictionary<FlowermanAI, PlayerControllerB> BindedDrags { get; } = new();
        public float DistanceFromFavorite { get; set; } = 5;
    }
}
