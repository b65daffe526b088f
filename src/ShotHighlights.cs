using System.Collections.Generic;
using UnityEngine;

namespace Feltarium
{
    public enum ShotHighlightKind { None, Double, Triple, Bank, Kick, Combo, Skewer }

    /// <summary>
    /// Reads the special features of the shot just played from the simulation's per-shot records.
    /// </summary>
    public static class ShotHighlights
    {
        public static List<ShotHighlightKind> Collect(PoolSimulation sim)
        {
            var kinds = new List<ShotHighlightKind>();
            var pots = new List<PoolSimulation.PocketedBall>();
            foreach (var p in sim.Pocketed) { if (p.Number != 0) { pots.Add(p); } }
            if (pots.Count >= 3) { kinds.Add(ShotHighlightKind.Triple); }
            else if (pots.Count == 2) { kinds.Add(ShotHighlightKind.Double); }
            if (pots.Exists(p => sim.BankPositions.ContainsKey(p.Number))) { kinds.Add(ShotHighlightKind.Bank); }
            if (sim.CueRailBeforeContact && pots.Count > 0) { kinds.Add(ShotHighlightKind.Kick); }
            if (pots.Exists(p => sim.LastObjectSource.ContainsKey(p.Number))) { kinds.Add(ShotHighlightKind.Combo); }
            if (pots.Exists(p => pots.FindAll(q => q.Pocket == p.Pocket).Count > 1)) { kinds.Add(ShotHighlightKind.Skewer); }
            // Callers read the first entry directly, so a plain shot still answers one entry.
            if (kinds.Count == 0) { kinds.Add(ShotHighlightKind.None); }
            return kinds;
        }

        public static string Label(ShotHighlightKind kind)
        {
            switch (kind)
            {
                case ShotHighlightKind.Double: return "ДАБЛ";
                case ShotHighlightKind.Triple: return "ТРИПЛ";
                case ShotHighlightKind.Bank: return "ДУПЛЕТ";
                case ShotHighlightKind.Kick: return "ОБХОД";
                case ShotHighlightKind.Combo: return "КОМБИНАЦИЯ";
                case ShotHighlightKind.Skewer: return "ШАМПУР";
                default: return "Удар";
            }
        }

        // Cells of the 3 × 2 icon atlas; a plain shot borrows the first cell.
        public static int IconIndex(ShotHighlightKind kind) => Mathf.Max(0, (int)kind - 1);
    }
}
