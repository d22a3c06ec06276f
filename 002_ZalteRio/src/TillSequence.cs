using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// This till's id and its event sequence, as till.txt keeps them ("name=value" lines: till,
    /// machine, reserved, updated). Numbers are reserved a block at a time and a block is
    /// written down before its first number is handed out, so after a crash the sequence goes
    /// on after the whole block: numbers may be skipped, never given twice. A second copy of
    /// the reserved mark (the mirror, outside the data folder) makes sure a damaged or older
    /// till.txt cannot move the sequence back. A till.txt made on another machine (a copied data
    /// folder) gets a new till id here, so two computers never stamp as the same till.
    /// </summary>
    public sealed class TillSequence
    {
        public const int Block = 1000;

        public string Till = "";
        public string Machine = "";
        /// <summary>The highest number that may already have been handed out.</summary>
        public long Reserved;
        /// <summary>What Load found worth a line in the log.</summary>
        public List<string> Messages = new List<string>();

        long _next;
        Func<string> _now;

        /// <summary>The file's "name=value" lines.</summary>
        public static Dictionary<string, string> ParseFile(string[] lines)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in lines ?? new string[0])
            {
                string line = (raw ?? "").TrimStart('\uFEFF').Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        public static TillSequence Load(Dictionary<string, string> file, string machineCode, Func<string, long> readMirror,
                                        Func<string> newId, Func<string> nowIso)
        {
            var s = new TillSequence { _now = nowIso };
            string till, machine, reserved;
            file = file ?? new Dictionary<string, string>();
            file.TryGetValue("till", out till);
            file.TryGetValue("machine", out machine);
            file.TryGetValue("reserved", out reserved);
            till = (till ?? "").Trim();
            machine = (machine ?? "").Trim();
            string here = (machineCode ?? "").Trim();
            bool known = here.Length > 0 && here != "?";

            if (till.Length == 0)
            {
                till = newId();
                s.Messages.Add("till identity: new till id " + till + (file.Count > 0 ? " (till.txt had none)" : ""));
            }
            else if (known && machine.Length > 0 && machine != "?" && machine != here)
            {
                string old = till;
                till = newId();
                s.Messages.Add("till identity: till.txt was made on machine " + machine + ", this is " + here
                    + " - a copied data folder: this till stamps as " + till + " instead of " + old);
                reserved = "0";
            }
            s.Till = till;
            s.Machine = known ? here : machine;

            long fromFile = 0;
            if (!string.IsNullOrEmpty(reserved) && !long.TryParse(reserved, NumberStyles.None, CultureInfo.InvariantCulture, out fromFile))
            {
                s.Messages.Add("till identity: till.txt's reserved mark is unreadable (" + reserved + ")");
                fromFile = 0;
            }
            long mirror = 0;
            try { mirror = readMirror != null ? readMirror(till) : 0; } catch (Exception) { mirror = 0; }
            if (mirror > fromFile)
            {
                s.Messages.Add("till identity: till.txt is behind its mirror (" + fromFile.ToString(CultureInfo.InvariantCulture)
                    + " < " + mirror.ToString(CultureInfo.InvariantCulture) + ") - the sequence goes on after the mirror's mark");
                fromFile = mirror;
            }
            s.Reserved = Math.Max(0, fromFile);
            // Anything up to the mark may have been handed out before this start.
            s._next = s.Reserved + 1;
            return s;
        }

        /// <summary>The next number; <paramref name="reserve"/> is true when a new block was
        /// reserved and must be written (file and mirror) before the number is used.</summary>
        public long NextSeq(out bool reserve)
        {
            reserve = false;
            if (_next > Reserved)
            {
                Reserved = _next + Block - 1;
                reserve = true;
            }
            return _next++;
        }

        public string FileText()
        {
            var sb = new StringBuilder();
            sb.Append("till=").Append(Till).Append("\r\n");
            sb.Append("machine=").Append(Machine).Append("\r\n");
            sb.Append("reserved=").Append(Reserved.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("updated=").Append(_now != null ? _now() : "").Append("\r\n");
            return sb.ToString();
        }
    }
}
