/*
 * Drives the Everlit plugin end to end: each test makes a Server, hands it scripts of build, add,
 * set, destroy, wait and show commands, and asserts on the log text and object lines that come
 * back. Server.Line picks one object's line out of a show by its id, Edit sets one setting and
 * returns the log that follows, as the asserts read it, and SettingsFile is read to check what the
 * plugin wrote. The scripts of one test share the server's objects and clock, so each Run carries
 * on from where the last one stopped.
 */
using System.IO;
using Xunit;

namespace Everlit.Tests
{
    /// <summary>
    /// Each test runs a server of its own through the example, as the hosts run the plugin. The
    /// first round comes a minute after the first frame, so `wait 61` sees it done.
    /// </summary>
    public class EverlitTests
    {
        /// <summary>
        /// The markers a show line carries once the plugin has taken an object over: the flag
        /// itself, then how each kind is kept going, which is a fireplace burning one fuel per
        /// 1E+30 s, a smelter-type station with no room for fuel, or a cooking station at
        /// int.MaxValue seconds per fuel.
        /// </summary>
        private const string Lit = "everlit=1";
        private const string SlowRate = "Fireplace.m_secPerFuel=1E+30";
        private const string SmelterLit = "Smelter.m_maxFuel=0";
        private const string CookingLit = "CookingStation.m_secPerFuel=2147483647";

        [Fact]
        public void Start_WritesEverySettingLoadsTheKindsAndWalksTheWorldAMinuteLater()
        {
            using var server = new Server();
            // At 59 s the first round hasn't come yet, so there is no round report; the next 2 s
            // cross the minute and give an all-zero report for the empty world.
            string start = server.Run("wait 59");
            Assert.Contains("[Info: Everlit] Everlit 1.2.0 loaded", start);
            Assert.Contains("Everlit: 18 kinds of fire and furnace: fire_pit (Campfire), fire_pit_iron (Campfire), "
                + "bonfire (Bonfire), hearth (Hearth), piece_groundtorch (Torch), piece_walltorch (Torch), "
                + "piece_brazierfloor01 (Brazier), piece_candle (Candle), piece_bathtub (HotTub), piece_oven (Oven), "
                + "eitrrefinery (Refinery), smelter (Smelter), blastfurnace (BlastFurnace), piece_FrostKiln (FrostKiln), "
                + "charcoal_kiln (CharcoalKiln), piece_FrostFoundry (FrostFoundry), piece_shieldgenerator (Shield), "
                + "piece_firebowl (Other); 1 kinds of ward", start);
            Assert.DoesNotContain("fires kept lit", start);
            Assert.Contains("Everlit: 0 fires kept lit; 0 newly lit, 0 put back to normal, 0 of the world's own left alone; whole world",
                server.Run("wait 2"));

            string settings = File.ReadAllText(server.SettingsFile);
            // Each setting is matched with a newline on both sides, so a whole line of the file
            // must equal it.
            foreach (string entry in new[] {
                "Enabled = true", "PlayerBuiltOnly = true", "WardedOnly = false", "Campfires = true",
                "Bonfires = true", "Hearths = true", "Torches = true", "Braziers = true", "Candles = true",
                "OtherFires = true", "HotTubs = true", "Ovens = true", "Smelters = false", "BlastFurnaces = false",
                "EitrRefinery = true", "FrostKiln = false", "CharcoalKiln = false", "FrostFoundry = false",
                "ShieldGenerators = false", "CharcoalKilnMaxWood = 25", "FrostKilnMaxIce = 25", "SmelterMaxOre = 10",
                "SmelterMaxCoal = 20", "BlastFurnaceMaxOre = 10", "BlastFurnaceMaxCoal = 20", "HoverInfo = true",
                "HoverNote = (never runs out)", "NoSmokeChoke = false", "PlayersCanTurnOff = false",
                "ExcludeFires = ", "LogEachFire = false" })
                Assert.Contains("\n" + entry + "\n", settings);
            // Counting the key lines at line starts shows that exactly these 31 settings were
            // written and nothing else.
            Assert.Equal(31, System.Text.RegularExpressions.Regex.Matches(settings, "(?m)^\\w+ = ").Count);
        }

