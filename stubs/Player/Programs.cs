// Stand-in for the Unity player: the programs it can start, by name. Adding one is a class implementing
// IPlayerProgram (its scenes and placeholders) and a line here.
using System;
using System.Collections.Generic;

namespace RalteVio.Player
{
    public static class Programs
    {
        public static readonly Dictionary<string, Func<IPlayerProgram>> Table = new Dictionary<string, Func<IPlayerProgram>>
        {
            ["cozytable"] = () => new CozyTableProgram(),
            ["raltevio"] = () => new RaltevioProgram(),
        };
    }
}
