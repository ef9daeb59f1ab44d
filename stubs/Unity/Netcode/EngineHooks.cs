// Stand-in for Netcode for GameObjects: the engine loop's message hooks (Engine.MessageEntering / MessageLeft), so each
// behaviour's messages and coroutine steps run as the side its object belongs to (Sides.cs).
using Unity.Netcode;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        static partial void MessageEntering(MonoBehaviour b) => NetSide.Push(b.netSide);
        static partial void MessageLeft(MonoBehaviour b) => NetSide.Pop();
    }
}