        [Fact]
        public void OldFurnacesSwitch_TurnsBothNewOnAndIsRemoved_KeepingLaterEntries()
        {
            // LogEachFire is bound after the file is saved for the old switch, so it must survive that save.
            using var server = new Server("[Fires]\nFurnaces = true\n\n[Log]\nLogEachFire = true\n");
            // The smelter becomes 7:1 and the blast furnace 7:2.
            server.Run("build smelter 1 1 7\nbuild blastfurnace 2 2 7\nwait 61");
            string settings = File.ReadAllText(server.SettingsFile);
            Assert.Contains("\nSmelters = true\n", settings);
            Assert.Contains("\nBlastFurnaces = true\n", settings);
            Assert.Contains("\nLogEachFire = true\n", settings);
            // The Replace drops the one place where "Furnaces =" stands inside another key, so any
            // match left is the old switch itself.
            Assert.DoesNotContain("Furnaces =", settings.Replace("BlastFurnaces =", ""));
            string shown = server.Run("show");
            Assert.Contains(SmelterLit, Server.Line(shown, "7:1"));
            Assert.Contains(SmelterLit, Server.Line(shown, "7:2"));
        }

        [Fact]
        public void FiresKeptLit_ByASlowRateAndFullFuel_OrByTheFlagWithHoverInfoOff()
        {
            using var server = new Server();
            // The number after the colon counts every object in the order it was placed, so the
            // ninth build is 7:9.
            string round = server.Run("build fire_pit 1 1 7\nbuild bonfire 2 2 7\nbuild hearth 3 3 7\n"
                + "build piece_groundtorch 4 4 7\nbuild piece_walltorch 5 5 7\nbuild piece_brazierfloor01 6 6 7\n"
                + "build piece_candle 7 7 7\nbuild piece_firebowl 8 8 7\nbuild fire_pit_eternal 9 9 7\nwait 61\nshow");
            // Only eight of the nine builds are counted: fire_pit_eternal isn't one of the 18
            // kinds, and its line is matched whole to show it was left as built.
            Assert.Contains("Everlit: 8 fires kept lit (1 campfire, 1 bonfire, 1 hearth, 2 torch, 1 brazier, 1 candle, 1 other); "
                + "8 newly lit", round);
            // Each fire is given its own full fuel, 10 for the campfire and 20 for the hearth.
            Assert.Contains($"{Lit} HasFieldsFireplace=1 fuel=10 {SlowRate} Fireplace.m_name=\"Campfire (never runs out)\"",
                Server.Line(round, "7:1"));
            Assert.Contains($"fuel=20 {SlowRate} Fireplace.m_name=\"Hearth (never runs out)\"", Server.Line(round, "7:3"));
            Assert.Equal("7:9 fire_pit_eternal (9, 0, 9) rev=1 creator=7", Server.Line(round, "7:9"));

            // With HoverInfo off, all 8 lit fires get back the normal 5000 s rate and plain name
            // and are held by the infinite-fuel flag instead.
            string off = server.Edit("HoverInfo", "false") + server.Run("show");
            Assert.Contains("8 lit fires' switches changed", off);
            Assert.Contains("Fireplace.m_secPerFuel=5000 Fireplace.m_name=\"Campfire\" Fireplace.m_infiniteFuel=1",
                Server.Line(off, "7:1"));

            server.Edit("HoverInfo", "true");
            // An empty note brings the slow rate back but leaves the name as it is, with the flag
            // off.
            string empty = server.Edit("HoverNote", "") + server.Run("show");
            Assert.Contains($"{SlowRate} Fireplace.m_name=\"Campfire\" Fireplace.m_infiniteFuel=0", Server.Line(empty, "7:1"));
        }

