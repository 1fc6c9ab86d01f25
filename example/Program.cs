// The start: plays the host's part (BepInEx creates the plugin, the game runs its frames, a player and an admin act) and prints what came back.
using System;
using System.IO;
using System.Linq;
using Elralix.Admin;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // Create has to run before Load. It sets Paths.ConfigPath, which the plugin's base
            // constructor reads to place its .cfg file, and it builds the object database, chests
            // and signs the plugin works on.
            World world = World.Create(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
            world.Load();
            // These frames run while both chests are still empty, so every plugin pass before the
            // deposits sees no items.
            world.Frames(3);

            world.Deposit(world.SellChest, World.New("Resin", 20), World.New("TrophyBoar", 3),
                World.New("Copper", 10), World.New("SwordBronze"));
            world.Deposit(world.SalvageChest, World.New("SwordBronze", quality: 2), World.New("SwordIron"),
                World.New("Club"), World.New("Resin", 10));
            world.Frames(1);

            // World.CommandFile is the plugin GUID plus ".command" in the config folder, and the
            // Frames call right after it gives the plugin an Update in which that file exists.
            File.WriteAllText(World.CommandFile, "status");
            world.Frames(1);
            // AdminChannel.Send only queues each line, and its answer callback runs later, when
            // AdminChannel.Tick drains the queue. The first word of each line picks the module, so
            // all three lines go to the module registered as "buyer", with the rest of the line as
            // its argument.
            foreach (string line in new[] { "buyer ui", "buyer reset Bjorn", "buyer nosuchverb" })
                AdminChannel.Send(line, "Admin", "Steam_76561198000000002",
                    answer => Console.WriteLine($"> {line}\n{answer}"));
            world.Frames(1);

            // Messages gives the parameter array of each "ShowMessage" call routed to the player's
            // peer uid, in the order sent, and index 1 of each array is printed.
            foreach (object[] message in world.Messages())
                Console.WriteLine("Игроку: " + message[1]);
            Print("Сундук скупки", world.SellChest);
            Print("Сундук разборки", world.SalvageChest);
            Console.WriteLine("Табличка скупки: " + world.SellSign.GetString(ZDOVars.s_text));
            Console.WriteLine("Табличка разборки: " + world.SalvageSign.GetString(ZDOVars.s_text));
        }

        /// <summary>
        /// Lists each stack as prefab name and count, and adds the level only when quality is above
        /// 1: SwordBronze at quality 2 prints with a level, while quality 1 prints none.
        /// </summary>
        private static void Print(string title, ZDO chest) =>
            Console.WriteLine(title + ": " + string.Join(", ", World.Contents(chest).GetAllItems()
                .Select(i => $"{i.m_dropPrefab.name} ×{i.m_stack}" + (i.m_quality > 1 ? $" (уровень {i.m_quality})" : ""))));
    }
}
