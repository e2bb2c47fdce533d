/*
 * Drives the example host through Host.Run with text commands and checks the printed [LSREWARD]
 * lines and the scrap values that Host.Values reads from the "photo N scrapValue=" lines. Expected
 * prices come from Host.Expected, which gives PhotoRewardCalculator hand-built captures for the
 * same scene and adds the session's shooter at full health, so the in-game path and the calculator
 * must agree. Some tests change static LethalLib and DawnLib tables and restore them in finally
 * blocks, which relies on Host's assembly setting that runs tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LethalLib.Modules;
using LethalSnapProject.Behaviour;
using Quaroren.LethalSnapRewards.Example;
using TerminalUtils.Compatibility;
using Unity.Collections;
using Unity.Netcode;
using Xunit;
using Object = UnityEngine.Object;

namespace Quaroren.LethalSnapRewards.Tests
{
    public class StartAndPayoutJobs
    {
        /// <summary>
        /// The growth stands at z 9, but its two tiles give roots at (0,0,3) and (1,0,3), which
        /// GrowthRootsInViewArePricedOncePerReset expects as two Cadaver Growth captures; Host's
        /// test config prices cadaver growth at 30, so a photo of it pays more than zero.
        /// </summary>
        private const string Growth = "enemy CadaverGrowthAI 0 0 9 GrowthTiles=0,0,3;1,0,3";

        [Fact]
        public void StartsReadyWithBothModReaders()
            => Assert.Contains("[LSREWARD] READY version=1.0.0 mode=PAYOUT emoteReader=READY brackenReader=READY", Host.StartLog);

        /// <summary>
        /// Starts the example as its own process twice in one new folder: the first start must
        /// write the shipped defaults, then the edit sets Jester to 50 and makes Monster.Multiplier
        /// unreadable, and the second start has to report that and fall back.
        /// </summary>
        [Fact]
        public void FirstStartWritesDefaultsAndAnEditedConfigChangesPrices()
        {
            var folder = Path.Combine(Path.GetTempPath(), "lsreward-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var config = Path.Combine(folder, "config", "Quaroren.LethalSnapRewards.cfg");
            var first = Example(folder);
            Assert.Equal(Host.Defaults, File.ReadAllText(config));
            File.WriteAllText(config, File.ReadAllText(config).Replace("Values =", "Values = jester:50").Replace("Multiplier = 1", "Multiplier = abc"));
            var second = Example(folder);
            Assert.Contains("Monster.Multiplier: 설정값이 잘못되어 기본값을 적용했습니다", second);
            Assert.True(Host.Values(first)[0] > 0);
            // With one Jester every factor but the base price is the same in both runs, and the
            // default Jester price is 100, so 50 halves the pay; integer division matches the
            // truncation, e.g. with a common factor of 1.25 the runs pay 125 and 62.
            Assert.Equal(Host.Values(first)[0] / 2, Host.Values(second)[0]);
        }

        private static string Example(string folder)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "LethalSnapRewards.Example.dll"))
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            using var example = Process.Start(start)!;
            example.StandardInput.Write("land\nenemy JesterAI 0 0 3\nphoto\n");
            // Closing input ends the command list, and the example has to stop there, or ReadToEnd
            // would not return.
            example.StandardInput.Close();
            var output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return output;
        }

        /// <summary>
        /// A Jester in state 2 (popped out) and a crew member at 45 health: the first photo pays
        /// the calculator's price, the repeat pays 0 because those entities are already paid, and
        /// after orbit the photo also pays 0.
        /// </summary>
        [Fact]
        public void PhotoPaysTheCalculatedRewardOnceAndNothingInShipPhase()
        {
            var output = Host.Run("land", "enemy JesterAI 0 0 3 currentBehaviourStateIndex=2", "player 45 0 0 2", "photo", "photo", "orbit", "photo");
            var expected = Host.Expected(output, new[] { new MonsterCapture(1, "Jester", new CapturePosition(0, 0, 3), MonsterSpecialState.JesterPoppedOut) },
                new PlayerCapture(2, 45, false, new CapturePosition(0, 0, 2)));
            Assert.Equal(new[] { expected, 0, 0 }, Host.Values(output));
            Assert.Contains($"[LSREWARD] PAID photo=1 scrapValue={expected} monsters=1", output);
        }

        /// <summary>
        /// Orbit logs a reset, after which the same growth pays in full again; a new Host.Run
        /// session also starts with nothing paid, yet its second photo still pays 0.
        /// </summary>
        [Fact]
        public void OrbitAndLobbyEndPayTheSameEntitiesAgain()
        {
            var output = Host.Run("land", Growth, "photo", "orbit", "land", "photo");
            Assert.Contains("[LSREWARD] RESET reason=ORBIT", output);
            var paid = Host.Values(output);
            Assert.True(paid[0] > 0);
            Assert.Equal(new[] { paid[0], paid[0] }, paid);
            Assert.Equal(new[] { paid[0], 0 }, Host.Values(Host.Run("land", Growth, "photo", "photo")));
        }

        [Fact]
        public void GrowthRootsInViewArePricedOncePerReset()
        {
            var output = Host.Run("land", Growth, "photo", "photo");
            Assert.Contains("[LSREWARD] GROWTHS count=2", output);
            var expected = Host.Expected(output, new[] { new MonsterCapture(1, "Cadaver Growth", new CapturePosition(0, 0, 3)), new MonsterCapture(2, "Cadaver Growth", new CapturePosition(1, 0, 3)) });
            Assert.Equal(new[] { expected, 0 }, Host.Values(output));
        }

        /// <summary>
        /// Emote ids 1 and 6 count as emoting and 99 does not, matching the flags given to
        /// Expected; with two emoting crew the log shows a bonus of 0.15, where one emote gives
        /// 0.10 in PhotoRewardCalculatorTests.
        /// </summary>
        [Fact]
        public void EmotingCrewAddTheEmoteBonus()
        {
            var output = Host.Run("land", "enemy JesterAI 0 0 3", "player 100 0 0 2 emote=1", "player 100 1 0 2 emote=6", "player 100 -1 0 2 emote=99", "photo");
            var expected = Host.Expected(output, new[] { new MonsterCapture(1, "Jester", new CapturePosition(0, 0, 3)) },
                new PlayerCapture(2, 100, true, new CapturePosition(0, 0, 2)), new PlayerCapture(3, 100, true, new CapturePosition(1, 0, 2)), new PlayerCapture(4, 100, false, new CapturePosition(-1, 0, 2)));
            Assert.Equal(new[] { expected }, Host.Values(output));
            Assert.Contains("emoteBonus=0.15", output);
        }
    }

    /// <summary>
    /// Each case spawns one enemy 4 units ahead with fields that should trigger a special state,
    /// then checks the SPECIAL line and that the picture pays what the calculator gives for that
    /// state, scrap count and adult flag.
    /// </summary>
    public class SpecialStateJobs
    {
        [Theory]
        [InlineData("LockerAI 0 0 4 currentBehaviourStateIndex=2", null, MonsterSpecialState.LockerChasing, 0, false)]
        [InlineData("ShyGuyAI 0 0 4 currentBehaviourStateIndex=2", null, MonsterSpecialState.ShyGuyChasing, 0, false)]
        [InlineData("FlowermanAI 0 0 4 boundPlayer=0", "Flowerman", MonsterSpecialState.BrackenCarryingPlayer, 0, false)]
        [InlineData("FlowermanAI 0 0 4 inKillAnimation=true inSpecialAnimationWithPlayer=0 favoriteSpot=0,0,6 killAnimationCoroutine=true", "Flowerman", MonsterSpecialState.BrackenExecutingAtNest, 0, false)]
        [InlineData("CaveDwellerAI 0 0 4 holdingBaby=true scrapEaten=2", "Maneater", MonsterSpecialState.ManeaterBabyHeld, 2, false)]
        [InlineData("CaveDwellerAI 0 0 4 currentBehaviourStateIndex=1 inTransformingAnimation=true", "Maneater", MonsterSpecialState.ManeaterTransforming, 0, false)]
        [InlineData("CaveDwellerAI 0 0 4 currentBehaviourStateIndex=1 leaping=true", "Maneater", MonsterSpecialState.ManeaterAdultLeaping, 0, true)]
        // Wrapping and waiting on the wall at once: the test config gives the wall the larger bonus.
        [InlineData("SandSpiderAI 0 0 4 spoolingPlayerBody=true currentBehaviourStateIndex=1 lookingForWallPosition=true reachedWallPosition=true", "Bunker Spider", MonsterSpecialState.BunkerSpiderWaitingOnWall, 0, false)]
        public void SpecialStateIsLoggedAndPriced(string enemy, string vanillaName, MonsterSpecialState state, int scrapEaten, bool adult)
        {
            // The crew member the Bracken binds or kills stands behind the camera.
            var output = Host.Run("land", "player 100 0 0 -5", "enemy " + enemy, "photo");
            // The first word is the class name that the SPECIAL line prints as monster=; \b keeps
            // the state from matching as the prefix of a longer name.
            var type = enemy.Split(' ')[0];
            Assert.Matches($@"\[LSREWARD\] SPECIAL netId=\d+ monster={type} state={state}\b", output);
            var name = Host.Settings.ResolveMonsterPriceName(type, vanillaName);
            var expected = Host.Expected(output, new[] { new MonsterCapture(1, name, new CapturePosition(0, 0, 4), state, false, scrapEaten, adult) });
            Assert.Equal(new[] { expected }, Host.Values(output));
        }

        /// <summary>
        /// An Observer in state 1 logs activeChaser=False and, with a Leviathan that has not
        /// emerged, leaves the photo at 0; an emerged Leviathan pays, and an Observer in state 2 is
        /// priced as a plain capture without a special state.
        /// </summary>
        [Fact]
        public void ObserverCountsOnlyWhileChasingAndLeviathanPaysOnlyWhenEmerged()
        {
            var output = Host.Run("land", "enemy ObserversAI 0 0 4 currentBehaviourStateIndex=1", "enemy SandWormAI 1 0 4", "photo");
            Assert.Contains("activeChaser=False", output);
            Assert.Contains("[LSREWARD] LEVIATHAN", output);
            Assert.Equal(new[] { 0 }, Host.Values(output));
            output = Host.Run("land", "enemy SandWormAI 1 0 4 emerged=true", "photo");
            Assert.Contains("emerged=True", output);
            Assert.True(Host.Values(output)[0] > 0);
            output = Host.Run("land", "enemy ObserversAI 0 0 4 currentBehaviourStateIndex=2", "photo");
            var name = Host.Settings.ResolveMonsterPriceName("ObserversAI", null);
            Assert.Equal(new[] { Host.Expected(output, new[] { new MonsterCapture(1, name, new CapturePosition(0, 0, 4)) }) }, Host.Values(output));
        }
    }

    public class GuestGhostJobs
    {
        /// <summary>
        /// The meshRenderers value is left for each test to add: 1 in the first test, 0 in the
        /// second, where per its summary the guest sees no ghost and only reports can bring the
        /// ghost state.
        /// </summary>
        private const string Ghost = "enemy DressGirlAI 2 0 5 hauntingPlayer=guest currentBehaviourStateIndex=1 meshRenderers=";
        private const string GhostState = "state=GhostGirlChasingShooter";

        [Fact]
        public void GuestSightingIsPricedOnTheHost()
        {
            var output = Host.Run("land", Ghost + "1", "photo guest");
            Assert.Contains(GhostState, output);
            Assert.True(Host.Values(output)[0] > 0);
        }

        /// <summary>The guest sees no ghost, so only the hand-made reports reach the host.</summary>
        [Fact]
        public void ReportIsUsedOnlyForItsPhotoAndLength()
        {
            // A report counts only for the photo it names and only at 20 bytes (a 4-byte photo id
            // plus two 8-byte network ids): photo 1 gets its own report, photo 2 one naming photo
            // 1, photo 3 a 19-byte one and photo 4 a valid one, so only photos 1 and 4 show the
            // state.
            var output = Host.Run("land", Ghost + "0", Report(1, 20), "photo guest", Report(1, 20), "photo guest", Report(3, 19), "photo guest", Report(4, 20), "photo guest");
            Assert.Equal(new[] { true, false, false, true }, output.Split("\nphoto ").Take(4).Select(photo => photo.Contains(GhostState)).ToArray());
        }

        /// <summary>
        /// Host.Run calls this between commands: the guest is the one NetworkManager that is not
        /// host and the camera is the Polaroid held by that client, and Single throws unless
        /// exactly one of each exists.
        /// </summary>
        private static Action Report(int photoId, int length) => () =>
        {
            var guest = Object.FindObjectsOfType<NetworkManager>().Single(network => !network.IsHost);
            var camera = Object.FindObjectsOfType<PolaroidItem>().Single(polaroid => polaroid.playerHeldBy?.actualClientId == guest.LocalClientId);
            var ghost = Object.FindObjectsOfType<DressGirlAI>().Single();
            using var writer = new FastBufferWriter(length, Allocator.Temp);
            writer.WriteBytesSafe(BitConverter.GetBytes(photoId).Concat(BitConverter.GetBytes(camera.NetworkObjectId)).Concat(BitConverter.GetBytes(ghost.NetworkObjectId)).Take(length).ToArray());
            guest.CustomMessagingManager.SendNamedMessage("quaroren.lethalsnap.rewards.ghost-photo.v1", NetworkManager.ServerClientId, writer);
        };
    }

    /// <summary>
    /// The LethalSnapReborn stub registers one Polaroid item as both shop item and scrap; these
    /// tests check that the plug-in gives the two entries separate items with their own flags.
    /// </summary>
    public class PolaroidStoreJobs
    {
        private static Items.ShopItem Shop => ExampleHost.ShopPolaroid;

        [Fact]
        public void StartSeparatesShopAndScrapSlots()
        {
            Assert.Contains("READY", Host.StartLog);
            // The scrap entry is found through the original item that both entries share; the shop
            // Polaroid must be non-scrap and allowed in the utility slot, and the scrap one must
            // be neither.
            var scrap = Items.scrapItems.Single(entry => entry.origItem == Shop.origItem).item;
            Assert.Equal((false, false, true, true), (Shop.item.isScrap, Shop.item.disallowUtilitySlot, scrap.isScrap, scrap.disallowUtilitySlot));
        }

        [Fact]
        public void ShopPolaroidIsInStoreWhileABuyCommandReachesIt()
        {
            // The two plain store commands show the shop Polaroid in store, with the restore
            // logged once across them; the scrap Polaroid is never in store, and store nobuy takes
            // the shop one out.
            var output = Host.Run("store", "store", "store nobuy");
            Assert.Equal(2, Regex.Matches(output, "store shop Polaroid: isScrap=False disallowUtilitySlot=False inStore=True").Count);
            Assert.Single(Regex.Matches(output, "Restored shop Polaroid visibility"));
            Assert.Contains("store scrap Polaroid: isScrap=True disallowUtilitySlot=True inStore=False", output);
            Assert.Single(Regex.Matches(output, "store shop Polaroid: isScrap=False disallowUtilitySlot=False inStore=False"));
        }

        /// <summary>
        /// A DawnLib predicate answering false keeps the shop Polaroid out of store, and after the
        /// entry is removed the stub's IsItemInStore finds no info and returns false, so both
        /// commands report inStore=False; the finally puts back the static state that later tests
        /// share.
        /// </summary>
        [Fact]
        public void PurchasePredicateKeepsItsAnswerAndARemovedEntryIsHidden()
        {
            var item = Shop.item;
            try
            {
                var output = Host.Run(
                    () => DawnLibCompatibility.ItemInfos[item] = new DawnItemInfo { ShopInfo = new DawnShopInfo { DawnPurchaseInfo = new DawnPurchaseInfo { PurchasePredicate = () => false } } },
                    "store", () => DawnLibCompatibility.ItemInfos.Remove(item), "store removed");
                Assert.Equal(2, Regex.Matches(output, "store shop Polaroid: .* inStore=False").Count);
            }
            finally { Shop.wasRemoved = false; DawnLibCompatibility.ItemInfos.Remove(item); }
        }

        [Fact]
        public void SeparateRefusesEntriesThatShareAnItem()
        {
            // Swaps in a scrap entry that reuses the shop item, which Separate must refuse with
            // this exact message; the finally restores the real entry in the shared static list.
            var index = Items.scrapItems.FindIndex(entry => entry.origItem == Shop.origItem);
            var scrap = Items.scrapItems[index];
            Items.scrapItems[index] = new Items.ScrapItem { item = Shop.item, origItem = Shop.origItem };
            try { Assert.Equal("Expected separate LethalLib shop and scrap Polaroids", Assert.Throws<InvalidOperationException>(PolaroidSlots.Separate).Message); }
            finally { Items.scrapItems[index] = scrap; }
        }
    }
}
