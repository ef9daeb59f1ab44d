/*
 * Names three connection states: disconnected, connecting and connected.
 */
namespace RalteVio.Client
{
    public enum ClientConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
