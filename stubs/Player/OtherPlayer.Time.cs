// Stand-in for a second person at the game (see OtherPlayer.cs): the home's time of day as the pause menu's row sets it
// (HomeTimeOfDay.RequestMode, taken by the server from the home's owner only; a guest's request is refused, and the mode
// stays).
using System;
using System.Collections;
using RalteVio.Net.Lighting;

namespace RalteVio.Player
{
    public sealed partial class OtherPlayer
    {
        [OtherCommand("time", "[авто|день|вечер]   asks for the home's time-of-day mode (HomeTimeOfDay.RequestMode); none: the next one")]
        static IEnumerator TimeMode(OtherPlayer other, string[] args)
        {
            HomeTimeOfDay time = HomeTimeOfDay.Instance;
            if (other.Avatar == null || time == null || !time.IsSpawned) { other.Refuse("not in a home"); yield break; }
            int mode = args.Length == 0 ? TimeOfDayMath.NextMode(time.Mode.Value)
                : Array.FindIndex(new[] { TimeOfDayMath.Auto, TimeOfDayMath.Day, TimeOfDayMath.Evening }, m => TimeOfDayMath.ModeLabel(m) == args[0]);
            time.RequestMode(mode);
            for (int i = 0; i < 10; i++) yield return null;
            if (time.Mode.Value == mode) Log("time of day: " + TimeOfDayMath.ModeLabel(mode));
            else other.Refuse("time of day stays " + TimeOfDayMath.ModeLabel(time.Mode.Value) + ": refused");
        }
    }
}