        [Fact]
        public void Stations_KeptGoingEachByItsOwnSwitch()
        {
            // The oven holds fuel already, which it keeps; the foundry is empty and is given some.
            const string build = "build piece_bathtub 1 1 7\nbuild piece_oven 2 2 7\nset 7:2 fuel 3.0\nbuild eitrrefinery 3 3 7\n"
                + "build smelter 4 4 7\nbuild blastfurnace 5 5 7\nbuild piece_FrostKiln 6 6 7\n"
                + "build piece_FrostFoundry 7 7 7\nbuild piece_shieldgenerator 8 8 7\nwait 61\nshow";
            // lit[i] is what station 7:(i+1) must show when lit, in build order: hot tub, oven,
            // refinery, smelter, blast furnace, frost kiln, foundry, shield generator; the foundry
            // is given 0.99, less than one piece.
            string[] lit = { SmelterLit, "fuel=3 HasFields=1 everlit=1 HasFieldsCookingStation=1 " + CookingLit, SmelterLit, SmelterLit, SmelterLit, SmelterLit,
                             CookingLit + " fuel=0.99", "ShieldGenerator.m_fuelPerDamage=0" };
            // The defaults, then every switch turned the other way.
            bool[] byDefault = { true, true, true, false, false, false, false, false };
            string[] flipped = { "HotTubs = false", "Ovens = false", "EitrRefinery = false", "Smelters = true",
                                 "BlastFurnaces = true", "FrostKiln = true", "FrostFoundry = true", "ShieldGenerators = true" };
            // The first pass runs with no settings file and the second with all eight switches
            // flipped, so station i is lit exactly when byDefault[i] matches the pass; an unlit
            // station is checked only for the flag's absence.
            foreach (bool defaults in new[] { true, false })
            {
                using var server = new Server(defaults ? null : "[Fires]\n" + string.Join("\n", flipped) + "\n");
                string shown = server.Run(build);
                for (int i = 0; i < lit.Length; i++)
                {
                    string line = Server.Line(shown, "7:" + (i + 1));
                    if (byDefault[i] == defaults) Assert.Contains(Lit, line);
                    else Assert.DoesNotContain(Lit, line);
                    if (byDefault[i] == defaults) Assert.Contains(lit[i], line);
                }
            }
        }

        [Fact]
        public void CharcoalKiln_GivenOnePieceOfWoodWheneverItsQueueIsEmpty()
        {
            using var server = new Server("[Fires]\nCharcoalKiln = true\n");
            // The saved world's kiln was kept lit before the restart and has since run empty.
            string round = server.Run("add charcoal_kiln 3 3 7\nset 1:1 everlit 1\n"
                + "build charcoal_kiln 1 1 7\nbuild charcoal_kiln 2 2 7\nwait 61\nshow");
            // Three are kept lit but only two are newly lit, because 1:1 already carried the flag;
            // all three are given wood.
            Assert.Contains("Everlit: 3 fires kept lit (3 charcoal kiln); 2 newly lit, 0 put back to normal, "
                + "3 charcoal kilns given a piece of wood", round);
            Assert.Contains($"{Lit} item0=\"Wood\" queued=1", Server.Line(round, "7:2"));
            Assert.Contains($"{Lit} item0=\"Wood\" queued=1", Server.Line(round, "1:1"));

            // One emptied, the other still holding three.
            string shown = server.Run("set 7:2 queued 0\nset 7:3 queued 3\nwait 1\nshow");
            // Only the emptied kiln is topped up, back to one; a queue of three is left alone.
            Assert.Contains("queued=1", Server.Line(shown, "7:2"));
            Assert.Contains("queued=3", Server.Line(shown, "7:3"));
            // The report, about 602 s in, counts one piece of wood, the top-up of 7:2, and no fire
            // lit as built, since every kiln came before the first round.
            Assert.Contains("Everlit: last 10 min: 0 fires lit as they were built, 1 pieces of wood put in charcoal kilns",
                server.Run("wait 540"));
        }

