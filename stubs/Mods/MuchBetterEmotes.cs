// Stand-in for the MuchBetterEmotes mod 1.0.0: a rig on each emoting crew member that holds the
// current emote id, and the ids of its special emotes.
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace MuchBetterEmotes
{
    [BepInPlugin("com.seeya.muchbetteremotes", "MuchBetterEmotes", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
    }

    public sealed class EmoteRig : MonoBehaviour
    {
        public int Current { get; set; }

        public static EmoteRig Of(PlayerControllerB player) => player.GetComponent<EmoteRig>();
    }

    public static class EmoteDefs
    {
        public const int MiddleFinger = 3, Clap = 4, Shy = 5, Griddy = 6, Twerk = 7, Salute = 8, Prisyadka = 9, Sign = 10,
            ThumbsUp = 11, Wave = 12, SixSeven = 13, DoubleMiddleFinger = 14, DoubleClap = 15, SignShown = 16;
    }
}
