/*
 * Holds per-status product counts and turns six of them into whole percentages that total exactly
 * 100 whenever anything was judged. The percentages are relative to Judged. The Pct properties
 * stay 0 until ComputePercents runs, so it must be called after the counts are set.
 */
using System;

namespace pos_app.Shared.Helpers
{
    public sealed class StatusCounts
    {
        public int Alive { get; init; }
        public int New { get; init; }
        public int Shortage { get; init; }
        public int Stagnant { get; init; }
        public int Catalog { get; init; }
        public int Trial { get; init; }
        public int ProbablyOut { get; init; }
        public int RunningOut { get; init; }
        public int Forgotten { get; init; }
        public int Loss { get; init; }

        /// <summary>
        /// Total leaves out Trial, ProbablyOut and RunningOut, and Judged also drops Catalog.
        /// </summary>
        public int Total => Alive + New + Shortage + Stagnant + Catalog + Forgotten + Loss;

        public int Judged => Alive + New + Shortage + Stagnant + Forgotten + Loss;


        public int AlivePct { get; private set; }
        public int NewPct { get; private set; }
        public int ShortagePct { get; private set; }
        public int StagnantPct { get; private set; }
        public int ForgottenPct { get; private set; }
        public int LossPct { get; private set; }


        /// <summary>
        /// Uses largest-remainder rounding: floor each share, then give the missing points to the
        /// shares with the biggest fractions. Example: 1 alive, 1 new and 1 shortage give 33.33
        /// each, the floors sum to 99, and one share becomes 34. Returns this for chaining.
        /// </summary>
        public StatusCounts ComputePercents()
        {
            var judged = Judged;
            // With nothing judged, every percentage is 0 rather than a division by zero.
            if (judged <= 0)
            {
                AlivePct = NewPct = ShortagePct = StagnantPct = ForgottenPct = LossPct = 0;
                return this;
            }

            var raw = new (Action<int> Set, double Value)[]
            {
                (v => AlivePct = v, Alive * 100.0 / judged),
                (v => NewPct = v, New * 100.0 / judged),
                (v => ShortagePct = v, Shortage * 100.0 / judged),
                (v => StagnantPct = v, Stagnant * 100.0 / judged),
                (v => ForgottenPct = v, Forgotten * 100.0 / judged),
                (v => LossPct = v, Loss * 100.0 / judged)
            };

            var floors = new int[raw.Length];
            var sum = 0;
            for (var i = 0; i < raw.Length; i++)
            {
                floors[i] = (int)Math.Floor(raw[i].Value);
                sum += floors[i];
            }


            var order = new int[raw.Length];
            for (var i = 0; i < raw.Length; i++) order[i] = i;
            // Sorts the indexes by descending fractional part. Array.Sort is unstable, so ties may
            // go either way.
            Array.Sort(order, (a, b) =>
                (raw[b].Value - floors[b]).CompareTo(raw[a].Value - floors[a]));
            // Each floor drops less than 1 point, so the deficit stays below 6 and no index gets
            // more than one extra point.
            for (var deficit = 100 - sum; deficit > 0; deficit--)
                floors[order[(100 - sum - deficit) % raw.Length]]++;

            for (var i = 0; i < raw.Length; i++) raw[i].Set(floors[i]);
            return this;
        }
    }
}
