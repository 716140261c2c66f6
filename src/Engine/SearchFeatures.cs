/*
 * Holds one on/off switch per search technique, builds switch sets from a text spec and prints the
 * switches that are on. Parse clones a baseline (or Default) and edits the copy through
 * reflection, so neither the baseline nor the shared Default object is changed. ToString reads
 * every public field back the same way, so each public field must be a bool.
 */
namespace Chess.Engine
{
    using System;

    /// <summary>
    /// Search-technique switches for the engine; each flag turns one technique on.
    /// <see cref="Default"/> holds the shipped selection.
    /// </summary>
    public sealed class SearchFeatures
    {
        public bool Iir = false;
        public bool Improving;
        public bool HistLmr = false;
        public bool CounterMove;
        public bool ContHist;
        public bool Singular;
        public bool NullDyn = false;
        public bool QsTt;
        public bool HistLmr2 = false;
        public bool NullDyn2 = false;
        public bool BadCapPrune = false;
        public bool Razor = false;
        public bool RfpDeep = false;
        public bool LmpDeep = false;
        public bool AspSmall = false;

        /// <summary>The engine-wide default switches.</summary>
        public static SearchFeatures Default { get; set; } = new SearchFeatures
        {
            Improving = true,
            CounterMove = true,
            ContHist = true,
            Singular = true,
            QsTt = true,
        };

        /// <summary>
        /// A shallow copy is a full copy here, because every field is a bool.
        /// </summary>
        public SearchFeatures Clone() => (SearchFeatures)MemberwiseClone();

        /// <summary>
        /// "iir=on,razor=off" sets the listed switches over the given baseline
        /// ("all" sets every switch).
        /// </summary>
        public static SearchFeatures Parse(string spec, SearchFeatures baseline = null)
        {
            var f = (baseline ?? Default).Clone();
            // Empty items such as a trailing comma are dropped. For example, "razor=on,iir=0" sets
            // Razor on and Iir off and keeps every other value from the baseline.
            foreach (var raw in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = raw.Split('=');
                // An item without exactly one '=' is ignored silently, with no error.
                if (kv.Length != 2) continue;
                // Only "off", "0" or "false" turn a switch off, in any letter case. Any other
                // value turns it on, even an empty one.
                bool value = kv[1].Trim().ToLowerInvariant() is not ("off" or "0" or "false");
                string name = kv[0].Trim();
                if (name.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    // GetFields returns public fields only, so the static Default property is left
                    // alone.
                    foreach (var fi in typeof(SearchFeatures).GetFields()) fi.SetValue(f, value);
                    continue;
                }
                // The name is matched case-insensitively. An unknown name throws instead of being
                // ignored.
                var field = typeof(SearchFeatures).GetField(name, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (field == null)
                {
                    throw new ArgumentException("没有这个搜索开关：" + kv[0]);
                }
                field.SetValue(f, value);
            }
            return f;
        }

        public override string ToString()
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var fi in typeof(SearchFeatures).GetFields())
                if ((bool)fi.GetValue(this)) names.Add(fi.Name);
            // The enabled names are joined with '+' in the order reflection returns them. A fixed
            // placeholder text is returned when no switch is on.
            return names.Count == 0 ? "（无新功能）" : string.Join("+", names);
        }
    }
}
