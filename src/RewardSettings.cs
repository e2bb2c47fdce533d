/*
 * Builds reward tuning from INI-style text and answers the lookups the photo calculator makes.
 * Parse flattens the text into case-insensitive "Section.Key" strings, then a nested reader turns
 * each key into a flag, bounded number or list, falling back to a built-in default and reporting
 * through the warn callback when a present value is malformed or out of range. Monster values
 * start from two built-in name lists with the config's list laid over them; the health, distance
 * and monster-count tables are sorted maps walked in key order. The private constructor and
 * private setters leave Parse as the only way to fill an instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Quaroren.LethalSnapRewards
{
    public sealed class RewardSettings
    {
        /// <summary>
        /// Built-in name:value pairs; the config's Monster.Values list overrides single names
        /// rather than replacing the whole table.
        /// </summary>
        private const string MonsterDefaults = "flowerman:150,crawler:90,hoarding bug:10,centipede:20,bunker spider:60,puffer:10,jester:100,blob:5,girl:200,spring:50,nutcracker:80,masked:60,mouthdog:60,earth leviathan:150,forestgiant:60,baboon hawk:15,red locust bees:5,docile locust bees:0,manticoil:0,butler:20,butler bees:5,maneater:20,cavedweller:20,clay surgeon:100,tulip snake:5,old bird:100,bush wolf:40,giantkiwi:40,feiopar:30,backwater gunkfish:5,cadaver bloom:50,cadaver growth:0,peeper:2,locker:70,fiend:80";
        private const string ModMonsterDefaults =
            "elder:90,floating head:200,contaminatedcentipede:10,snatcher:110," +
            "skinned crawler:140,dirty disturbed masked:50,gold disturbed masked:90," +
            "dark spring:40,baboon duck:10,infected bunker spider:70,arachnohead:85," +
            "corpse crawler:25,lavastingray:15,assimilated employee:80,assimilated growth:0," +
            "blackwhiteconfetbees:5,honey stinger:25,smile:90,droopman:100,gilded jester:120," +
            "runninglasso:80,toy face jester:80,duck:30,anti coil-head:200,nutslayer:180," +
            "kamikaziebugs:25,shy guy:100,observer:70";
        /// <summary>
        /// Each pair is lowest-HP threshold : bonus; the list must include a 0 threshold or
        /// ParseHealth rejects it.
        /// </summary>
        private const string HealthDefaults = "0:0.50,20:0.35,30:0.25,40:0.20,50:0.15,60:0.10,70:0.05,80:0";
        /// <summary>
        /// Each pair is distance upper bound : bonus, and bonuses must not rise as the bound grows.
        /// </summary>
        private const string DistanceDefaults = "1:1.00,2:0.75,3:0.50,5:0.25";
        /// <summary>
        /// Each pair is minimum monster count : bonus; counts must be whole numbers of at least 2,
        /// and bonuses must not fall as the count grows.
        /// </summary>
        private const string MonsterCountDefaults = "2:0.10,3:0.20,4:0.30";

        /// <summary>
        /// Parse fills every listed special state; states with no entry, such as None, score 0 in
        /// SpecialBonus.
        /// </summary>
        private readonly Dictionary<MonsterSpecialState, decimal> specialRates =
            new Dictionary<MonsterSpecialState, decimal>();
        private Dictionary<string, decimal> monsters;
        private SortedDictionary<int, decimal> health;
        private SortedDictionary<decimal, decimal> distanceBands;
        private SortedDictionary<decimal, decimal> monsterCountBands;
        /// <summary>
        /// distanceMaximum caps each distance band's bonus and monsterCountMaximum caps the
        /// monster-count bonus; both are applied at lookup time.
        /// </summary>
        private decimal distanceMaximum;
        private decimal monsterCountMaximum;
        private bool monsterCountEnabled;
        private bool distanceEnabled;

        public decimal ManeaterAdultValue { get; private set; }
        public decimal ManeaterTransformingValue { get; private set; }
        public decimal ManeaterScrapValue { get; private set; }
        public int ManeaterMaxScrapStacks { get; private set; }
        public decimal MonsterMultiplier { get; private set; }
        public decimal DefaultMonsterValue { get; private set; }
        public bool HealthEnabled { get; private set; }
        public bool PlayerCountEnabled { get; private set; }
        public bool EmoteEnabled { get; private set; }
        public decimal PlayerCountTwoBonus { get; private set; }
        public decimal PlayerCountThreeBonus { get; private set; }
        public decimal EmoteOneBonus { get; private set; }
        public decimal EmoteTwoBonus { get; private set; }
        public decimal EmoteThreeBonus { get; private set; }

        private RewardSettings()
        {
        }

        /// <summary>
        /// config may be null, giving all defaults, and a null warn silences every warning. CR is
        /// removed before splitting on LF, so both line-ending styles work.
        /// </summary>
        public static RewardSettings Parse(string config, Action<string> warn)
        {
            var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var section = "";
            var lines = (config ?? "").Replace("\r", "").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                // Strips a leading byte-order mark so the first key of a file saved with one is
                // still recognised.
                var trimmed = lines[i].Trim().TrimStart('\uFEFF');
                // Blank lines and lines starting with # or ; are comments.
                if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';')
                {
                    continue;
                }

                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    // Section names are trimmed and prefixed to later keys; a key before any
                    // section becomes ".Key".
                    section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    continue;
                }

                var split = trimmed.IndexOf('=');
                // A missing '=' (-1) or an empty key before it (0) is reported with the config
                // line's 1-based index and skipped.
                if (split <= 0)
                {
                    if (warn != null)
                    {
                        warn("설정 " + (i + 1) + "행: 키 = 값 형식을 사용하세요.");
                    }

                    continue;
                }

                // Only the first '=' splits, so a value may itself contain '='.
                var key = section + "." + trimmed.Substring(0, split).Trim();
                if (raw.ContainsKey(key) && warn != null)
                {
                    warn(key + ": 중복 항목에서 마지막 값을 사용합니다.");
                }

                // A repeated key warns, and the last value wins.
                raw[key] = trimmed.Substring(split + 1).Trim();
            }

            var read = new ConfigReader(raw, warn);
            var settings = new RewardSettings();
            // Both built-in lists are joined into one case-insensitive table before user overrides
            // are applied.
            settings.monsters = ParseMonsters(MonsterDefaults + "," + ModMonsterDefaults);
            // An absent or empty Monster.Values yields an empty map and changes nothing; a
            // malformed list is rejected whole with one warning, leaving the built-in values.
            var parsed = ParseMonsters(read.Text("Monster.Values", ""));
            if (parsed == null)
            {
                read.Invalid("Monster.Values");
            }
            else
            {
                foreach (var pair in parsed)
                {
                    settings.monsters[pair.Key] = pair.Value;
                }
            }

            // An invalid health table warns and is replaced entirely by the defaults.
            settings.health = ParseHealth(read.Text("Health.Thresholds", HealthDefaults));
            if (settings.health == null)
            {
                read.Invalid("Health.Thresholds");
                settings.health = ParseHealth(HealthDefaults);
            }

            // Monster values accept 0 to int.MaxValue; a value outside a range warns and keeps the
            // fallback shown.
            settings.DefaultMonsterValue = read.Number("Monster.DefaultValue", 10, 0, int.MaxValue);
            settings.ManeaterAdultValue = read.Number("Monster.ManeaterAdultValue", 120, 0, int.MaxValue);
            settings.ManeaterTransformingValue =
                read.Number("Monster.ManeaterTransformingValue", 90, 0, int.MaxValue);
            settings.ManeaterScrapValue = read.Number("Monster.ManeaterScrapValue", 15, 0, int.MaxValue);
            // Bounded 0 to 3 and cast to int, which truncates toward zero, so 2.5 becomes 2.
            settings.ManeaterMaxScrapStacks = (int)read.Number("Monster.ManeaterMaxScrapStacks", 3, 0, 3);
            // Accepted from 0 to 100; 0 makes every monster's appraisal drop out in the
            // calculator.
            settings.MonsterMultiplier = read.Number("Monster.Multiplier", 1, 0, 100);
            settings.HealthEnabled = read.Flag("Health.Enabled", true);
            settings.PlayerCountEnabled = read.Flag("Players.CountEnabled", true);
            settings.EmoteEnabled = read.Flag("Players.EmoteEnabled", true);
            // Each player and emote bonus is limited to 0 to 0.20 by its range.
            settings.PlayerCountTwoBonus = read.Number("Players.CountTwoBonus", 0.10m, 0, 0.20m);
            settings.PlayerCountThreeBonus = read.Number("Players.CountThreeBonus", 0.20m, 0, 0.20m);
            settings.EmoteOneBonus = read.Number("Players.EmoteOneBonus", 0.10m, 0, 0.20m);
            settings.EmoteTwoBonus = read.Number("Players.EmoteTwoBonus", 0.15m, 0, 0.20m);
            settings.EmoteThreeBonus = read.Number("Players.EmoteThreeBonus", 0.20m, 0, 0.20m);
            settings.distanceBands = ReadBands(read, "Distance.Bands", false, DistanceDefaults);
            settings.monsterCountBands = ReadBands(read, "MonsterCount.Bands", true, MonsterCountDefaults);
            // The distance bonus cap is limited to 0 to 1.
            settings.distanceMaximum = read.Number("Distance.Maximum", 1, 0, 1);
            // The configured maximum is accepted up to 100 but never exceeds 0.30 after this Min.
            settings.monsterCountMaximum = Math.Min(0.30m, read.Number("MonsterCount.Maximum", 0.30m, 0, 100));
            settings.monsterCountEnabled = read.Flag("MonsterCount.Enabled", true);
            settings.distanceEnabled = read.Flag("Distance.Enabled", true);
            // Reads Special.GiantKiwiChasingPlayer only when it is present and
            // Special.GiantKiwiChasing is not, so the shorter key wins when both are set.
            var giantKiwiChasing = raw.ContainsKey("Special.GiantKiwiChasingPlayer") &&
                                   !raw.ContainsKey("Special.GiantKiwiChasing")
                ? "Special.GiantKiwiChasingPlayer"
                : "Special.GiantKiwiChasing";
            // Every special rate is bounded 0 to 3; an out-of-range or unparsable value warns and
            // keeps the default shown.
            settings.specialRates[MonsterSpecialState.JesterPoppedOut] =
                read.Number("Special.JesterPoppedOut", 2.5m, 0, 3);
            settings.specialRates[MonsterSpecialState.SnareFleaClinging] =
                read.Number("Special.SnareFleaClinging", 0.5m, 0, 3);
            settings.specialRates[MonsterSpecialState.ManeaterBabyHeld] =
                read.Number("Special.ManeaterBabyHeld", 0.1m, 0, 3);
            settings.specialRates[MonsterSpecialState.ManeaterAdultLeaping] =
                read.Number("Special.ManeaterAdultLeaping", 1, 0, 3);
            settings.specialRates[MonsterSpecialState.BunkerSpiderWaitingOnWall] =
                read.Number("Special.BunkerSpiderWaitingOnWall", 0.1m, 0, 3);
            settings.specialRates[MonsterSpecialState.BunkerSpiderWrappingBody] =
                read.Number("Special.BunkerSpiderWrappingBody", 0.75m, 0, 3);
            settings.specialRates[MonsterSpecialState.CoilHeadStunned] =
                read.Number("Special.CoilHeadStunned", 0.2m, 0, 3);
            settings.specialRates[MonsterSpecialState.CoilHeadOnCooldown] =
                read.Number("Special.CoilHeadOnCooldown", 0.2m, 0, 3);
            settings.specialRates[MonsterSpecialState.ButlerKnifeDrawn] =
                read.Number("Special.ButlerKnifeDrawn", 0.75m, 0, 3);
            settings.specialRates[MonsterSpecialState.TulipSnakeLiftingPlayer] =
                read.Number("Special.TulipSnakeLiftingPlayer", 1, 0, 3);
            settings.specialRates[MonsterSpecialState.KidnapperFoxDraggingPlayer] =
                read.Number("Special.KidnapperFoxDraggingPlayer", 0.75m, 0, 3);
            settings.specialRates[MonsterSpecialState.FeioparDroppingToAttack] =
                read.Number("Special.FeioparDroppingToAttack", 1, 0, 3);
            settings.specialRates[MonsterSpecialState.CadaverBloomBursting] =
                read.Number("Special.CadaverBloomBursting", 1.5m, 0, 3);
            settings.specialRates[MonsterSpecialState.MaskedInfectingPlayer] =
                read.Number("Special.MaskedInfectingPlayer", 0.5m, 0, 3);
            settings.specialRates[MonsterSpecialState.GhostGirlChasingShooter] =
                read.Number("Special.GhostGirlChasingShooter", 1.25m, 0, 3);
            settings.specialRates[MonsterSpecialState.BrackenCarryingPlayer] =
                read.Number("Special.BrackenCarryingPlayer", 2, 0, 3);
            settings.specialRates[MonsterSpecialState.BrackenExecutingAtNest] =
                read.Number("Special.BrackenExecutingAtNest", 1.5m, 0, 3);
            settings.specialRates[MonsterSpecialState.ForestKeeperEating] =
                read.Number("Special.ForestKeeperEating", 1.5m, 0, 3);
            settings.specialRates[MonsterSpecialState.GiantKiwiChasing] =
                read.Number(giantKiwiChasing, 0.75m, 0, 3);
            settings.specialRates[MonsterSpecialState.EyelessDogLunging] =
                read.Number("Special.EyelessDogLunging", 0.75m, 0, 3);
            settings.specialRates[MonsterSpecialState.HoardingBugCarrying] =
                read.Number("Special.HoardingBugCarrying", 1, 0, 3);
            settings.specialRates[MonsterSpecialState.HoardingBugChasing] =
                read.Number("Special.HoardingBugChasing", 0.4m, 0, 3);
            settings.specialRates[MonsterSpecialState.NutcrackerInspecting] =
                read.Number("Special.NutcrackerInspecting", 0.2m, 0, 3);
            settings.specialRates[MonsterSpecialState.NutcrackerEngaging] =
                read.Number("Special.NutcrackerEngaging", 0.5m, 0, 3);
            settings.specialRates[MonsterSpecialState.LockerChasing] =
                read.Number("Special.LockerChasing", 0.8m, 0, 3);
            settings.specialRates[MonsterSpecialState.ShyGuyChasing] =
                read.Number("Special.ShyGuyChasing", 3, 0, 3);
            return settings;
        }

        /// <summary>
        /// A bug both carrying and chasing takes the larger of the two rates, not their sum; e.g.
        /// with the defaults 1 and 0.4 it gets 1.
        /// </summary>
        public decimal SpecialBonus(MonsterSpecialState state)
        {
            if (state == MonsterSpecialState.HoardingBugCarryingAndChasing)
            {
                return Math.Max(
                    specialRates[MonsterSpecialState.HoardingBugCarrying],
                    specialRates[MonsterSpecialState.HoardingBugChasing]);
            }

            decimal value;
            return specialRates.TryGetValue(state, out value) ? value : 0;
        }

        /// <summary>
        /// Maps alternative detected names to a price-table name, ignoring case; a target is looked
        /// up directly in the monster table and is not followed through further aliases.
        /// </summary>
        private static readonly Dictionary<string, string> PriceAliases = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            { "CosmicFlowerman", "Flowerman" },
            { "Creaker", "Nutcracker" },
            { "Key wielding Nutcracker", "Nutcracker" },
            { "Disturbed masked", "Masked" },
            { "Confetbees", "Butler Bees" },
            { "Emma", "Girl" },
            { "Hailey", "Girl" },
            { "Ice Leviathan", "Earth Leviathan" },
            { "AquaStingray", "Backwater Gunkfish" },
            { "CryoStingray", "Backwater Gunkfish" },
            { "OilStingray", "Backwater Gunkfish" },
            { "Kamikazie Bug", "kamikazieBugs" },
            { "SCP-096", "Shy guy" }
        };

        /// <summary>
        /// Keeps the trimmed detected name only if MonsterValue could price it directly or via an
        /// alias; otherwise prefers vanillaName, then the trimmed detected name when vanillaName is
        /// null. A null detected name returns vanillaName unchanged.
        /// </summary>
        public string ResolveMonsterPriceName(string detectedName, string vanillaName)
        {
            if (detectedName == null)
            {
                return vanillaName;
            }

            var name = detectedName.Trim();
            if (monsters.ContainsKey(name) || PriceAliases.ContainsKey(name))
            {
                return name;
            }

            return vanillaName ?? name;
        }

        /// <summary>
        /// Lookup order is the trimmed name ignoring case, then its alias target, then
        /// DefaultMonsterValue; with built-in values "Emma" resolves through "Girl" to 200, and an
        /// unknown name gets 10 unless Monster.DefaultValue is set.
        /// </summary>
        public decimal MonsterValue(string name)
        {
            if (name == null)
            {
                return DefaultMonsterValue;
            }

            name = name.Trim();
            decimal value;
            if (monsters.TryGetValue(name, out value))
            {
                return value;
            }

            string canonical;
            return PriceAliases.TryGetValue(name, out canonical) && monsters.TryGetValue(canonical, out value)
                ? value
                : DefaultMonsterValue;
        }

        /// <summary>
        /// Walks thresholds in ascending order and keeps the value of the last one at or below the
        /// HP, with negative HP counted as 0. With the defaults, 45 HP passes 0, 20, 30 and 40 and
        /// stops at 50, giving 0.20. The result never exceeds 0.50, though the table accepts values
        /// up to 100.
        /// </summary>
        public decimal HealthBonus(int hitPoints)
        {
            decimal value = 0;
            foreach (var threshold in health)
            {
                if (threshold.Key > Math.Max(0, hitPoints))
                {
                    break;
                }

                value = threshold.Value;
            }

            return Math.Min(value, 0.50m);
        }

        /// <summary>
        /// Returns the bonus of the first band whose bound is at least the distance, capped by
        /// distanceMaximum, and 0 past the last bound. With the defaults, 2.5 falls in the 3 band
        /// for 0.50 and 6 gets 0.
        /// </summary>
        internal decimal DistanceBonus(double meters)
        {
            if (!distanceEnabled)
            {
                return 0;
            }

            foreach (var band in distanceBands)
            {
                if (meters <= (double)band.Key)
                {
                    return Math.Min(band.Value, distanceMaximum);
                }
            }

            return 0;
        }

        /// <summary>
        /// Keeps the value of the last band whose count is at or below count, capped by
        /// monsterCountMaximum; with the defaults 1 monster gives 0, 3 give 0.20 and 6 give 0.30.
        /// </summary>
        internal decimal MonsterCountBonus(int count)
        {
            if (!monsterCountEnabled)
            {
                return 0;
            }

            decimal value = 0;
            foreach (var band in monsterCountBands)
            {
                if (count < band.Key)
                {
                    break;
                }

                value = band.Value;
            }

            return Math.Min(value, monsterCountMaximum);
        }

        /// <summary>
        /// counts selects the monster-count rules, whole-number bounds from 2 with values that may
        /// not decrease; otherwise bounds start at 0 and values may not increase. Values must lie
        /// in 0 to 100, and a repeated bound is invalid.
        /// </summary>
        private static SortedDictionary<decimal, decimal> ReadBands(
            ConfigReader read,
            string key,
            bool counts,
            string defaults)
        {
            var parsed = new SortedDictionary<decimal, decimal>();
            var text = read.Text(key, defaults);
            // An explicitly empty setting yields no bands, so that lookup always returns 0.
            if (text.Length == 0)
            {
                return parsed;
            }

            foreach (var item in text.Split(','))
            {
                var pair = item.Split(':');
                decimal boundary;
                decimal value;
                if (pair.Length != 2 || !TryNumber(
                    pair[0],
                    counts ? 2 : 0,
                    int.MaxValue,
                    out boundary) ||
                    counts && boundary != decimal.Truncate(boundary) ||
                    !TryNumber(pair[1], 0, 100, out value) ||
                    parsed.ContainsKey(boundary))
                {
                    // Any bad entry makes the whole setting fall back: the recursive call uses an
                    // empty reader, so Text returns the defaults and its null warn keeps the
                    // defaults from warning again.
                    read.Invalid(key);
                    return ReadBands(
                        new ConfigReader(new Dictionary<string, string>(), null),
                        key,
                        counts,
                        defaults);
                }

                parsed.Add(boundary, value);
            }

            // SortedDictionary yields bounds in ascending order, so each value is compared with
            // the one for the next smaller bound.
            decimal? previous = null;
            foreach (var item in parsed)
            {
                if (previous != null &&
                    (counts ? item.Value < previous.Value : item.Value > previous.Value))
                {
                    // An order violation falls back to the defaults the same way as a malformed
                    // entry.
                    read.Invalid(key);
                    return ReadBands(
                        new ConfigReader(new Dictionary<string, string>(), null),
                        key,
                        counts,
                        defaults);
                }

                previous = item.Value;
            }

            return parsed;
        }

        /// <summary>
        /// Returns null for the whole list on a missing or extra colon, a blank name, an
        /// out-of-range value or a name repeated ignoring case; an empty string gives an empty map.
        /// </summary>
        private static Dictionary<string, decimal> ParseMonsters(string text)
        {
            var parsed = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            if (text.Length == 0)
            {
                return parsed;
            }

            foreach (var item in text.Split(','))
            {
                var pair = item.Split(':');
                decimal value;
                if (pair.Length != 2 || pair[0].Trim().Length == 0 ||
                    !TryNumber(pair[1], 0, int.MaxValue, out value) ||
                    parsed.ContainsKey(pair[0].Trim()))
                {
                    return null;
                }

                parsed.Add(pair[0].Trim(), value);
            }

            return parsed;
        }

        /// <summary>
        /// Unlike ParseMonsters, an empty string fails here because Split yields one empty item;
        /// thresholds must be non-negative whole numbers and bonuses 0 to 100.
        /// </summary>
        private static SortedDictionary<int, decimal> ParseHealth(string text)
        {
            var parsed = new SortedDictionary<int, decimal>();
            foreach (var item in text.Split(','))
            {
                var pair = item.Split(':');
                int hp;
                decimal value;
                if (pair.Length != 2 || !int.TryParse(
                    pair[0],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out hp) || hp < 0 || !TryNumber(pair[1], 0, 100, out value) ||
                    parsed.ContainsKey(hp))
                {
                    return null;
                }

                parsed.Add(hp, value);
            }

            // Requiring a 0 threshold means HealthBonus matches at least one entry for every HP.
            return parsed.ContainsKey(0) ? parsed : null;
        }

        /// <summary>
        /// Parses with the invariant culture, so '.' is the decimal point and thousands separators
        /// and exponents are rejected; the range check is inclusive at both ends.
        /// </summary>
        private static bool TryNumber(string raw, decimal min, decimal max, out decimal value)
        {
            return decimal.TryParse(
                raw,
                NumberStyles.AllowLeadingWhite |
                NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out value) && value >= min && value <= max;
        }

        /// <summary>
        /// Holds the flattened key map and the warn callback so every lookup in Parse shares one
        /// warning path.
        /// </summary>
        private sealed class ConfigReader
        {
            private readonly IDictionary<string, string> entries;
            private readonly Action<string> warn;

            public ConfigReader(IDictionary<string, string> entries, Action<string> warn)
            {
                this.entries = entries;
                this.warn = warn;
            }

            /// <summary>
            /// Returns the raw string even when empty, so an empty setting differs from a missing
            /// one.
            /// </summary>
            public string Text(string key, string fallback)
            {
                string raw;
                return entries.TryGetValue(key, out raw) ? raw : fallback;
            }

            public void Invalid(string key)
            {
                if (warn != null)
                {
                    warn(key + ": 설정값이 잘못되어 기본값을 적용했습니다.");
                }
            }

            /// <summary>
            /// A missing key returns the fallback silently; any other text warns and returns the
            /// fallback.
            /// </summary>
            public bool Flag(string key, bool fallback)
            {
                string raw;
                if (!entries.TryGetValue(key, out raw))
                {
                    return fallback;
                }

                bool value;
                // bool.TryParse accepts only "true" or "false", in any case.
                if (bool.TryParse(raw, out value))
                {
                    return value;
                }

                Invalid(key);
                return fallback;
            }

            /// <summary>
            /// A missing key returns the fallback without warning; a value outside min to max warns
            /// and also returns the fallback, not a clamped value.
            /// </summary>
            public decimal Number(string key, decimal fallback, decimal min, decimal max)
            {
                string raw;
                if (!entries.TryGetValue(key, out raw))
                {
                    return fallback;
                }

                decimal value;
                if (RewardSettings.TryNumber(raw, min, max, out value))
                {
                    return value;
                }

                Invalid(key);
                return fallback;
            }
        }
    }
}