        [Fact]
        public void Limits_SetClampedAndHandedBack()
        {
            // Two values are out of range: 0 wood is raised to 1 and 900 ice is cut to 500, and
            // both are written back to the file.
            using var server = new Server("[Capacity]\nCharcoalKilnMaxWood = 0\nFrostKilnMaxIce = 900\nSmelterMaxOre = 30\n"
                + "SmelterMaxCoal = 40\nBlastFurnaceMaxOre = 15\nBlastFurnaceMaxCoal = 25\n");
            string round = server.Run("build charcoal_kiln 1 1 7\nbuild piece_FrostKiln 2 2 7\nbuild smelter 3 3 7\n"
                + "build blastfurnace 4 4 7\nwait 61\nshow");
            Assert.Contains("4 stations' limits changed", round);
            // The charcoal kiln's limit lands in m_maxOre and the frost kiln's in m_maxFuel.
            Assert.Contains("Smelter.m_maxOre=1", Server.Line(round, "7:1"));
            Assert.Contains("Smelter.m_maxFuel=500", Server.Line(round, "7:2"));
            Assert.Contains("Smelter.m_maxOre=30 Smelter.m_maxFuel=40", Server.Line(round, "7:3"));
            Assert.Contains("Smelter.m_maxOre=15 Smelter.m_maxFuel=25", Server.Line(round, "7:4"));
            string settings = File.ReadAllText(server.SettingsFile);
            Assert.Contains("\nCharcoalKilnMaxWood = 1\n", settings);
            Assert.Contains("\nFrostKilnMaxIce = 500\n", settings);

            // While the smelter burns nothing its coal limit stays 0, whatever the setting.
            string smelting = server.Edit("Smelters", "true") + server.Run("show");
            Assert.Contains($"Smelter.m_maxOre=30 {SmelterLit}", Server.Line(smelting, "7:3"));

            server.Edit("Smelters", "false");
            server.Edit("CharcoalKilnMaxWood", "25");
            server.Edit("FrostKilnMaxIce", "25");
            server.Edit("SmelterMaxOre", "10");
            server.Edit("BlastFurnaceMaxCoal", "20");
            string back = server.Run("show");
            // With Smelters off again the smelter's coal limit returns to the 40 still set, beside
            // the new ore limit of 10, and the blast furnace takes the new coal limit of 20.
            Assert.Contains("Smelter.m_maxOre=25", Server.Line(back, "7:1"));
            Assert.Contains("Smelter.m_maxFuel=25", Server.Line(back, "7:2"));
            Assert.Contains("Smelter.m_maxOre=10 Smelter.m_maxFuel=40", Server.Line(back, "7:3"));
            Assert.Contains("Smelter.m_maxOre=15 Smelter.m_maxFuel=20", Server.Line(back, "7:4"));
        }

        [Fact]
        public void PutBackToNormal_ByAKindsSwitchExcludeFiresAndEnabled()
        {
            using var server = new Server("[Fires]\nSmelters = true\n");
            // Six lit fires: 7:1 fire pit, 7:2 bonfire, 7:3 wall torch, 7:4 hearth, 7:5 smelter
            // and 7:6 ground torch.
            server.Run("build fire_pit 1 1 7\nbuild bonfire 2 2 7\nbuild piece_walltorch 3 3 7\nbuild hearth 4 4 7\n"
                + "build smelter 5 5 7\nbuild piece_groundtorch 6 6 7\nwait 61");
            Assert.Contains("1 put back to normal", server.Edit("Bonfires", "false"));
            // The entries are trimmed, the empty one is skipped and the case doesn't matter, so
            // the wall torch and the hearth are put back.
            Assert.Contains("2 put back to normal", server.Edit("ExcludeFires", " Piece_WallTorch , ,hearth"));
            string shown = server.Run("destroy 7:6\nshow");
            // The bonfire put back has its normal 5000 s rate, its plain name and the
            // infinite-fuel flag off, and keeps the fuel of 10 it was given.
            Assert.Equal("7:2 bonfire (2, 0, 2) rev=9 creator=7 HasFields=1 HasFieldsFireplace=1 fuel=10 "
                + "Fireplace.m_secPerFuel=5000 Fireplace.m_name=\"Bonfire\" Fireplace.m_infiniteFuel=0", Server.Line(shown, "7:2"));
            Assert.DoesNotContain(Lit, Server.Line(shown, "7:3"));
            Assert.DoesNotContain(Lit, Server.Line(shown, "7:4"));
            Assert.Contains(Lit, Server.Line(shown, "7:1"));

            // The destroyed torch is no longer among the fires.
            string off = server.Edit("Enabled", "false") + server.Run("show");
            // After the bonfire, the two excluded fires and the destroyed torch, only the fire pit
            // and the smelter are still lit, so two are put back; the smelter gets back its coal
            // limit of 20, the SmelterMaxCoal default.
            Assert.Contains("Everlit: 0 fires kept lit; 0 newly lit, 2 put back to normal", off);
            Assert.DoesNotContain(Lit, Server.Line(off, "7:1"));
            Assert.Contains("Smelter.m_maxFuel=20", Server.Line(off, "7:5"));
            Assert.DoesNotContain(Lit, Server.Line(off, "7:5"));
        }

