/*
 * Scores a photo. Calculate first folds the pictured players, minus the shooter and any repeated
 * ids, into a lowest-HP, head-count and emote tally. It then appraises each distinct pictured
 * monster from RewardSettings values, adjusting for maneater state, scrap eaten, burrowing,
 * nearest-teammate distance and special state. Monsters that end at zero or below are dropped, and
 * the number that remain sets the monster-count bonus. A common multiplier built from that bonus
 * and the three player bonuses scales every appraisal, which is truncated to an int and returned
 * in a PhotoReward with the bonus parts; the calculator keeps only its settings between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Quaroren.LethalSnapRewards
{
    public struct CapturePosition
    {
        private readonly double x;
        private readonly double y;
        private readonly double z;

        public CapturePosition(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Returns the squared Euclidean distance so the nearest-teammate search can compare
        /// without a square root; e.g. (0,0,0) to (3,4,0) gives 25.
        /// </summary>
        internal double SquaredDistanceTo(CapturePosition other)
        {
            var dx = x - other.x;
            var dy = y - other.y;
            var dz = z - other.z;
            return dx * dx + dy * dy + dz * dz;
        }
    }

    public sealed class MonsterCapture
    {
        public readonly ulong EntityId;
        public readonly string MonsterName;
        public readonly bool IsDormantOldBird;
        /// <summary>
        /// Null when the capture carries no position; such a monster gets no distance bonus.
        /// </summary>
        public readonly CapturePosition? Position;
        public readonly MonsterSpecialState SpecialState;
        public readonly int ManeaterBabyScrapEaten;
        public readonly bool IsAdultManeater;
        public readonly bool IsBurrowedLeviathan;

        public MonsterCapture(
            ulong entityId,
            string monsterName,
            CapturePosition? position = null,
            MonsterSpecialState specialState = MonsterSpecialState.None,
            bool isDormantOldBird = false,
            int maneaterBabyScrapEaten = 0,
            bool isAdultManeater = false,
            bool isBurrowedLeviathan = false)
        {
            EntityId = entityId;
            MonsterName = monsterName;
            Position = position;
            SpecialState = specialState;
            IsDormantOldBird = isDormantOldBird;
            ManeaterBabyScrapEaten = maneaterBabyScrapEaten;
            IsAdultManeater = isAdultManeater;
            IsBurrowedLeviathan = isBurrowedLeviathan;
        }
    }

    public sealed class PlayerCapture
    {
        public readonly ulong PlayerId;
        public readonly int HitPoints;
        public readonly bool HasSpecialEmote;
        public readonly CapturePosition? Position;

        public PlayerCapture(
            ulong playerId,
            int hitPoints,
            bool hasSpecialEmote,
            CapturePosition? position = null)
        {
            PlayerId = playerId;
            HitPoints = hitPoints;
            HasSpecialEmote = hasSpecialEmote;
            Position = position;
        }
    }

    public sealed class PhotoReward
    {
        public readonly IReadOnlyDictionary<ulong, int> Appraisals;
        public readonly decimal HealthBonus;
        public readonly decimal PlayerCountBonus;
        public readonly decimal EmoteBonus;
        public readonly decimal MonsterCountBonus;
        public readonly decimal CommonMultiplier;

        internal PhotoReward(
            Dictionary<ulong, int> appraisals,
            decimal healthBonus,
            decimal playerCountBonus,
            decimal emoteBonus,
            decimal monsterCountBonus,
            decimal commonMultiplier)
        {
            // ReadOnlyDictionary wraps rather than copies the given dictionary; Calculate builds a
            // fresh one per call and keeps no reference to it.
            Appraisals = new ReadOnlyDictionary<ulong, int>(appraisals);
            HealthBonus = healthBonus;
            PlayerCountBonus = playerCountBonus;
            EmoteBonus = emoteBonus;
            MonsterCountBonus = monsterCountBonus;
            CommonMultiplier = commonMultiplier;
        }
    }

    public sealed class PhotoRewardCalculator
    {
        private readonly RewardSettings settings;

        /// <summary>
        /// Settings are required because every bonus and monster value in Calculate is read from
        /// them.
        /// </summary>
        public PhotoRewardCalculator(RewardSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            this.settings = settings;
        }

        /// <summary>
        /// shooterId, when given, is left out of the teammate tally, so the photographer's own HP,
        /// emote and position do not count.
        /// </summary>
        public PhotoReward Calculate(
            IEnumerable<MonsterCapture> monsters,
            IEnumerable<PlayerCapture> players,
            ulong? shooterId = null)
        {
            var teammateIds = new HashSet<ulong>();
            var teammatePositions = new List<CapturePosition>();
            // Starts at 100, so teammates above 100 HP are looked up as 100; the value is only
            // used when at least one teammate was counted.
            var minimumHp = 100;
            var emoteCount = 0;
            foreach (var player in players)
            {
                // Skips the shooter and any repeated PlayerId; HashSet.Add returns false for a
                // repeat, so only a player's first entry counts. A null shooterId never equals a
                // real id.
                if (player.PlayerId == shooterId || !teammateIds.Add(player.PlayerId))
                {
                    continue;
                }

                if (player.Position != null)
                {
                    teammatePositions.Add(player.Position.Value);
                }

                minimumHp = Math.Min(minimumHp, player.HitPoints);
                if (player.HasSpecialEmote)
                {
                    emoteCount++;
                }
            }

            // With no counted teammates minimumHp would still be 100, so the bonus is forced to 0
            // instead.
            var healthBonus = settings.HealthEnabled && teammateIds.Count > 0 ? settings.HealthBonus(minimumHp) : 0;
            var playerCount = 0m;
            if (settings.PlayerCountEnabled && teammateIds.Count >= 2)
            {
                // Exactly two teammates take the two-player bonus; three or more share the
                // three-player bonus, and zero or one get none.
                playerCount = teammateIds.Count == 2 ? settings.PlayerCountTwoBonus : settings.PlayerCountThreeBonus;
            }

            var emote = 0m;
            if (settings.EmoteEnabled)
            {
                // Emote counts above three use the three-emote bonus; zero leaves emote at 0.
                switch (Math.Min(3, emoteCount))
                {
                    case 1: emote = settings.EmoteOneBonus; break;
                    case 2: emote = settings.EmoteTwoBonus; break;
                    case 3: emote = settings.EmoteThreeBonus; break;
                }
            }

            var appraisals = new Dictionary<ulong, decimal>();
            foreach (var monster in monsters)
            {
                // Dormant old birds are never scored. A repeated EntityId is skipped only if its
                // first copy made it into appraisals; an id dropped below for a non-positive value
                // is evaluated again if it reappears.
                if (monster.IsDormantOldBird || appraisals.ContainsKey(monster.EntityId))
                {
                    continue;
                }

                // Value precedence is transforming maneater, then adult maneater, then the name's
                // value plus the eaten-scrap term.
                var transforming =
                    monster.SpecialState == MonsterSpecialState.ManeaterTransforming;
                // The name's value is the base for every branch but the two maneater overrides,
                // and the scrap term applies to any other monster; e.g. base 20 with 5 scrap
                // eaten, a cap of 3 and 15 per scrap gives 20 + 3 × 15 = 65. Negative scrap counts
                // count as 0.
                var monsterValue = settings.MonsterValue(monster.MonsterName);
                if (transforming)
                {
                    monsterValue = settings.ManeaterTransformingValue;
                }
                else if (monster.IsAdultManeater)
                {
                    monsterValue = settings.ManeaterAdultValue;
                }
                else
                {
                    // Vanilla baby maneaters hold at most three scrap items.
                    monsterValue += Math.Min(
                        settings.ManeaterMaxScrapStacks,
                        Math.Max(0, monster.ManeaterBabyScrapEaten))
                        * settings.ManeaterScrapValue;
                }

                // Score exposed bodies normally, but award no hidden body.
                if (monster.IsBurrowedLeviathan)
                {
                    // Zeroing here lets the non-positive check below drop the monster, so it also
                    // stays out of the monster count.
                    monsterValue = 0;
                }

                // With a multiplier of 0, every monster is dropped by the check below.
                var beforeMultiplier = monsterValue * settings.MonsterMultiplier;
                // A skipped monster gets no entry, so it adds nothing to appraisals.Count, which
                // drives the monster-count bonus.
                if (beforeMultiplier <= 0)
                {
                    continue;
                }

                // Distance and special bonuses compound: base 100, multiplier 1, distance 0.5 and
                // special 2.5 give 100 × 1.5 × 3.5 = 525.
                var distance = DistanceBonus(monster.Position, teammatePositions);
                var special = settings.SpecialBonus(monster.SpecialState);
                appraisals.Add(
                    monster.EntityId,
                    beforeMultiplier * (1 + distance) * (1 + special));
            }

            // Counts only monsters that received a positive appraisal.
            var monsterCount = settings.MonsterCountBonus(appraisals.Count);
            // The four bonuses multiply rather than add; e.g. 0.1, 0.25, 0.1 and 0 give 1.1 × 1.25
            // × 1.1 × 1 = 1.5125.
            var commonMultiplier = (1 + monsterCount) * (1 + healthBonus) * (1 + playerCount)
                                   * (1 + emote);
            var final = new Dictionary<ulong, int>();
            foreach (var appraisal in appraisals)
            {
                // Truncation drops the fraction toward zero, so the 525 appraisal above times
                // 1.5125 = 794.0625 becomes 794.
                final.Add(appraisal.Key, (int)decimal.Truncate(appraisal.Value * commonMultiplier));
            }

            return new PhotoReward(
                final,
                healthBonus,
                playerCount,
                emote,
                monsterCount,
                commonMultiplier);
        }

        private decimal DistanceBonus(
            CapturePosition? monster,
            List<CapturePosition> players)
        {
            // A monster without a position gets no distance bonus.
            if (monster == null)
            {
                return 0;
            }

            // Stays infinite when no teammate had a position, which makes the result 0 below.
            var shortest = double.PositiveInfinity;
            foreach (var player in players)
            {
                var distance = monster.Value.SquaredDistanceTo(player);
                if (distance < shortest)
                {
                    shortest = distance;
                }
            }

            // Only the winning squared distance is rooted, then mapped to a bonus by
            // RewardSettings.DistanceBonus.
            return double.IsPositiveInfinity(shortest)
                ? 0
                : settings.DistanceBonus(Math.Sqrt(shortest));
        }
    }
}
