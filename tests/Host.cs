using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Quaroren.LethalSnapRewards.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quaroren.LethalSnapRewards.Tests
{
    /// <summary>
    /// Starts the plug-in once per test process through the example's loader, with the shipped
    /// defaults except a priced cadaver growth and a bunker spider wall bonus above its wrapping
    /// bonus, then runs each test's commands in a fresh host session and returns what it printed.
    /// </summary>
    internal static class Host
    {
        public static readonly string Config = Path.Combine(Path.GetTempPath(), "lsreward-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Defaults = File.ReadAllText(Path.Combine(Source, "src", "Defaults.cfg"));
        public static readonly string StartLog;
        public static readonly RewardSettings Settings;

        static Host()
        {
            Directory.CreateDirectory(Config);
            var config = Defaults.Replace("Values =", "Values = cadaver growth:30").Replace("BunkerSpiderWaitingOnWall = 0.1", "BunkerSpiderWaitingOnWall = 1");
            File.WriteAllText(Path.Combine(Config, "Quaroren.LethalSnapRewards.cfg"), config);
            Settings = RewardSettings.Parse(config, null);
            StartLog = Capture(() => ExampleHost.LoadPlugins(Config));
        }

        public static string Source
        {
            get
            {
                var folder = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "LethalSnapRewards.slnx"))) folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        /// <summary>What PhotoRewardCalculator pays for the monsters and crew, the shooter added.</summary>
        public static int Expected(string output, MonsterCapture[] monsters, params PlayerCapture[] crew)
        {
            var shooter = ulong.Parse(Regex.Match(output, @"Player0#(\d+)").Groups[1].Value);
            var players = crew.Append(new PlayerCapture(shooter, 100, false, new CapturePosition(0, 0, 0))).ToArray();
            return new PhotoRewardCalculator(Settings).Calculate(monsters, players, shooter).Appraisals.Values.Sum();
        }

        /// <summary>Runs each step in one session: a command line, or a delegate called between commands.</summary>
        public static string Run(params object[] steps) => Capture(() =>
        {
            var host = new ExampleHost();
            try
            {
                foreach (var step in steps)
                    if (step is Delegate action) action.DynamicInvoke();
                    else host.Execute((string)step);
            }
            finally { host.End(); }
        });

        /// <summary>The scrap value of each picture, in order.</summary>
        public static int[] Values(string output)
            => Regex.Matches(output, @"^photo \d+ scrapValue=(\d+)", RegexOptions.Multiline).Select(match => int.Parse(match.Groups[1].Value)).ToArray();

        private static string Capture(Action action)
        {
            var before = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(before); }
            return output.ToString();
        }
    }
}