        [Fact]
        public void PlayerBuiltOnly_LeavesTheWorldsOwnFires_UnlessSwitchedOff()
        {
            using (var server = new Server())
            {
                // The bonfire added with no creator stays untouched at rev=0, while the fire pit
                // added with creator 7 is lit.
                string round = server.Run("add bonfire 1 1\nadd fire_pit 2 2 7\nwait 61\nshow");
                Assert.Contains("1 fires kept lit (1 campfire); 1 newly lit, 0 put back to normal, 1 of the world's own left alone", round);
                Assert.Equal("1:1 bonfire (1, 0, 1) rev=0", Server.Line(round, "1:1"));
            }
            using (var server = new Server("[General]\nPlayerBuiltOnly = false\n"))
                Assert.Contains(Lit, Server.Line(server.Run("add bonfire 1 1\nwait 61\nshow"), "1:1"));
        }

        [Fact]
        public void WardedOnly_LightsOnlyInsideASwitchedOnPlayersWard_AndFollowsWardChanges()
        {
            using var server = new Server("[General]\nWardedOnly = true\nPlayerBuiltOnly = false\n");
            // A player's ward at 0, 0 and the world's own at 500, 500 (ignored); radius 32.
            string round = server.Run("build guard_stone 0 0 7\nset 7:1 enabled true\nadd guard_stone 500 500\nset 1:2 enabled true\n"
                + "build fire_pit 10 10 7\nbuild fire_pit 100 100 7\nadd bonfire 510 510\nwait 62\nshow");
            Assert.Contains("Everlit: WardedOnly: 1 wards found, 1 switched on", round);
            Assert.Contains(Lit, Server.Line(round, "7:3"));
            Assert.DoesNotContain(Lit, Server.Line(round, "7:4"));
            Assert.DoesNotContain(Lit, Server.Line(round, "1:5"));

            // A ward built and switched on, then after WARD_DELAY (5 s) the fire near it is lit.
            Assert.DoesNotContain(Lit, Server.Line(server.Run("build guard_stone 100 90 8\nset 8:6 enabled true\nwait 4\nshow"), "7:4"));
            Assert.Contains(Lit, Server.Line(server.Run("wait 2\nshow"), "7:4"));
            // Switching ward 7:1 off, or destroying ward 8:6, puts its fire back within 6 s.
            Assert.DoesNotContain(Lit, Server.Line(server.Run("set 7:1 enabled false\nwait 6\nshow"), "7:3"));
            Assert.DoesNotContain(Lit, Server.Line(server.Run("destroy 8:6\nwait 6\nshow"), "7:4"));
        }

        [Fact]
        public void WardedOnly_SwitchedOnWhileRunning_FindsTheWardsBeforeChangingAnyFire()
        {
            using var server = new Server();
            server.Run("build guard_stone 0 0 7\nset 7:1 enabled true\nbuild fire_pit 10 10 7\nbuild fire_pit 100 100 7\nwait 61");
            // 0 newly lit shows the fire near the ward stayed lit through the change, and only the
            // far one at 100, 100 is put back.
            string warded = server.Edit("WardedOnly", "true") + server.Run("wait 1\nshow");
            Assert.Contains("Everlit: WardedOnly: 1 wards found, 1 switched on", warded);
            Assert.Contains("Everlit: 1 fires kept lit (1 campfire); 0 newly lit, 1 put back to normal", warded);
            Assert.Contains(Lit, Server.Line(warded, "7:2"));
            Assert.DoesNotContain(Lit, Server.Line(warded, "7:3"));
        }

        [Fact]
        public void LitFiresSwitches_NoSmokeChokeAndPlayersCanTurnOff()
        {
            using var server = new Server("[Lit fires]\nNoSmokeChoke = true\nPlayersCanTurnOff = true\n");
            string round = server.Run("build fire_pit 1 1 7\nbuild piece_candle 2 2 7\nwait 61\nshow");
            Assert.Contains("Fireplace.m_disableCoverCheck=1 Fireplace.m_canTurnOff=1", Server.Line(round, "7:1"));

            // Both turned off by a player; only the fire pit can't be turned off any more.
            server.Run("set 7:1 state 0\nset 7:2 state 0\nwait 1");
            string shown = server.Edit("PlayersCanTurnOff", "false") + server.Run("show");
            Assert.Contains("1 lit fires' switches changed", shown);
            // The fire pit is also turned back on, to state=1, and the count of changes is one.
            Assert.Contains("Fireplace.m_canTurnOff=0 state=1", Server.Line(shown, "7:1"));
            Assert.Contains("state=0", Server.Line(shown, "7:2"));
            Assert.Contains("Fireplace.m_disableCoverCheck=0", Server.Line(server.Edit("NoSmokeChoke", "false") + server.Run("show"), "7:1"));
        }

