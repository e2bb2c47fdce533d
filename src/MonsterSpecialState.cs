/*
 * Defines a fixed set of named monster states with explicit integer values; None is zero, so it is
 * the default for any unset field of this type.
 */
namespace Quaroren.LethalSnapRewards
{
    public enum MonsterSpecialState
    {
        None = 0,
        JesterPoppedOut = 1,
        ForestKeeperEating = 2,
        GiantKiwiChasing = 3,
        EyelessDogLunging = 4,
        HoardingBugCarrying = 5,
        HoardingBugChasing = 6,
        /// <summary>
        /// The combined case has its own value rather than being a bitwise mix of the two entries
        /// above, since the enum has no Flags attribute.
        /// </summary>
        HoardingBugCarryingAndChasing = 7,
        NutcrackerInspecting = 8,
        NutcrackerEngaging = 9,
        SnareFleaClinging = 10,
        ManeaterBabyHeld = 11,
        ManeaterTransforming = 12,
        ManeaterAdultLeaping = 13,
        BunkerSpiderWaitingOnWall = 14,
        BunkerSpiderWrappingBody = 15,
        CoilHeadStunned = 16,
        CoilHeadOnCooldown = 17,
        ButlerKnifeDrawn = 18,
        TulipSnakeLiftingPlayer = 19,
        KidnapperFoxDraggingPlayer = 20,
        FeioparDroppingToAttack = 21,
        CadaverBloomBursting = 22,
        MaskedInfectingPlayer = 23,
        GhostGirlChasingShooter = 24,
        BrackenCarryingPlayer = 25,
        BrackenExecutingAtNest = 26,
        LockerChasing = 27,
        /// <summary>
        /// The highest value is 28, and explicit numbers keep each existing value fixed when
        /// entries are added or reordered.
        /// </summary>
        ShyGuyChasing = 28
    }
}
