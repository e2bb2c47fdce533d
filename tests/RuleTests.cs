/*
 * Tests the pricing parts without a game session: RewardSettings parsing and its fallbacks,
 * PhotoRewardCalculator's per-monster appraisals and shared multiplier, and PayoutLedger, which
 * pays only gains over what each id was already paid once a spawn succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Quaroren.LethalSnapRewards.Tests
{
    public class RewardSettingsTests
    {
        /// <summary>
        /// A null list drops the warnings, because the ?. skips the Add.
        /// </summary>
        private static RewardSettings Parse(string config, List<string> warnings = null)
            => RewardSettings.Parse(config, warning => warnings?.Add(warning));

        [Fact]
        public void ShippedDefaultsParseWithoutWarning()
        {
            var warnings = new List<string>();
            var settings = Parse(Host.Defaults, warnings);
            Assert.Empty(warnings);
            Assert.Equal(100, settings.MonsterValue("Jester"));
            Assert.Equal(2.5m, settings.SpecialBonus(MonsterSpecialState.JesterPoppedOut));
        }

        [Fact]
        public void InvalidValuesWarnAndFallBack()
        {
            var warnings = new List<string>();
            // Six bad lines, each giving one warning and a fallback: multiplier 1, jester 100,
            // two-crew bonus 0.10, emotes on, health bonus 0.50 at 0, and the line with no key.
            var settings = Parse("[Monster]\nMultiplier = abc\nValues = jester:x\n[Players]\nCountTwoBonus = 0.5\nEmoteEnabled = yes\nbroken line\n[Health]\nThresholds = 10:0.2", warnings);
            Assert.Equal(1, settings.MonsterMultiplier);
            Assert.Equal(100, settings.MonsterValue("jester"));
            Assert.Equal(0.10m, settings.PlayerCountTwoBonus);
            Assert.True(settings.EmoteEnabled);
            Assert.Equal(0.50m, settings.HealthBonus(0));
            Assert.Equal(6, warnings.Count);
            Assert.Contains(warnings, warning => warning.StartsWith("Monster.Multiplier: 설정값이 잘못되어 기본값을 적용했습니다"));
        }

        [Fact]
        public void MonsterValuesMergeAliasAndDefault()
        {
            // Girl and Hailey share one price, names match trimmed and in any case, and unlisted
            // names take DefaultValue; the two ResolveMonsterPriceName calls cover keeping the
            // given name and falling back to the vanilla one.
            var settings = Parse("[Monster]\nValues = Girl:300\nDefaultValue = 7");
            Assert.Equal(300, settings.MonsterValue("Hailey"));
            Assert.Equal(150, settings.MonsterValue(" flowerman "));
            Assert.Equal(7, settings.MonsterValue("unknown thing"));
            Assert.Equal("SCP-096", settings.ResolveMonsterPriceName("SCP-096", "Shy guy"));
            Assert.Equal("Jester", settings.ResolveMonsterPriceName("Modded Clown", "Jester"));
        }

        [Fact]
        public void BandsPickTheirStepAndRejectBadLists()
        {
            // An empty config gives the built-in bands: 1.5 units adds 0.75 and past 5 nothing; 3
            // monsters add 0.20 and 10 add 0.30; 45 health adds 0.20, 80 nothing, and -5 takes the
            // top step of 0.50.
            var settings = Parse("");
            Assert.Equal(0.75m, settings.DistanceBonus(1.5));
            Assert.Equal(0, settings.DistanceBonus(5.1));
            Assert.Equal(0.20m, settings.MonsterCountBonus(3));
            Assert.Equal(0.30m, settings.MonsterCountBonus(10));
            Assert.Equal(0.20m, settings.HealthBonus(45));
            Assert.Equal(0, settings.HealthBonus(80));
            Assert.Equal(0.50m, settings.HealthBonus(-5));

            var warnings = new List<string>();
            // Both lists are rejected with one warning each and the built-in bands stay, so 1 unit
            // adds 1.00 and not the configured 0.2.
            settings = Parse("[Distance]\nBands = 1:0.2,2:0.5\n[MonsterCount]\nBands = 1:0.1\nMaximum = 50", warnings);
            Assert.Equal(2, warnings.Count);
            Assert.Equal(1.00m, settings.DistanceBonus(1));
            Assert.Equal(0.30m, settings.MonsterCountBonus(4));

            settings = Parse("[Distance]\nBands =\n[MonsterCount]\nEnabled = false");
            Assert.Equal(0, settings.DistanceBonus(0.5));
            Assert.Equal(0, settings.MonsterCountBonus(4));
        }

        [Fact]
        public void SpecialBonusesReadTheirKeys()
        {
            // The combined hoarding bug state reads the chasing key, not the carrying one;
            // GiantKiwiChasingPlayer counts only while GiantKiwiChasing is absent, and a state
            // with no key here gives 0.
            var settings = Parse("[Special]\nHoardingBugCarrying = 0.3\nHoardingBugChasing = 0.9\nGiantKiwiChasingPlayer = 2");
            Assert.Equal(0.9m, settings.SpecialBonus(MonsterSpecialState.HoardingBugCarryingAndChasing));
            Assert.Equal(2, settings.SpecialBonus(MonsterSpecialState.GiantKiwiChasing));
            Assert.Equal(0, settings.SpecialBonus(MonsterSpecialState.ManeaterTransforming));
            settings = Parse("[Special]\nGiantKiwiChasingPlayer = 2\nGiantKiwiChasing = 1");
            Assert.Equal(1, settings.SpecialBonus(MonsterSpecialState.GiantKiwiChasing));
        }
    }

    public class PhotoRewardCalculatorTests
    {
        private static readonly PhotoRewardCalculator Calculator = new(RewardSettings.Parse("", null));

        [Fact]
        public void MonsterValueTimesDistanceSpecialAndCommonBonuses()
        {
            // The Jester pays 100 × 2 × 3.5 (3.5 being 1 plus its popped-out bonus 2.5) times
            // 1.5972, truncated to 1118; id 2 pays once, 150 × 1.5972 = 239.58, so 239. Only crew
            // 10's health of 45 sets the health step, and the shooter (id 9) adds no emote.
            var reward = Calculator.Calculate(
                new[] { new MonsterCapture(1, "Jester", new CapturePosition(0, 0, 3), MonsterSpecialState.JesterPoppedOut), new MonsterCapture(2, "Flowerman", new CapturePosition(0, 0, 20)), new MonsterCapture(2, "Flowerman") },
                new[] { new PlayerCapture(10, 45, true, new CapturePosition(0, 0, 2)), new PlayerCapture(11, 100, false), new PlayerCapture(11, 10, false), new PlayerCapture(9, 1, true) },
                shooterId: 9);
            // common: count 2 → 0.10, health 45 → 0.20, two crew → 0.10, one emote → 0.10
            var common = 1.10m * 1.20m * 1.10m * 1.10m;
            Assert.Equal(common, reward.CommonMultiplier);
            Assert.Equal((int)decimal.Truncate(100 * 2m * 3.5m * common), reward.Appraisals[1]);
            Assert.Equal((int)decimal.Truncate(150 * common), reward.Appraisals[2]);
        }

        [Fact]
        public void ManeaterDormantAndBurrowedCases()
        {
            // Id 4 is a dormant Old Bird and a burrowed Leviathan, and neither gets an appraisal,
            // while the emerged Leviathan under id 5 pays; with no crew the health bonus is 0 and
            // the common factor 1.30, so the leaping adult's 240 pays 312.
            var reward = Calculator.Calculate(
                new[]
                {
                    new MonsterCapture(1, "Maneater", maneaterBabyScrapEaten: 5),
                    new MonsterCapture(2, "Maneater", specialState: MonsterSpecialState.ManeaterTransforming, isAdultManeater: true),
                    new MonsterCapture(3, "Maneater", isAdultManeater: true, specialState: MonsterSpecialState.ManeaterAdultLeaping),
                    new MonsterCapture(4, "Old Bird", isDormantOldBird: true),
                    new MonsterCapture(4, "Earth Leviathan", isBurrowedLeviathan: true),
                    new MonsterCapture(5, "Earth Leviathan"),
                },
                new PlayerCapture[0]);
            var common = 1.30m;
            Assert.Equal((int)(65 * common), reward.Appraisals[1]);
            Assert.Equal((int)(90 * common), reward.Appraisals[2]);
            Assert.Equal((int)(240 * common), reward.Appraisals[3]);
            Assert.False(reward.Appraisals.ContainsKey(4));
            Assert.Equal((int)(150 * common), reward.Appraisals[5]);
            Assert.Equal(0, reward.HealthBonus);
        }
    }

    /// <summary>
    /// An appraisal maps network ids to current values; a photo pays only what exceeds the value
    /// already paid for each id, and Complete records it only when the spawn succeeded.
    /// </summary>
    public class PayoutLedgerTests
    {
        private static Dictionary<ulong, int> Appraise(params (ulong id, int value)[] entries) => entries.ToDictionary(entry => entry.id, entry => entry.value);

        [Fact]
        public void PaysGainsOnlyOnceSpawned()
        {
            // 30 + 10 = 40 is paid; then id 1 rises to 50 for 20 more while id 2 falling to 5 adds
            // nothing, the failed spawn records nothing so the next photo again gains 20, and
            // after Reset the full 50 is owed.
            var ledger = new PayoutLedger();
            var first = ledger.Prepare(Appraise((1, 30), (2, 10)));
            Assert.Equal(40, first.Value);
            Assert.True(ledger.Complete(first, true));
            var second = ledger.Prepare(Appraise((1, 50), (2, 5)));
            Assert.Equal(20, second.Value);
            Assert.False(ledger.Complete(second, false));
            var third = ledger.Prepare(Appraise((1, 50)));
            Assert.Equal(20, third.Value);
            ledger.Complete(third, true);
            ledger.Reset();
            Assert.Equal(50, ledger.Prepare(Appraise((1, 50))).Value);
        }

        [Fact]
        public void OnePendingPhotoAtATime()
        {
            // While a photo is pending a second Prepare throws; Complete rejects null and a photo
            // that is already completed.
            var ledger = new PayoutLedger();
            var pending = ledger.Prepare(Appraise((1, 30)));
            Assert.Throws<System.InvalidOperationException>(() => ledger.Prepare(Appraise((2, 5))));
            Assert.False(ledger.Complete(null, true));
            Assert.True(ledger.Complete(pending, true));
            Assert.False(ledger.Complete(pending, true));
        }
    }
}
