using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

// The tests share the plugin's and the stand-ins' static state: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JunkBuyer.Tests
{
    /// <summary>The example's world in a temporary config folder, with the console log captured.</summary>
    public abstract class Host : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "junkbuyer-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Log = new StringWriter();
        protected readonly World World;
        private readonly TextWriter _console = Console.Out;

        protected Host()
        {
            Console.SetOut(Log);
            World = World.Create(Dir, "T");
        }

        protected string Cfg => Path.Combine(Dir, "elralix.JunkBuyer.cfg");
        protected string Ledger => Path.Combine(Dir, "elralix.JunkBuyer", "T.daily");

        /// <summary>Loads the plugin as BepInEx does and runs the frames that start it.</summary>
        protected void Start(params string[] settings)
        {
            if (settings.Length > 0)
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(Cfg, settings);
            }
            World.Load();
            World.Frames(1);
        }

        protected static int Count(ZDO chest, string prefab) =>
            World.Contents(chest).GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        protected string LastMessage => (string)World.Messages().Last()[1];

        public void Dispose()
        {
            Console.SetOut(_console);
            Directory.Delete(Dir, true);
        }
    }
}
