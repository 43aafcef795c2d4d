using System.Collections.Generic;

namespace LCF.Game
{
    // One day's score board for a match, and where a score would place on it.
    public sealed class DailyPace
    {
        public sealed class Entry
        {
            public string SteamId;
            public string Name;
            public long Score;
        }

        private string _matchId;
        private string _day;

        public void Start(string matchId, string day, bool? first)
        {
            // Repeating the same request keeps rows that are already loaded.
            if (_matchId == matchId && _day == day && First == first) return;
            _matchId = matchId; _day = day; First = first;
            Ready = false; Rows = new List<Entry>();
        }

        public bool Apply(string matchId, string day, bool first, List<Entry> rows)
        {
            // Rows answering a different match, day or first flag are rejected, as is any reply
            // before Start.
            if (First == null || First != first || _matchId != matchId ||
                _day != day || rows == null) return false;
            Rows = rows; Ready = true;
            return true;
        }

        // Where a score lands in a day's list: the place it would take, and the entry
        // it would sit right below.
        public static Projection Project(IReadOnlyList<Entry> rows, string self, long score)
        {
            var p = new Projection();
            // A score of 0 or less gets no place and no entry above it.
            if (score <= 0) return p;
            int above = 0;
            foreach (var r in rows)
            {
                // Your own row is skipped, and ties count as above. With rows 900, 500, 500, 300
                // and a score of 500, Place is 4 and Above is the second 500.
                if (r.SteamId == self || r.Score < score) continue;
                above++; p.Above = r;
            }
            p.Place = above + 1;
            return p;
        }

        public sealed class Projection
        {
            public int? Place;
            public Entry Above;
        }

        public IReadOnlyList<Entry> Rows { get; private set; } = new List<Entry>();
        public bool Ready { get; private set; }
        public bool? First { get; private set; }
    }
}
