using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace SimpleBlackBox.Core
{
    /// <summary>
    /// Recall variables kept in the config entry StoredVars as
    /// 'pos|name|object|planet|x,y,z|rx,ry,rz;...'. Every change is written to the entry at once,
    /// so the variables outlive a restart; the entry is read again on each call.
    /// </summary>
    internal static class VarStore
    {
        internal static IReadOnlyList<RecallVar> All => Load();

        internal static RecallVar Get(string kind, string name) =>
            Load().FirstOrDefault(v => v.Kind == kind && v.Name == name);

        /// <summary>Adds the variable, or replaces the one of the same kind and name. True when one existed.</summary>
        internal static bool Set(RecallVar var)
        {
            var vars = Load();
            int index = vars.FindIndex(v => v.Kind == var.Kind && v.Name == var.Name);
            if (index >= 0) vars[index] = var;
            else vars.Add(var);
            Save(vars);
            return index >= 0;
        }

        /// <summary>True when a variable was removed.</summary>
        internal static bool Remove(string kind, string name)
        {
            var vars = Load();
            bool removed = vars.RemoveAll(v => v.Kind == kind && v.Name == name) > 0;
            if (removed) Save(vars);
            return removed;
        }

        internal static string FormatVec3(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", v.x, v.y, v.z);

        private static List<RecallVar> Load()
        {
            var vars = new List<RecallVar>();
            foreach (string entry in ModConfig.StoredVars.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // An entry that does not parse is skipped rather than failing the whole list.
                string[] f = entry.Split('|');
                if (f.Length != 6 || !TryParseVec3(f[4], out var pos) || !TryParseVec3(f[5], out var rot)) continue;
                vars.Add(new RecallVar { Kind = f[0], Name = f[1], SourceObject = f[2], Planet = f[3], Pos = pos, Rot = rot });
            }
            return vars;
        }

        private static void Save(List<RecallVar> vars)
        {
            ModConfig.StoredVars.Value = string.Join(";", vars.Select(v =>
                string.Join("|", v.Kind, v.Name, v.SourceObject, v.Planet, FormatVec3(v.Pos), FormatVec3(v.Rot))));
        }

        private static bool TryParseVec3(string text, out Vector3 v)
        {
            v = Vector3.zero;
            string[] c = text.Split(',');
            if (c.Length != 3) return false;
            bool ok = float.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v.x)
                    & float.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.y)
                    & float.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v.z);
            return ok;
        }
    }
}
