/*
 * Records a match as a seed, an optional first attacker and an ordered list of seat-and-command
 * entries. Replay starts from DurakEngine.NewMatch with the seed and first attacker, then applies
 * each entry in order through DurakEngine.Apply, keeping a new state only when the result is Ok.
 * TryParse reads the text form back into a log, failing without a partial result on any malformed
 * line. A first attacker of -1 stands for none chosen and is passed to NewMatch as is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalteVio.Rules {
    public sealed class MatchLogEntry {
        private readonly int _seat;
        private readonly DurakCommand _command;
        /// <summary>
        /// Only the command is null-checked; the seat is stored unchecked and judged later by
        /// DurakEngine.Apply.
        /// </summary>
        public MatchLogEntry(int seat, DurakCommand command) {
            if (command == null) throw new ArgumentNullException("command");
            _seat = seat;
            _command = command;
        }
        public int Seat { get { return _seat; } }
        public DurakCommand Command { get { return _command; } }
    }

    // Seed plus sequential commands is sufficient to reproduce a match.
    public sealed class MatchLog {
        private readonly long _seed;
        private readonly int _firstAttacker;
        private readonly List<MatchLogEntry> _entries;

        public MatchLog(long seed) : this(seed, -1) { }

        public MatchLog(long seed, int firstAttacker) {
            _seed = seed;
            // Any value other than 0 or 1 becomes -1; for example, 5 is stored as -1.
            _firstAttacker = firstAttacker == 0 || firstAttacker == 1
                ? firstAttacker : -1;
            _entries = new List<MatchLogEntry>();
        }

        public int FirstAttacker { get { return _firstAttacker; } }

        public long Seed { get { return _seed; } }

        public IReadOnlyList<MatchLogEntry> Entries {
            get { return _entries.AsReadOnly(); }
        }

        public int Count { get { return _entries.Count; } }

        public void Append(int seat, DurakCommand command) {
            _entries.Add(new MatchLogEntry(seat, command));
        }

        public DurakState Replay() {
            DurakState state = DurakEngine.NewMatch(_seed, _firstAttacker);
            for (int i = 0; i < _entries.Count; i++) {
                ApplyResult r = DurakEngine.Apply(
                    state, _entries[i].Seat, _entries[i].Command);
                // A result that is not Ok leaves the state unchanged, and replay continues with
                // the next entry.
                if (r.Ok) state = r.NewState;
            }
            return state;
        }

        // Format: first line "seed=<number>" optionally followed by
        // " first=<0|1>", each following line "<seat> <command-text>".
        // Returns false on any malformed line.
        public static bool TryParse(string text, out MatchLog log) {
            log = null;
            if (text == null) return false;
            // Removing every carriage return lets CRLF and LF text split the same way on newlines.
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            // Accept "seed=<n>" and the header "seed=<n> first=<0|1>".
            if (lines.Length < 1 || !lines[0].StartsWith("seed=", StringComparison.Ordinal)) {
                return false;
            }
            // Substring(5) skips "seed="; for "seed=42 first=1" the header is "42 first=1" before
            // the split below.
            string header = lines[0].Substring(5).Trim();
            int firstAttacker = -1;
            int space = header.IndexOf(' ');
            if (space >= 0) {
                string rest = header.Substring(space + 1).Trim();
                header = header.Substring(0, space);
                if (!rest.StartsWith("first=", StringComparison.Ordinal)) {
                    return false;
                }
                // Unlike the constructor, which turns a bad value into -1, a first value other
                // than 0 or 1 fails the whole parse.
                if (!int.TryParse(rest.Substring(6),
                        NumberStyles.Integer | NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out firstAttacker)
                    || (firstAttacker != 0 && firstAttacker != 1)) {
                    return false;
                }
            }
            long seed;
            if (!long.TryParse(header,
                NumberStyles.Integer | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out seed)) {
                return false;
            }
            var result = new MatchLog(seed, firstAttacker);
            for (int i = 1; i < lines.Length; i++) {
                string line = lines[i].Trim();
                // Blank lines are skipped anywhere after the header.
                if (line.Length == 0) continue;
                int sp = line.IndexOf(' ');
                // The seat is everything before the first space and the command is the rest; a
                // line with no space fails.
                if (sp <= 0) return false;
                int seat;
                // The seat is parsed as any integer, with no range check here.
                if (!int.TryParse(line.Substring(0, sp),
                    NumberStyles.Integer | NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out seat)) {
                    return false;
                }
                DurakCommand command;
                if (!DurakCommand.TryParse(line.Substring(sp + 1), out command)) {
                    return false;
                }
                result.Append(seat, command);
            }
            // Assigned only on full success; on any failure log stays null.
            log = result;
            return true;
        }
    }
}
