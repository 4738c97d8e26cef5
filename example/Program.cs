// The script host's part: creates the mod, then each line of standard input is one frame, its action first,
// then one tick. The stand-ins in stubs/ play the game; what they write is what the player sees and hears.
using System;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using iFruitAddon2;

public static class Program
{
    public static void Main()
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        var mod = new StreetDealerMod();
        Console.WriteLine("player is " + Game.Player.Character);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string argument = words.Length > 1 ? words[1] : "";
            switch (words.FirstOrDefault())
            {
                case "goto":
                    Game.Player.Character.Position = Point(words);
                    break;
                case "ped":
                    World.CreatePed(default(PedHash), Point(words));
                    break;
                case "press":
                    Game.JustPressed = GTA.Control.Context;
                    break;
                case "key":
                    mod.RaiseKeyDown((Keys)Enum.Parse(typeof(Keys), argument, true));
                    break;
                case "call":
                    CustomiFruit.Call(argument);
                    break;
                case "kill":
                    World.GetNearbyPeds(Game.Player.Character.Position, float.MaxValue).First(p => p.Handle == int.Parse(argument)).Health = 0;
                    Console.WriteLine("ped " + argument + " dies");
                    break;
                case "money":
                    Game.Player.Money = int.Parse(argument);
                    break;
            }
            mod.RaiseTick();
        }
    }

    private static Vector3 Point(string[] words)
    {
        return new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
    }
}
