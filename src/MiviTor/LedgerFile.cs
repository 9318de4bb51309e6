/*
 * Writes the current ledger to one tab-separated text file per run in RunData's copy folder.
 * MarkRunStart records the UTC time that both names the file and permits saving, so it must come
 * before any SaveRun call. Each line opens with its kind: first pay, then an optional order line
 * of slot effect ids, then every entry line followed by its res, tag, item and itemres lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using IxreNia;
using Tax;

namespace MiviTor
{
    /// <summary>
    /// Saves the ledger as its run's .tax.txt, named by the run's start in UTC, where the
    /// archive's Tax tab reads it back.
    /// </summary>
    internal static class LedgerFile
    {
        private static DateTime _runStartUtc = DateTime.MinValue;

        internal static void MarkRunStart()
        {
            _runStartUtc = DateTime.UtcNow;
        }

        internal static void SaveRun(string reason)
        {
            // Nothing is written without the switch, a marked start, or real entries.
            if (LedgerHost.SaveEnabled == null || !LedgerHost.SaveEnabled()) return;
            if (_runStartUtc == DateTime.MinValue || Ledger.IsDummy || Ledger.Entries.Count == 0) return;
            // Invariant culture keeps the digits the same on every locale. Runs marked within the
            // same second get the same name, and the later save replaces the earlier file.
            string name = _runStartUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + LogView.TaxSuffix;
            try
            {
                StringBuilder sb = new StringBuilder();
                // The pay tag recorded for the run wins, and PayTag() is asked only when RunPayTag
                // is null.
                sb.Append("pay\t").Append(LedgerHost.RunPayTag ?? LedgerHost.PayTag()).Append('\n');
                TaxSlotData[] slots = TaxHooks.Slots();
                if (slots != null)
                {
                    sb.Append("order");
                    // A null slot still writes an empty field, so each column keeps lining up with
                    // its slot index.
                    foreach (TaxSlotData slot in slots) sb.Append('\t').Append(slot != null ? slot.EffectID : "");
                    sb.Append('\n');
                }
                foreach (TaxEntry e in Ledger.Entries)
                {
                    // The fields always come in this fixed order. ActiveSeconds keeps at most one
                    // decimal, so 12.34 is written as 12.3 and 3.0 as 3.
                    sb.Append("entry\t").Append(e.Slot).Append('\t').Append(e.EffectID).Append('\t').Append(e.Points)
                      .Append('\t').Append(e.CancelledSales).Append('\t').Append(e.PatronID).Append('\t').Append(e.ExtraHits)
                      .Append('\t').Append(e.ActiveSeconds.ToString("0.#", CultureInfo.InvariantCulture)).Append('\t').Append(e.RateText).Append('\n');
                    // The res, tag and item lines belong to the entry line above them, and itemres
                    // lines belong to the item line above them, so a reader must track this
                    // nesting.
                    foreach (var r in e.LostResources) sb.Append("res\t").Append(r.Key).Append('\t').Append(r.Value).Append('\n');
                    foreach (var t in e.LostTags) sb.Append("tag\t").Append(t.Key).Append('\t').Append(t.Value).Append('\n');
                    foreach (ItemLoss item in e.Items.Values)
                    {
                        sb.Append("item\t").Append(item.ItemID).Append('\t').Append(item.Count).Append('\n');
                        foreach (var r in item.Resources) sb.Append("itemres\t").Append(r.Key).Append('\t').Append(r.Value).Append('\n');
                    }
                }
                // The folder is created first so that a missing one does not fail the write.
                Directory.CreateDirectory(RunData.CopyDirectory());
                File.WriteAllText(Path.Combine(RunData.CopyDirectory(), name), sb.ToString());
                LedgerHost.Info("[ledger] saved " + name + " (" + reason + ")");
            }
            catch (Exception ex)
            {
                // Any failure while building or writing is logged and swallowed, so a save never
                // throws to its caller.
                LedgerHost.Warn("[ledger] cannot save " + name + ": " + ex.Message);
            }
        }
    }
}
