// Plain stand-in for the game's .NET script API (GTA, GTA.Math, GTA.UI, GTA.Native); the game itself is not
// here. It keeps the state the mod reads (the player, money, wanted level, peds) and writes what the game would
// show or play to standard output, one line each.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    internal static class Output
    {
        public static void Line(params object[] values)
        {
            Console.WriteLine(string.Join(" ", values));
        }
    }

    public enum Control { Context }
    public enum PedHash { }
    public enum WeaponHash { Pistol, Knife }
    public enum AnimationFlags { None, UpperBodyOnly }
    public enum WindowTitle { }
    public enum BlipSprite { }
    public enum BlipColor { Green, Red }

    public class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;

        public static void Wait(int ms)
        {
            // This stub blocks the calling thread with Thread.Sleep, whereas the real script API's
            // Wait hands control back to the game until the time has passed.
            Thread.Sleep(ms);
        }

        // The host's part: one frame of the script; a control pressed counts for that frame only.
        public void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
            Game.JustPressed = null;
        }

        public void RaiseKeyDown(Keys key)
        {
            KeyDown?.Invoke(this, new KeyEventArgs(key));
        }
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();
        /// <summary>
        /// Never set in this stub, so it is always false; the game reports whether it is paused.
        /// </summary>
        public static bool IsPaused { get; }
        public static Control? JustPressed { get; set; }

        public static bool IsControlJustPressed(Control control) => JustPressed == control;

        // What the player types: one line of standard input, cut to the length given.
        public static string GetUserInput(WindowTitle title, string defaultText, int maxLength)
        {
            Output.Line("keyboard, at most", maxLength, "characters");
            string text = Console.ReadLine() ?? defaultText;
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }

    public class Player
    {
        private int _money;
        private int _wantedLevel;

        public Ped Character { get; } = new Ped(new Vector3(0, 0, 0));

        public int Money
        {
            get => _money;
            set
            {
                _money = value;
                Output.Line("money", value);
            }
        }

        public int WantedLevel
        {
            get => _wantedLevel;
            set
            {
                _wantedLevel = value;
                Output.Line("wanted level", value);
            }
        }
    }

    public class Ped
    {
        private static int _nextHandle = 1;
        private bool _exists = true;

        internal Ped(Vector3 position)
        {
            Handle = _nextHandle++;
            Position = position;
            Task = new TaskInvoker(this);
            Weapons = new WeaponCollection(this);
            World.Peds.Add(this);
        }

        public int Handle { get; }
        public Vector3 Position { get; set; }
        public int Health { get; set; } = 100;
        public bool IsAlive => Health > 0;
        public bool IsDead => !IsAlive;
        public TaskInvoker Task { get; }
        public WeaponCollection Weapons { get; }
        public float Heading { set => Output.Line(this, "heading", value); }
        public bool BlockPermanentEvents { set => Output.Line(this, "blocks events", value); }

        public bool Exists() => _exists;
        /// <summary>
        /// Always false in this stub, unlike the game, which reports whether the ped actually sits
        /// in a vehicle.
        /// </summary>
        public bool IsInVehicle() => false;
        public bool IsInCombatAgainst(Ped target) => Task.Opponent == target;
        public Blip AddBlip() => new Blip(this);
        public void MarkAsNoLongerNeeded() => Output.Line(this, "no longer needed");
        public void PlayAmbientSpeech(string speech) => Output.Line(this, "says", speech);
        public override string ToString() => "ped " + Handle;

        public void Delete()
        {
            _exists = false;
            World.Peds.Remove(this);
            Output.Line(this, "deleted");
        }
    }

    public class TaskInvoker
    {
        private readonly Ped _ped;
        internal Ped Opponent;

        internal TaskInvoker(Ped ped)
        {
            _ped = ped;
        }

        public void FightAgainst(Ped target)
        {
            Opponent = target;
            Output.Line(_ped, "fights", target);
        }

        public void WanderAround() => Output.Line(_ped, "wanders around");
        public void ClearAllImmediately() => Output.Line(_ped, "stops all tasks");
        public void TurnTo(Ped target) => Output.Line(_ped, "turns to", target);
        public void FleeFrom(Ped target) => Output.Line(_ped, "flees from", target);

        /// <summary>
        /// The blend-in speed is ignored here; the game uses it to fade the animation in.
        /// </summary>
        public void PlayAnimation(string dictionary, string name, float blendIn, int duration, AnimationFlags flags)
        {
            Output.Line(_ped, "plays", dictionary, name, duration, flags);
        }
    }

    public class WeaponCollection
    {
        private readonly Ped _ped;

        internal WeaponCollection(Ped ped)
        {
            _ped = ped;
        }

        public void Give(WeaponHash weapon, int ammo, bool equipNow, bool isAmmoLoaded)
        {
            Output.Line(_ped, "gets", weapon, ammo);
        }
    }

    public class Blip
    {
        private readonly Ped _ped;

        internal Blip(Ped ped)
        {
            _ped = ped;
            Output.Line("blip on", ped);
        }

        public BlipSprite Sprite { set => Output.Line("blip on", _ped, "sprite", (int)value); }
        public BlipColor Color { set => Output.Line("blip on", _ped, "color", value); }
        public string Name { set => Output.Line("blip on", _ped, "name", value); }
        public void Delete() => Output.Line("blip on", _ped, "deleted");
    }

    public struct Model
    {
        internal PedHash Hash;

        public static implicit operator Model(PedHash hash) => new Model { Hash = hash };

        // The game loads the model here; the stand-in has nothing to load.
        public void Request()
        {
        }
    }

    public static class World
    {
        internal static readonly List<Ped> Peds = new List<Ped>();

        public static float GetDistance(Vector3 a, Vector3 b)
        {
            return (float)System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
        }

        public static Ped[] GetNearbyPeds(Vector3 position, float radius)
        {
            return Peds.Where(p => GetDistance(p.Position, position) <= radius).ToArray();
        }

        public static Ped CreatePed(Model model, Vector3 position)
        {
            var ped = new Ped(position);
            Output.Line(ped, "appears, model", (int)model.Hash, "at", position);
            return ped;
        }

        // There are no streets here: the point itself is the nearest.
        public static Vector3 GetNextPositionOnStreet(Vector3 position) => position;
    }

    public static class Audio
    {
        public static void PlaySoundFrontend(string sound, string soundSet) => Output.Line("sound", sound, soundSet);
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        private static readonly Random Random = new Random();
        internal readonly float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        // A point at that distance in a random direction on the ground plane.
        public Vector3 Around(float distance)
        {
            double angle = Random.NextDouble() * 2 * System.Math.PI;
            return new Vector3(X + distance * (float)System.Math.Cos(angle), Y + distance * (float)System.Math.Sin(angle), Z);
        }

        public override string ToString() => X + " " + Y + " " + Z;
    }
}

