/*
 * Static game state (the player, World's ped list, the phone's pending call) outlives each test,
 * so the constructor deletes leftover peds, resets the player and copies in fresh settings before
 * it builds the mod. Console output is captured, and each Tick clears it first, so assertions see
 * one frame only. Press queues the typed text as the next console line and marks Context pressed
 * for that frame. Saved rereads the stock from the ini file. RivalTime reaches the mod's private
 * spawn time through reflection so a rival can be forced.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using iFruitAddon2;
using Xunit;

// Drives the real mod as the script host does, in a folder of its own with the shipped settings file.
public class StreetDealerModTests : IDisposable
{
    /// <summary>
    /// CallDealer looks for the dealer within 0.01 of this point, so it must match the spot the mod
    /// uses exactly.
    /// </summary>
    private static readonly Vector3 DealerPosition = new Vector3(-18.9262f, -1856.662f, 24.97112f);
    /// <summary>
    /// A random name under the temp folder gives each test its own copy of the settings, which
    /// Dispose removes.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly StringWriter _output = new StringWriter();
    private readonly StreetDealerMod _mod;

    public StreetDealerModTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "scripts"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsPath), Path.Combine(_folder, SettingsPath));
        Environment.CurrentDirectory = _folder;
        Ped player = Game.Player.Character;
        // GetNearbyPeds returns an array copy, so Delete can remove peds from World's list inside
        // this loop.
        foreach (Ped ped in World.GetNearbyPeds(player.Position, float.MaxValue).Where(p => p != player))
        {
            ped.Delete();
        }
        player.Health = 100;
        player.Position = new Vector3();
        Game.Player.Money = 0;
        Game.Player.WantedLevel = 0;
        Console.SetOut(_output);
        _mod = new StreetDealerMod();
        Tick();
    }

    private static string SettingsPath => Path.Combine("scripts", "StreetDealerSettings.ini");
    /// <summary>
    /// The -1 default tells a missing key apart from a stock of zero.
    /// </summary>
    private static int Saved => ScriptSettings.Load(SettingsPath).GetValue("Player", "MethGramm", -1);
    private string Output => _output.ToString();

    public void Dispose()
    {
        // Moves out first so the folder is no longer the current directory when it is deleted.
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(_folder, true);
    }

    private static void Set<T>(string section, string name, T value)
    {
        // Writes straight to the file on disk; the tests expect the mod to pick up the new value
        // on the next frame.
        ScriptSettings settings = ScriptSettings.Load(SettingsPath);
        settings.SetValue(section, name, value);
        settings.Save();
    }

    // One frame; the output then holds what that frame showed.
    private void Tick()
    {
        _output.GetStringBuilder().Clear();
        _mod.RaiseTick();
    }

    private void Press(string typed = "")
    {
        // The trailing newline makes an empty entry read as an empty line; with no line at all,
        // GetUserInput would return the default text instead.
        Console.SetIn(new StringReader(typed + "\n"));
        // RaiseTick clears this after the frame, so one call presses the control for one frame
        // only.
        Game.JustPressed = GTA.Control.Context;
        Tick();
    }

    private Ped CallDealer()
    {
        CustomiFruit.Call("Dealer");
        Tick();
        // Single throws on zero or several peds there, so a repeated call also proves the old
        // dealer was removed.
        return World.GetNearbyPeds(DealerPosition, 0.01f).Single();
    }

    private Ped SpawnRival()
    {
        // With the spawn time one second in the past, the next frame spawns a rival; the field
        // name must match the mod's.
        RivalTime.SetValue(_mod, DateTime.Now.AddSeconds(-1));
        Tick();
        // Assumes the rival appears within 61 of the player and is the only ped besides the
        // player.
        return World.GetNearbyPeds(Game.Player.Character.Position, 61f).Single(p => p != Game.Player.Character);
    }

    private static FieldInfo RivalTime => typeof(StreetDealerMod).GetField("_nextRivalSpawnTime", BindingFlags.NonPublic | BindingFlags.Instance);

    [Fact]
    public void OverlayShowsTheSavedStockEveryFrameAndItsKeyHidesIt()
    {
        Set("Player", "MethGramm", 7);
        Tick();
        Assert.Contains("text Meth Stock: ~b~7g", Output);
        _mod.RaiseKeyDown(Keys.F11);
        Tick();
        Assert.DoesNotContain("Meth Stock", Output);
        _mod.RaiseKeyDown(Keys.F11);
        Tick();
        Assert.Contains("Meth Stock", Output);
    }

    [Fact]
    public void OverlayKeyComesFromTheSettingsAndAnUnknownNameFallsBackToF11()
    {
        Set("Settings", "OverlayKey", "F5");
        Tick();
        _mod.RaiseKeyDown(Keys.F11);
        Tick();
        Assert.Contains("Meth Stock", Output);
        _mod.RaiseKeyDown(Keys.F5);
        Tick();
        Assert.DoesNotContain("Meth Stock", Output);
        Set("Settings", "OverlayKey", "NoSuchKey");
        Tick();
        _mod.RaiseKeyDown(Keys.F11);
        Tick();
        Assert.Contains("Meth Stock", Output);
    }

    [Fact]
    public void CallingTheDealerBringsHimToHisPlace()
    {
        Ped dealer = CallDealer();
        Assert.Contains("notification Dealer Message Yeah, I have more. Come to my location!", Output);
        Assert.Contains(dealer + " heading 325.0383", Output);
        Assert.Contains($"blip on {dealer} color Green", Output);
        Assert.Contains($"blip on {dealer} name Meth Dealer", Output);
        Assert.Contains("phone closed", Output);
        Ped second = CallDealer();
        Assert.False(dealer.Exists());
        Assert.Contains($"blip on {dealer} deleted", Output);
        Assert.True(second.Exists());
    }

    [Fact]
    public void BuyingTakesTheMoneyAndAddsTheGrams()
    {
        CallDealer();
        Game.Player.Character.Position = DealerPosition;
        Game.Player.Money = 1000;
        Press("10");
        Assert.Contains("sound PURCHASE", Output);
        // 1000 - 750 = 250 for 10 grams, that is 25 a gram.
        Assert.Equal(750, Game.Player.Money);
        Assert.Equal(10, Saved);
        Tick();
        Assert.Contains("text ~g~+ 10g", Output);
    }

    [Fact]
    public void TradeWithBadInputOrTooLittleMoneyChangesNothing()
    {
        CallDealer();
        Game.Player.Character.Position = DealerPosition;
        Game.Player.Money = 249;
        // At 25 a gram, 10 grams would cost 250, one more than the player has; only that input
        // plays a sound, yet money and stock stay unchanged for every input.
        foreach (string typed in new[] { "", "abc", "0", "-5", "10" })
        {
            Press(typed);
            Assert.Equal(typed == "10", Output.Contains("sound"));
            Assert.Equal(249, Game.Player.Money);
            Assert.Equal(0, Saved);
        }
    }

    [Fact]
    public void DealerLeavesOnlyOnceBusinessIsDoneAndThePlayerWalksAway()
    {
        Ped dealer = CallDealer();
        Tick();
        Assert.True(dealer.Exists());
        Game.Player.Character.Position = DealerPosition;
        Press();
        // This is 60.662 north of DealerPosition (-1856.662 to -1796), far enough for the dealer
        // to leave.
        Game.Player.Character.Position = new Vector3(-18.9262f, -1796f, 24.97112f);
        Tick();
        Assert.False(dealer.Exists());
        Assert.Contains($"blip on {dealer} deleted", Output);
    }

    [Fact]
    public void PasserByIsAskedOnceAndPaysForWhatHeBuys()
    {
        Set("Player", "MethGramm", 100);
        World.CreatePed(default(PedHash), new Vector3(1, 0, 0));
        Tick();
        Assert.Contains("help Press ~INPUT_CONTEXT~ to talk to the pedestrian", Output);
        Press();
        // Stock started at 100; the next assertion checks that each gram sold paid 40.
        int sold = 100 - Saved;
        Assert.InRange(sold, 0, 20);
        Assert.Equal(sold * 40, Game.Player.Money);
        bool refusedOrReported = Output.Contains("GENERIC_NO") || Game.Player.WantedLevel >= 1 && Output.Contains("REPORT_CRIME");
        Tick();
        Assert.True(sold > 0 ? Output.Contains($"text ~r~- {sold}g") : refusedOrReported);
        Press();
        // The same passer-by is not offered again once he has been asked.
        Assert.DoesNotContain("pedestrian", Output);
    }

    [Fact]
    public void RivalComesFightsAndMayDropLootWhenKilled()
    {
        Ped rival = SpawnRival();
        Assert.Contains("notification Dealer Message A rival dealer is nearby. Eliminate him and take his meth.", Output);
        Assert.Contains($"blip on {rival} name Rival dealer", Output);
        Assert.InRange(((DateTime)RivalTime.GetValue(_mod) - DateTime.Now).TotalMinutes, 4.9, 14);
        Game.Player.Character.Position = rival.Position;
        Tick();
        Assert.True(rival.IsInCombatAgainst(Game.Player.Character));
        rival.Health = 0;
        Tick();
        int loot = Saved;
        Assert.InRange(loot, 0, 100);
        Assert.Contains($"blip on {rival} deleted", Output);
        Tick();
        Assert.Equal(loot > 0, Output.Contains($"text ~g~+ {loot}g"));
    }

    [Fact]
    public void RivalIsLetGoBeyond150MetresAndDeathWipesTheStockOnlyWhileHeIsAbout()
    {
        Set("Player", "MethGramm", 30);
        Ped rival = SpawnRival();
        // About 282.8 from the origin, well past the 150-metre limit.
        Game.Player.Character.Position = new Vector3(200, 200, 0);
        Tick();
        Assert.Contains($"{rival} no longer needed", Output);
        Game.Player.Character.Health = 0;
        Tick();
        Assert.Equal(30, Saved);
        SpawnRival();
        // The new rival is present when the player is still dead on the next frame, so this time
        // the stock is wiped.
        Assert.Equal(0, Saved);
    }

    [Fact]
    public void SettingsAreReadAndASaleOfTheLastGramRewritesTheStockAlone()
    {
        Set("Player", "MethGramm", 1);
        // A sell price of 3 makes the single gram pay exactly 3.
        Set("Settings", "sell_price", 3);
        string[] before = File.ReadAllLines(SettingsPath);
        // A passer-by may refuse, so up to 30 are tried until the one gram is sold.
        for (int i = 0; i < 30 && Saved == 1; i++)
        {
            World.CreatePed(default(PedHash), new Vector3(1, 0, 0));
            Press();
        }
        Assert.Equal(3, Game.Player.Money);
        // Every other line of the file must come back unchanged, including the ini writer's "key =
        // value" spacing.
        Assert.Equal(before.Select(line => line.StartsWith("MethGramm") ? "MethGramm = 0" : line), File.ReadAllLines(SettingsPath));
    }
}
