using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RalneRia;
using Xunit;

namespace RalneRia.Tests
{
    // The program makes one RegCollection, whose status thread never ends and appends to the Log file:
    // the tests share one, as the window does.
    public class RegsFixture
    {
        public const string Map = "RegMap/registers.json";
        public readonly RegCollection Regs = new RegCollection();

        // The shipped map loaded again and the status lines of earlier tests dropped.
        public RegCollection Fresh()
        {
            this.Regs.LoadFromJson(Map);
            this.Regs.StatusOut.Clear();
            return this.Regs;
        }

        public static bool Eventually(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public bool StatusShows(string text)
        {
            return Eventually(() => this.Regs.StatusOut.Any(line => line.Contains(text)));
        }
    }

    [CollectionDefinition("Regs")]
    public class RegsCollection : ICollectionFixture<RegsFixture>
    {
    }
}
