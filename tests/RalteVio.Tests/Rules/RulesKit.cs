using System;
using System.Collections.Generic;
using System.Linq;
using RalteVio.Rules;
using Xunit;

namespace RalteVio.Tests.Rules
{
    // Short text for 004 positions and moves, so that a test row fits on one line.
    internal static class RulesKit
    {
        // "h0=7S,KH;h1=9S;stock=6C;table=7H/9H,8C;trump=6D;att=1;taking=1;limit=2;fill=0".
        // The trump is 6D unless given; cards not named go to the discard (fill=1).
        public static DurakState Pos(string spec)
        {
            var setup = new DurakSetup { TrumpCard = "6D" };
            foreach (string field in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string key = field.Substring(0, field.IndexOf('='));
                string value = field.Substring(key.Length + 1);
                List<string> ids = value.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                switch (key)
                {
                    case "h0": setup.Hand0 = ids; break;
                    case "h1": setup.Hand1 = ids; break;
                    case "stock": setup.Stock = ids; break;
                    case "trump": setup.TrumpCard = value; break;
                    case "att": setup.Attacker = int.Parse(value); break;
                    case "taking": setup.Taking = value == "1"; break;
                    case "limit": setup.BoutLimit = int.Parse(value); break;
                    case "fill": setup.FillDiscardWithRemaining = value == "1"; break;
                    case "table":
                        foreach (string pair in ids)
                        {
                            string[] ad = pair.Split('/');
                            setup.TableAttacks.Add(ad[0]);
                            setup.TableDefenses.Add(ad.Length > 1 ? ad[1] : null);
                        }
                        break;
                    default: throw new ArgumentException(key);
                }
            }
            return DurakState.FromSetup(setup);
        }

        public static DurakCommand Cmd(string text)
        {
            Assert.True(DurakCommand.TryParse(text, out DurakCommand cmd), text);
            return cmd;
        }

        // Plays "seat command|seat command…"; each move must be accepted, leave its input state
        // untouched and raise the revision by one. Returns the last result (null for no moves).
        public static ApplyResult Play(ref DurakState state, string moves)
        {
            ApplyResult r = null;
            foreach (string move in moves.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                string before = state.ToCanonicalString();
                r = DurakEngine.Apply(state, int.Parse(move.Substring(0, move.IndexOf(' '))),
                                      Cmd(move.Substring(move.IndexOf(' ') + 1)));
                Assert.True(r.Ok, move + " -> " + r.Reason);
                Assert.Equal(before, state.ToCanonicalString());
                Assert.Equal(state.Revision + 1, r.NewState.Revision);
                state = r.NewState;
            }
            return r;
        }

        public static DurakState After(string spec, string moves)
        {
            DurakState s = Pos(spec);
            Play(ref s, moves);
            return s;
        }

        public static string Events(ApplyResult r)
        {
            return string.Join("|", r.Events.Select(e => e.ToString()));
        }

        // The canonical state without the discard pile (which the fill makes long).
        public static string Canon(DurakState s)
        {
            string c = s.ToCanonicalString();
            return c.Substring(0, c.IndexOf(";discard=", StringComparison.Ordinal));
        }
    }
}