namespace GTA.UI
{
    public enum Font { ChaletLondon }
    public enum Alignment { Center, Left }
    public enum NotificationIcon { }

    public static class Screen
    {
        public static void ShowHelpTextThisFrame(string text) => Output.Line("help", text);
    }

    public static class Notification
    {
        /// <summary>
        /// The icon, blinking and save-to-brief arguments are ignored in this stub, which shows
        /// nothing on screen.
        /// </summary>
        public static void Show(NotificationIcon icon, string sender, string subject, string message, bool blinking, bool saveToBrief)
        {
            Output.Line("notification", sender, subject, message.Replace('\n', ' '));
        }
    }

    public class TextElement
    {
        private readonly string _caption;
        private readonly PointF _position;

        /// <summary>
        /// Scale, color, font and alignment are dropped in this stub, and Outline has no effect on
        /// Draw.
        /// </summary>
        public TextElement(string caption, PointF position, float scale, Color color, Font font, Alignment alignment)
        {
            _caption = caption;
            _position = position;
        }

        public bool Outline { get; set; }
        public void Draw() => Output.Line("text", _caption, "at", _position.X, _position.Y);
    }
}

namespace GTA.Native
{
    public enum Hash : ulong { REPORT_CRIME }

    public static class Function
    {
        /// <summary>
        /// This stub only prints the native and its arguments; the game would run it.
        /// </summary>
        public static void Call(Hash hash, params object[] arguments) => Output.Line("native", hash, string.Join(" ", arguments));
    }
}
