/*
 * Gathers a takeoff's results: nine plain counters, rooms with areas, notes, ids and tags, and two
 * category tallies sharing one increment helper. The total converts summed room area to square
 * metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace App.Dialogs
{
    internal sealed class TakeoffReport
    {
        public int RoomCount;
        public int WallCount;
        public int UnreadableRoomCount;
        public int OpeningCount;
        public int OutlineCount;
        public int HoleCount;
        public int UnenclosedRoomCount;
        public int HiddenCount;
        public int BelowToleranceCount;

		public readonly List<LoopArea> Rooms = new List<LoopArea>();
        public readonly List<string> Notes = new List<string>();

        public double Tolerance = 0.5;
        public string Title = Localization.Messages.e();

        /// <summary>
        /// Keys compare ordinally, so keys that differ only in case are tallied separately.
        /// </summary>
        public readonly Dictionary<string, int> PrimaryCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> SecondaryCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        public readonly List<long> PrimaryIds = new List<long>();
        public readonly List<long> ElementIds = new List<long>();
        public readonly List<string> Tags = new List<string>();

        public bool HasOpenEdges;

        public void CountPrimary(string key)
        {
            Increment(PrimaryCounts, key);
        }

        public void CountSecondary(string key)
        {
            Increment(SecondaryCounts, key);
        }

        private static void Increment(Dictionary<string, int> counts, string key)
        {
            // A missing key leaves current at zero, so the first call stores 1; a null key throws.
            counts.TryGetValue(key, out int current);
            counts[key] = current + 1;
        }

        public double TotalArea()
        {
            // One square foot is exactly 0.09290304 m², so 100 sq ft gives 9.290304. With no rooms
            // the total is 0.
            return Rooms.Sum(room => room.AreaSqFt) * 0.09290304;
        }
    }
}
