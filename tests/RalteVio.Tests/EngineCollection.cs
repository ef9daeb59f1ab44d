using Xunit;

namespace RalteVio.Tests
{
    /// <summary>Tests that drive the static engine stand-in (UnityEngine.StandIn.Engine) run one at a time.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection { }
}
