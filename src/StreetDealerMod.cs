/*
 * Runs a street meth-dealing loop for GTA V. A phone contact spawns a supplier ped at a configured
 * spot, and buying from him adds grams to a stock kept in an ini file. Selling to nearby
 * pedestrians turns grams into money, with a chance of refusal or a police report. Every tick
 * OnTick reloads settings and stock from the ini, draws the stock overlay, and then checks the
 * dealer, nearby peds and a timed rival. Each stock change is written back at once with SaveData,
 * because the next tick's LoadData replaces the in-memory stock with the file's value. Overlay
 * visibility and the +/- popup are shared flags set by the phone handler, trades and rival events.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using GTA.Native;
using iFruitAddon2;


public class StreetDealerMod : GTA.Script
{
    // --- KONFIGURATION (Lade-Variablen) ---
    private int _lastChangeAmount = 0;
    /// <summary>
    /// Relative path into the scripts folder; LoadData reads it every tick and SaveData writes to
    /// it.
    /// </summary>
    private string _configPath = Path.Combine("scripts", "StreetDealerSettings.ini");
    /// <summary>
    /// The popup is drawn only while this flag is set and _popupDisplayTime lies ahead. _isBuying
    /// picks a green plus for a gain or a red minus for a sale.
    /// </summary>
    private bool _showPopup = false;
    private bool _isBuying = false;

    // --- VARIABLEN ---
    private Ped _dealerPed;
    private Ped _rivalDealer;
    private iFruitAddon2.CustomiFruit _phone;
    private GTA.Math.Vector3 _dealerPos;
    private Blip _dealerBlip;
    private Blip _rivalBlip;
    private DateTime _popupDisplayTime;
    
    // Rival-Timer
    private DateTime _nextRivalSpawnTime;
    /// <summary>
    /// True from SpawnRivalDealer until DespawnRival; it blocks a second spawn and enables the
    /// rival checks.
    /// </summary>
    private bool _rivalActive = false;
    private bool _showOverlay = true;
    /// <summary>
    /// Handles of pedestrians already approached; the passerby filter skips them, so each ped can
    /// be offered meth at most once.
    /// </summary>
    private List<int> _behandeltePeds = new List<int>();

    // HUD Elemente
    private TextElement _methDisplay;

    // Geladene Werte
    private int _buyPricePerGram;
    private int _sellPricePerGram;
    private int _methInventory;
    private float _dealerHeading;
    private bool _keepDealer;
    private Keys _toggleKey;

    public StreetDealerMod()
    {
                // Initial Timer: Der erste Rival kommt frühestens nach 2 Minuten
        _nextRivalSpawnTime = DateTime.Now.AddMinutes(2);
                // Phone Setup
        SetupPhone();

                // OnTick runs every script frame; OnKeyDown only toggles the overlay.
                Tick += OnTick;
        KeyDown += OnKeyDown;

            }

    private void OnTick(object sender, EventArgs e)
    {
                // Keeps the custom phone and its contact menu running; the Dealer contact's
                // Answered handler depends on it.
                _phone.Update();
		Function.Call((Hash)0x9FD90732F56403CE, "Ped_Has_Been_Approached", 2 );
        // Dateipfade und Stats laden
        LoadData();
        // The overlay shows the stock value that was just loaded from the file.
        DrawBestand();
	var player = Game.Player;
        // 1. Interaktion mit Haupt-Dealer (E-Taste)
        if (_dealerPed != null && _dealerPed.Exists())
        {
            float distToDealer = World.GetDistance(player.Character.Position, _dealerPed.Position);
            
            // Within 2 m the help text is shown each frame, and one press of Context starts a
            // single trade.
            if (distToDealer < 2.0f)
            {
                GTA.UI.Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to do business with the dealer");
                if (Game.IsControlJustPressed(GTA.Control.Context))
                {
                    HandleDealerTrade();
                    _keepDealer=false;
                }
            }
            else if(distToDealer > 50){
                // _keepDealer is set by SpawnDealer and cleared only after a trade, so a dealer who
                // was called but never visited is not removed at 50 m; once business is done,
                // walking away deletes him and his blip.
                if(!_keepDealer){
                    _dealerPed.Delete();
                    _dealerBlip.Delete();
               }
            }
        }

        // 2. Interaktion mit Passanten (E-Taste)
 
        if (_methInventory > 0)
        {
            // Only searched when there is stock, so pedestrians are never offered an empty sale.
            Ped[] nearbyPeds = World.GetNearbyPeds(Game.Player.Character.Position, 3.0f);
            foreach (var p in nearbyPeds)
            {
                // Skips the player, both dealers, dead peds, peds in vehicles and already handled
                // handles.
                if (p.Exists() && p.IsAlive && !p.IsInVehicle() && p != _rivalDealer && p != Game.Player.Character && p != _dealerPed && !_behandeltePeds.Contains(p.Handle))
                {
                    
                    GTA.UI.Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to talk to the pedestrian");
                    if (Game.IsControlJustPressed(GTA.Control.Context))
                    {
                        // The break after the sale ensures one press sells to only one ped, even
                        // when several are in range.
                        _behandeltePeds.Add(p.Handle);
                        HandlePedSale(p);
                        break;
                    }
                    
                }
                
            }
            
        }

        // 3. Rival-Spawn Logik
        if (!_rivalActive && DateTime.Now > _nextRivalSpawnTime)
        {
                // The overlay is hidden while the notification shows; Script.Wait pauses this
                // script for 5 s before restoring it.
                _showOverlay = false;
		         DrawNotification("Message", "A rival dealer is nearby.\nEliminate him and take his meth.");
      		 // SpawnRivalDealer sets _rivalActive and a new timer, so this branch does not run
      		 // again on the next tick.
      		 SpawnRivalDealer();
		Script.Wait(5000);
		_showOverlay = true;
        }

        // 4. Rival-Logik (Despawn & Kampf)
        if (_rivalActive && _rivalDealer.Exists())
        {
            float distToRival = World.GetDistance(player.Character.Position, _rivalDealer.Position);
            
            // Despawn wenn Spieler zu weit weg
            if (distToRival > 150f)
            {
                // Beyond 150 m the rival is released to the game instead of fighting.
                DespawnRival();
            }
            // Kampf wenn Distanz < 8m
            else if (distToRival < 8f && !_rivalDealer.IsInCombatAgainst(Game.Player.Character))
            {
                // The IsInCombatAgainst check stops the fight task from being reissued every
                // frame.
                _rivalDealer.Task.FightAgainst(Game.Player.Character);
            }

            // Spieler gestorben? Wert auf 0, Save & Despawn
            if (Game.Player.Character.IsDead)
            {
                // Dying while a rival is active loses all stock. Saving is needed because
                // otherwise the next LoadData would restore it.
                if (_methInventory > 0)
                {
                    _methInventory = 0;
                    SaveData();
                }
                DespawnRival();
                    }

            // Rival gestorben? 70% Chance Loot
            if (_rivalDealer.IsDead)
            {
                // Next(0, 100) returns 0 to 99, so the values 0 to 69 give loot (70%), worth 1 to
                // 100 grams.
                Random rnd = new Random();
                if (rnd.Next(0, 100) < 70)
                {
                    int reward = rnd.Next(1, 101);
                    _methInventory += reward;
                    _lastChangeAmount = reward;
                    _isBuying = true;
                    _popupDisplayTime = DateTime.Now.AddSeconds(3);
                    _showPopup = true;
                    SaveData();
                }
                // The body stays for 2 s before the rival is released.
                Script.Wait(2000);
                DespawnRival();
            }
        }
    }
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // _toggleKey comes from the OverlayKey setting and falls back to F11.
        if (e.KeyCode == _toggleKey)
        {
            _showOverlay = !_showOverlay;
        }
    }
    // --- HILFSMETHODEN ---
    private void SetupPhone()
    {
        // Registers one contact named Dealer on the phone; answering it runs the handler below.
        _phone = new  iFruitAddon2.CustomiFruit();
        var dealerContact = new iFruitContact("Dealer") { Icon = ContactIcon.Blank };
        // Hides the overlay, shows the message after 2 s, spawns the dealer after another 2 s,
        // closes the phone and restores the overlay 2.5 s later.
        dealerContact.Answered += (sender) => {

_showOverlay = false;
Script.Wait(2000);

DrawNotification("Message", "Yeah, I have more.\nCome to my location!");

Script.Wait(2000);
SpawnDealer();
_phone.Close();
		 Script.Wait(2500);
_showOverlay = true;
        };
        _phone.Contacts.Add(dealerContact);
    }

/// <summary>
/// Every value has a default, so missing keys or a missing file still yield usable settings.
/// OverlayKey is parsed case-insensitively, so "f10" gives Keys.F10, and an unknown name falls back
/// to F11.
/// </summary>
private void LoadData() {
    ScriptSettings config = ScriptSettings.Load(_configPath);
    _methInventory = config.GetValue<int>("Player", "MethGramm", 0);
	string keyName = config.GetValue<string>("Settings", "OverlayKey", "F11");
	if (!Enum.TryParse<Keys>(keyName, true, out _toggleKey))
    {
        _toggleKey = Keys.F11;
    }
    _buyPricePerGram = config.GetValue<int>("Settings", "buy_price", 25);
    _sellPricePerGram = config.GetValue<int>("Settings", "sell_price", 40);
    
    float x = config.GetValue<float>("Settings", "DealerX", -18.9262f);
    float y = config.GetValue<float>("Settings", "DealerY", -1856.662f);
    float z = config.GetValue<float>("Settings", "DealerZ", 24.97112f);
    _dealerHeading = config.GetValue<float>("Settings", "DealerH", 325.0383f);
    
    _dealerPos = new GTA.Math.Vector3(x, y, z);
}

    /// <summary>
    /// Reloads the file and changes only MethGramm, so the other settings are kept as they are in
    /// the file.
    /// </summary>
    private void SaveData()
    {
        ScriptSettings config = ScriptSettings.Load(_configPath);
        config.SetValue("Player", "MethGramm", _methInventory);
        config.Save();
    }

    private void SpawnDealer()
    {
        // A dealer from an earlier call leaves with his blip before the new one appears.
        if (_dealerPed != null && _dealerPed.Exists())
        {
            _dealerPed.Delete();
            _dealerBlip.Delete();
        }
         // Keeps the new dealer from being deleted at 50 m until the player has traded with him.
         _keepDealer = true;
        // The ped is placed at the configured position and heading from LoadData.
        _dealerPed = World.CreatePed((PedHash)1746653202, _dealerPos);
        _dealerPed.Heading = _dealerHeading;
        _dealerBlip = _dealerPed.AddBlip();
        _dealerBlip.Sprite = (BlipSprite)108;
        _dealerBlip.Color = BlipColor.Green;
        _dealerBlip.Name = "Meth Dealer";
    }

    private void SpawnRivalDealer()
    {
	    Random rnd = new Random();
        // Picks a point about 60 m around the player and moves it to the nearest street position.
        GTA.Math.Vector3 spawnPos = World.GetNextPositionOnStreet(Game.Player.Character.Position.Around(60f));
        
        Model[] rivalModels = { (PedHash)(-198252413), (PedHash)1309468115, (PedHash)(-1109568186) };
        Model selectedModel = rivalModels[rnd.Next(rivalModels.Length)];
        
        // The model is requested before CreatePed uses it.
        selectedModel.Request();
        _rivalDealer = World.CreatePed(selectedModel, spawnPos);
        _rivalDealer.BlockPermanentEvents = false;
        _rivalDealer.Task.WanderAround();
        _rivalBlip = _rivalDealer.AddBlip();
        _rivalBlip.Sprite = (BlipSprite)270;
    _rivalBlip.Color = BlipColor.Red;
        _rivalBlip.Name = "Rival dealer";

        // 0 to 29 gives a pistol with 100 rounds, 30 to 59 a knife, and 60 to 99 leaves the rival
        // unarmed (30/30/40%).
        int gun = rnd.Next(0, 100);
        if (gun < 30) _rivalDealer.Weapons.Give(WeaponHash.Pistol, 100, true, true);
        else if (gun < 60) _rivalDealer.Weapons.Give(WeaponHash.Knife, 1, true, true);

        _rivalActive = true;
        // Next(5, 15) excludes its upper bound, so the next spawn comes 5 to 14 minutes after this
        // one.
        _nextRivalSpawnTime = DateTime.Now.AddMinutes(rnd.Next(5, 15)); // Nächster Rival in 5-14 Min
    }

    /// <summary>
    /// The ped is released rather than deleted, and clearing _rivalActive lets the timer spawn the
    /// next rival.
    /// </summary>
    private void DespawnRival()
    {
        if (_rivalBlip != null) _rivalBlip.Delete();
        if (_rivalDealer != null) _rivalDealer.MarkAsNoLongerNeeded();
        _rivalActive = false;
    }

    /// <summary>
    /// After a 2 s handshake, the player types an amount of up to 10 characters. Text that is not a
    /// number, or a number of zero or less, ends the trade with no effect.
    /// </summary>
    private void HandleDealerTrade()
    {
        _dealerPed.Task.PlayAnimation("mp_ped_interaction", "handshake_guy_a", 8.0f, 2000, AnimationFlags.None);
        Game.Player.Character.Task.PlayAnimation("mp_ped_interaction", "handshake_guy_a", 8.0f, 2000, AnimationFlags.None);
        Script.Wait(2000);

        string input = Game.GetUserInput((WindowTitle)12, "", 10);
        if (int.TryParse(input, out int amount) && amount > 0)
        {
            // Computed as long so amount times price cannot overflow before the comparison; for
            // example, 100 g at 25 costs 2500. Once cost is at most Money, the int cast fits.
            long cost = (long)amount * _buyPricePerGram;
            if (Game.Player.Money >= cost)
            {
                Game.Player.Money -= (int)cost;
                _methInventory += amount;
                _lastChangeAmount = amount;
                _isBuying = true;
                _popupDisplayTime = DateTime.Now.AddSeconds(3);
                _showPopup = true;
                SaveData();
                Audio.PlaySoundFrontend("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
            }
            else {  
	           // If the player lacks the money, only an error sound plays and the stock is
	           // unchanged.
	           Audio.PlaySoundFrontend("ERROR", "HUD_AMMO_SHOP_SOUNDSET");
            }
        }
    }

    /// <summary>
    /// The ped is made to ignore events and turn to the player, and then one roll decides the
    /// outcome.
    /// </summary>
    private void HandlePedSale(Ped target)
    {
        _behandeltePeds.Add(target.Handle); 
        target.BlockPermanentEvents = true;
        target.Task.ClearAllImmediately();
        target.Task.TurnTo(Game.Player.Character);
        Script.Wait(1000);
        Random rnd = new Random();
        int result = rnd.Next(0, 100);

        // 0 to 59 is a sale (60%), 60 to 94 a refusal (35%), and 95 to 99 a police report (5%).
        if (result < 60) // KAUF
        {
            PlayDealAnimation(target);
	    Audio.PlaySoundFrontend("PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
            Game.Player.Character.PlayAmbientSpeech("GENERIC_THANKS");
            target.PlayAmbientSpeech("GENERIC_HI");
            // Rolls 1 to 20 grams, capped at the stock. With 5 g left and a roll of 12, it sells 5
            // g for 5 × 40 = 200 at the default price.
            int gramAmount = rnd.Next(1, 21);
            if (gramAmount > _methInventory) gramAmount = _methInventory;
            _methInventory -= gramAmount;
            int profit = gramAmount * _sellPricePerGram;
            Game.Player.Money += profit;
            SaveData();
            _lastChangeAmount = gramAmount;
            // A false value makes the popup show a red minus.
            _isBuying = false;
            _popupDisplayTime = DateTime.Now.AddSeconds(3);
            _showPopup = true;
        }   
        else if (result >= 60 && result < 95) // ABLEHNUNG
        {
            target.PlayAmbientSpeech("GENERIC_NO");
            target.Task.PlayAnimation("mp_player_int_upper_no", "mp_player_int_no_enter", 8.0f, 1000, AnimationFlags.UpperBodyOnly);
            Audio.PlaySoundFrontend("ERROR", "HUD_AMMO_SHOP_SOUNDSET");
    	    target.Task.WanderAround();
        }
        else // POLIZIST
        {
            target.PlayAmbientSpeech("GENERIC_FRIGHTENED_HIGH");
            target.Task.PlayAnimation("random@flee@panic", "panic_loop", 8.0f, 1000, AnimationFlags.UpperBodyOnly);
            Audio.PlaySoundFrontend("Bed", "Wasted_Soundset");
            target.PlayAmbientSpeech("GENERIC_FRIGHTENED_HIGH");
	        target.Task.FleeFrom(Game.Player.Character);
            
            // Polizei Wanted-Level
            if (Game.Player.WantedLevel < 1)
            {
  		// The wanted level is only raised to 1; a higher level is kept.
  		Game.Player.WantedLevel = 1;	
            }
            
            Function.Call(Hash.REPORT_CRIME, Game.Player.Character, 1, 100); 
        }
        
        // Runs after every outcome, giving the ped back to normal behaviour.
        target.BlockPermanentEvents = false;
        target.MarkAsNoLongerNeeded();
    }

    /// <summary>
    /// Both peds play the same give/take clip, and the 2 s wait makes the sale continue only after
    /// it.
    /// </summary>
    private void PlayDealAnimation(Ped target)
    {
        Game.Player.Character.Task.PlayAnimation("mp_common", "givetake2_a", 8.0f, 2000, AnimationFlags.None);
        target.Task.PlayAnimation("mp_common", "givetake2_a", 8.0f, 2000, AnimationFlags.None);
        Script.Wait(2000);
    }
private void DrawNotification(string topic, string message)
{
  // The sender is always shown as "Dealer", with the topic as the subject line.
  GTA.UI.Notification.Show((GTA.UI.NotificationIcon)14, "Dealer", topic, message, false, false);
}

/// <summary>
/// Called every tick and draws nothing while the overlay is off or the game is paused. Positions
/// are fractions scaled to 1280x720 UI space, so 0.05 and 0.77 become about (64, 554).
/// </summary>
public void DrawBestand()
{
    if (!_showOverlay || Game.IsPaused) return;
    
    float xPos = 0.05f; // Etwas mehr Platz links
    float yPos = 0.77f; 

    // A new element is built each frame, and Draw shows it for this frame only.
    _methDisplay = new TextElement($"Meth Stock: ~b~{_methInventory}g", 
        new PointF(xPos * 1280, yPos * 720), 0.35f, Color.White, GTA.UI.Font.ChaletLondon, Alignment.Center);
    _methDisplay.Outline = true;
    _methDisplay.Draw();

    // Status-Popup (Kauf/Verkauf)
    if (_showPopup && DateTime.Now < _popupDisplayTime)
    {
        // 0.10 × 1280 puts the popup at 128 px, on the same row as the stock text.
        float popupX = xPos + 0.05f; // 64px Abstand nach rechts
        string sign = _isBuying ? "~g~+" : "~r~-";
        
        TextElement resultDisplay = new TextElement(
            $"{sign} {_lastChangeAmount}g", 
            new PointF(popupX * 1280, yPos * 720), 
            0.35f, 
            Color.White, 
            GTA.UI.Font.ChaletLondon, 
            Alignment.Left
        );
        resultDisplay.Outline = true;
        resultDisplay.Draw();
    }
}
}