        [Fact]
        public void BuiltWhileRunning_LitAtOnce_AndCountedInTheTenMinuteReport()
        {
            using var server = new Server("[Fires]\nCharcoalKiln = true\n");
            server.Run("build fire_pit 1 1 7\nbuild charcoal_kiln 2 2 7\nwait 61");
            // A fire built after the first round is lit within 0.1 s, with full fuel and the slow
            // rate.
            string built = server.Run("build fire_pit 3 3 8\nwait 0.1\nshow");
            Assert.Contains($"{Lit} HasFieldsFireplace=1 fuel=10 {SlowRate}", Server.Line(built, "8:3"));

            // A drop of under one piece is not topped up; from the second look on, it shows that a
            // player's game still burns it.
            string shown = server.Run("set 7:1 fuel 9.5\nset 7:2 queued 0\nwait 0.1\nset 7:1 fuel 9.2\nwait 1\nshow");
            Assert.Contains("fuel=9.2", Server.Line(shown, "7:1"));
            Assert.Contains("Everlit: last 10 min: 1 fires lit as they were built, 1 pieces of wood put in charcoal kilns, "
                + "1 lit fires still used fuel in a player's game", server.Run("wait 540"));
            // A drop to 8.5, 1.5 below full, is topped back up to 10.
            Assert.Contains("fuel=10", Server.Line(server.Run("set 7:1 fuel 8.5\nwait 1\nshow"), "7:1"));
        }

        [Fact]
        public void SettingsReload_AppliedASecondAfterTheEdit_AndAnUnreadableFileChangesNothing()
        {
            using var server = new Server();
            server.Run("build fire_pit 1 1 7\nwait 61");
            // The file is changed directly rather than through Edit, so only the plugin's own
            // watch can pick it up.
            File.WriteAllText(server.SettingsFile, File.ReadAllText(server.SettingsFile).Replace("Campfires = true", "Campfires = false"));
            System.Threading.Thread.Sleep(500);
            // The reload comes about a second after the edit: not within 0.9 s, but by 1.1 s.
            Assert.DoesNotContain("reloaded", server.Run("wait 0.9"));
            Assert.Contains("[Info: Everlit] Settings reloaded", server.Run("wait 0.2"));
            Assert.DoesNotContain(Lit, Server.Line(server.Run("wait 1\nshow"), "7:1"));
            // The reload itself writes nothing back, or it would start the next one.
            System.Threading.Thread.Sleep(500);
            Assert.DoesNotContain("reloaded", server.Run("wait 3"));

            // With the file gone the reload fails and the last settings stay, so Campfires is
            // still off and the new fire 7:2 is not lit.
            File.Move(server.SettingsFile, server.SettingsFile + ".old");
            Assert.Contains("[Warning: Everlit] Settings not reloaded: ", server.UntilReloaded());
            Assert.DoesNotContain(Lit, Server.Line(server.Run("build fire_pit 2 2 7\nwait 1\nshow"), "7:2"));
        }

        [Fact]
        public void LogEachFire_ALineForEachFireLitOrPutBack()
        {
            using var server = new Server("[Log]\nLogEachFire = true\n[Fires]\nCharcoalKiln = true\n");
            // Positions are logged as the build's two coordinates, and the newline after the first
            // two lines shows that fires lit in a round carry no "(just built)" note.
            string round = server.Run("build fire_pit 10 20 7\nbuild charcoal_kiln 30 40 7\nwait 61\nbuild fire_pit -5 6 7\nwait 0.1");
            Assert.Contains("Everlit: lit fire_pit at 10, 20\n", round);
            Assert.Contains("Everlit: kept charcoal_kiln at 30, 40 going\n", round);
            Assert.Contains("Everlit: lit fire_pit at -5, 6 (just built)", round);
            // Turning the plugin off logs each one going back: the fire is put back to normal and
            // the kiln is no longer fed.
            string back = server.Edit("Enabled", "false");
            Assert.Contains("Everlit: put fire_pit at 10, 20 back to normal", back);
            Assert.Contains("Everlit: stopped feeding charcoal_kiln at 30, 40", back);
        }
    }
}
