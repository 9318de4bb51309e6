using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxreNia
{
    /// <summary>
    /// A run reduced to the fields the curves need. Summaries get saved next to the copies.
    /// </summary>
    internal sealed class RunSummary
    {
        public string Path;
        public long Size;
        public long Sequence;            // localSequenceNumber, the run's place in the game's own list
        public DateTime StartedLocal;    // as the game wrote it, local time
        public DateTime StartedUtc;
        public DateTime EndedUtc;
        public string Result;            // "Victory", or how else the run ended
        public string EndReason;         // "DefeatTimeUp" when time ran out, ...
        public double ElapsedSeconds;
        public string GameMode;          // mikagemode, hardmikagemode, nightmare
        public string Difficulty;
        public string Mission;           // specialMissionId, or the mission from the Mission Control markers
        public string CustomMissionName; // the title Mission Control recorded, when there is one
        public string[] Patrons;
        public int RepaymentsDone;
        public int RepaymentsTarget;
    }

    internal static class RunData
    {
        private const string Suffix = ".run.json";
        private const string IndexName = "summaries.v1.json";

        // Parsed files are kept for the whole session, and their summaries are saved so
        // the next session does not open run after run again. The file name is the key;
        // a copy whose size changed is summarized again.
        private static readonly Dictionary<string, RunSummary> Cache = new Dictionary<string, RunSummary>();
        private static Dictionary<string, RunSummary> _index;

        // The game's own folder is where the copies are made from, and the mod's runs
        // folder is where everything is read from afterwards. This way the game can
        // move or rotate its history and the graph still has every run; existing
        // copies are never overwritten or removed either.
        private static string GameDirectory()
        {
            return Path.Combine(
                Path.Combine(Utility.SaveData.ApplicationStorageContext.PersistentDataRoot, BaseSystem.BuildDefinition.GetRunHistoryDirectoryPath()),
                "Completed");
        }

        internal static string CopyDirectory()
        {
            return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "LwfEconomy"), "runs");
        }

        /// <summary>Copies the game's runs that are not copied yet. Returns how many it added.</summary>
        internal static int Sync()
        {
            string source = GameDirectory();
            if (!Directory.Exists(source)) return 0;

            string target = CopyDirectory();
            Directory.CreateDirectory(target);
            int added = 0;
            foreach (string path in Directory.GetFiles(source, "*" + Suffix))
            {
                string copy = Path.Combine(target, Path.GetFileName(path));
                // Existing copies are never replaced. Copy fails rather than overwrite, and only
                // successful copies are counted.
                if (File.Exists(copy)) continue;
                try { File.Copy(path, copy, false); added++; }
                catch (Exception ex) { EconomyGraphPlugin.Log.LogWarning("[data] cannot copy " + Path.GetFileName(path) + ": " + ex.Message); }
            }
            return added;
        }

        private static Dictionary<string, RunSummary> Index()
        {
            if (_index != null) return _index;
            try
            {
                string file = Path.Combine(CopyDirectory(), IndexName);
                if (File.Exists(file)) _index = JsonConvert.DeserializeObject<Dictionary<string, RunSummary>>(File.ReadAllText(file));
            }
            catch (Exception ex) { EconomyGraphPlugin.Log.LogWarning("[data] cannot read the index, rebuilding: " + ex.Message); }
            // An unreadable index and an index that deserializes to null both start empty, and
            // every copy is summarized again.
            if (_index == null) _index = new Dictionary<string, RunSummary>();
            return _index;
        }

        private static void SaveIndex()
        {
            try
            {
                Directory.CreateDirectory(CopyDirectory());
                File.WriteAllText(Path.Combine(CopyDirectory(), IndexName), JsonConvert.SerializeObject(_index));
            }
            catch (Exception ex) { EconomyGraphPlugin.Log.LogWarning("[data] cannot save the index: " + ex.Message); }
        }

        /// <summary>
        /// When the run before this one ended, in UTC. There is nothing between two runs,
        /// so the deaths and the shop time behind this run's own curves are in this gap.
        /// </summary>
        internal static DateTime PreviousEnd(RunSummary run)
        {
            DateTime best = DateTime.MinValue;
            foreach (RunSummary other in Cache.Values)
            {
                // Only runs with a lower Sequence that ended by this run's start count. With none,
                // DateTime.MinValue is returned.
                if (other == run || other.Sequence >= run.Sequence || other.EndedUtc > run.StartedUtc) continue;
                if (other.EndedUtc > best) best = other.EndedUtc;
            }
            return best;
        }

        /// <summary>Every copied run, newest first, summarized.</summary>
        internal static List<RunSummary> LoadAll()
        {
            string dir = GameDirectory();
            try
            {
                int added = Sync();
                if (added > 0) EconomyGraphPlugin.Log.LogInfo("[data] copied " + added + " runs");
                // The copy folder is read only when Sync did not throw. Otherwise the game folder
                // is read directly.
                dir = CopyDirectory();
            }
            catch (Exception ex)
            {
                EconomyGraphPlugin.Log.LogWarning("[data] cannot keep copies, reading the game folder: " + ex.Message);
            }

            List<RunSummary> runs = new List<RunSummary>();
            if (!Directory.Exists(dir)) return runs;

            Dictionary<string, RunSummary> index = Index();
            bool changed = false;
            foreach (string path in Directory.GetFiles(dir, "*" + Suffix))
            {
                RunSummary run;
                // The session cache is keyed by full path, while the saved index is keyed by file
                // name.
                if (!Cache.TryGetValue(path, out run))
                {
                    string name = Path.GetFileName(path);
                    long size = new FileInfo(path).Length;
                    // A saved summary is reused only when the file name is indexed and the copy's
                    // size still matches. Otherwise the file is read again, so a copy that grew
                    // after the last session gets a new summary.
                    if (!index.TryGetValue(name, out run) || run == null || run.Size != size)
                    {
                        try { run = Summarize(path, Read(path)); }
                        catch (Exception ex) { EconomyGraphPlugin.Log.LogWarning("[data] cannot read " + name + ": " + ex.Message); continue; }
                        // Size is set here and not in Summarize, so it always matches the length
                        // that was checked above.
                        run.Size = size;
                        index[name] = run;
                        changed = true;
                    }
                    // The index stores summaries by bare file name, so its Path may come from the
                    // other folder. The path actually listed now wins.
                    run.Path = path;
                    Cache[path] = run;
                }
                runs.Add(run);
            }
            // The index file is rewritten only when at least one summary was rebuilt.
            if (changed) SaveIndex();

            // The highest Sequence comes first.
            runs.Sort((a, b) => b.Sequence.CompareTo(a.Sequence));
            return runs;
        }

        /// <summary>
        /// A marker written by the mission start ties a run to its Mission Control
        /// mission through the start times.
        /// </summary>
        private static void ApplyCustomMission(RunSummary run)
        {
            // Only runs without a specialMissionId (Mission Control's) are matched to a marker.
            if (!string.IsNullOrEmpty(run.Mission)) return;
            try
            {
                string file = Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "LwfMissions"), "runs.tsv");
                if (!File.Exists(file)) return;
                // Markers more than 300 seconds from the run's start are ignored. The gap must
                // shrink strictly, so on a tie the earlier line stands. For example, markers 40 s
                // and 120 s off give the 40 s one.
                double bestGap = 300;
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] field = line.Split('\t');
                    DateTime time;
                    // Lines with fewer than three tab fields or an unreadable time are skipped.
                    if (field.Length < 3 || !DateTime.TryParse(field[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)) continue;
                    double gap = Math.Abs((run.StartedUtc - time.ToUniversalTime()).TotalSeconds);
                    if (gap >= bestGap) continue;
                    bestGap = gap;
                    run.Mission = field[1];
                    run.CustomMissionName = field[2];
                }
            }
            catch (Exception ex) { EconomyGraphPlugin.Log.LogWarning("[data] cannot read the custom mission markers: " + ex.Message); }
        }

        internal static JObject Read(string path)
        {
            return JObject.Parse(File.ReadAllText(path));
        }

        private static RunSummary Summarize(string path, JObject json)
        {
            RunSummary run = new RunSummary();
            run.Path = path;
            run.Sequence = Long(json, "localSequenceNumber");
            // Time returns local time, so the UTC start is derived from it on the next line.
            run.StartedLocal = Time(json, "startedAtUtc");
            run.StartedUtc = run.StartedLocal.ToUniversalTime();
            // When endedAtUtc is absent, the last checkpoint is used. When both are absent, the
            // end equals the start and the gap to the next run starts there.
            string endKey = Has(json, "endedAtUtc") ? "endedAtUtc" : "lastCheckpointAtUtc";
            run.EndedUtc = Has(json, endKey) ? Time(json, endKey).ToUniversalTime() : run.StartedUtc;
            run.Result = Str(json, "result");
            run.EndReason = Str(json, "endReason");
            run.ElapsedSeconds = Num(json, "elapsedGameplaySeconds");
            run.GameMode = Str(json, "gameModeId");
            run.Difficulty = Str(json, "difficultyId");
            run.Mission = Str(json, "specialMissionId");
            ApplyCustomMission(run);
            List<string> patrons = new List<string>();
            foreach (JToken p in List(json, "patronIds")) patrons.Add((string)p);
            run.Patrons = patrons.ToArray();
            foreach (JToken milestone in List(json, "repaymentMilestones"))
            {
                JObject m = milestone as JObject;
                if (m == null) continue;
                if (Has(m, "completedAtElapsedGameplaySeconds")) run.RepaymentsDone++;
                // Each milestone object overwrites the target, so the last one in the list sets
                // RepaymentsTarget. RepaymentsDone counts only milestones that have a completion
                // time.
                run.RepaymentsTarget = (int)Long(m, "targetRepaymentCountAfterCompletion");
            }
            return run;
        }

        // --- tolerant field readers: the game's writer leaves useless null fields in ---
        internal static bool Has(JObject o, string key)
        {
            if (o == null) return false;
            JToken v = o[key];
            // An explicit JSON null counts as absent.
            return v != null && v.Type != JTokenType.Null;
        }

        internal static string Str(JObject o, string key)
        {
            if (!Has(o, key)) return null;
            try { return (string)o[key]; }
            catch (Exception) { return null; }
        }

        internal static long Long(JObject o, string key)
        {
            // A missing field or one that does not convert gives 0.
            if (!Has(o, key)) return 0;
            try { return (long)o[key]; }
            catch (Exception) { return 0; }
        }

        internal static double Num(JObject o, string key)
        {
            if (!Has(o, key)) return 0d;
            try { return (double)o[key]; }
            catch (Exception) { return 0d; }
        }

        internal static IEnumerable<JToken> List(JObject o, string key)
        {
            JArray a = o == null ? null : o[key] as JArray;
            // A missing or non-array field gives an empty sequence, so callers can loop without
            // checking.
            return a == null ? new JToken[0] : a;
        }

        internal static JObject Obj(JObject o, string key)
        {
            return o == null ? null : o[key] as JObject;
        }

        internal static DateTime Time(JObject o, string key)
        {
            // DateTime.MinValue stands for a missing or unparsable time.
            if (!Has(o, key)) return DateTime.MinValue;
            try
            {
                JToken v = o[key];
                if (v.Type == JTokenType.Date) return ((DateTime)v).ToLocalTime();
                return DateTimeOffset.Parse((string)v, CultureInfo.InvariantCulture).LocalDateTime;
            }
            catch (Exception) { return DateTime.MinValue; }
        }
    }
}
