// Stand-in for Netcode for GameObjects: RPCs, routed in one process (shared/DESIGN.md). NetcodePatcher's prologue hands
// each [Rpc] call here; it is queued and run at the next frame's EarlyUpdate by reflection, with the prologue let
// through once. SendTo.Server runs the body as the server, with RpcParams.Receive.SenderClientId = the calling side's
// client id. Other targets run it once as the local client when that client is among them, else as the server when
// the server is, else not here (a body meant only for other clients, such as a second in-process client, is not run:
// that client's NetworkManager.RpcReceived gets the call, OtherClients.cs).
// RpcTarget.Single is static, so static code can name a target too. Calls queued for an object that is despawned run
// before the despawn, as messages sent before it arrive before it.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public enum SendTo { Server, Everyone, SpecifiedInParams }
    public enum RpcDelivery { Reliable }
    public enum RpcTargetUse { Temp }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class RpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
        public readonly SendTo Target;
        public RpcAttribute(SendTo target) { Target = target; }
    }

    public partial class BaseRpcTarget
    {
        internal readonly ulong[] Ids;
        internal BaseRpcTarget(params ulong[] ids) { Ids = ids; }
    }

    public partial class RpcTarget
    {
        public static BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new BaseRpcTarget(clientId);
    }

    public partial struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public partial struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public partial struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;

        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = new RpcSendParams { Target = target } };
    }

    internal static class Rpcs
    {
        sealed class Info
        {
            public MethodInfo Method;
            public SendTo Target;
            public int ParamsIndex = -1;
        }

        struct Call
        {
            public NetworkBehaviour Behaviour;
            public Info Info;
            public object[] Args;
            public NetworkManager Server, Receiver;   // Receiver: the client it runs as (null: as the server)
            public ulong Sender;
        }

        static readonly Dictionary<IntPtr, Info> infos = new Dictionary<IntPtr, Info>();
        static readonly List<Call> queue = new List<Call>();
        [ThreadStatic] static NetworkBehaviour runningOn;
        [ThreadStatic] static IntPtr runningMethod;

        internal static bool Intercept(NetworkBehaviour behaviour, RuntimeMethodHandle handle, object[] args)
        {
            if (ReferenceEquals(runningOn, behaviour) && runningMethod == handle.Value)
            {
                runningOn = null;
                return false;
            }
            Send(behaviour, InfoOf(handle), args);
            return true;
        }

        static Info InfoOf(RuntimeMethodHandle handle)
        {
            if (infos.TryGetValue(handle.Value, out var info)) return info;
            var method = (MethodInfo)MethodBase.GetMethodFromHandle(handle);
            info = new Info { Method = method, Target = method.GetCustomAttribute<RpcAttribute>().Target };
            var ps = method.GetParameters();
            for (int i = 0; i < ps.Length; i++) if (ps[i].ParameterType == typeof(RpcParams)) info.ParamsIndex = i;
            infos[handle.Value] = info;
            return info;
        }

        static void Send(NetworkBehaviour behaviour, Info info, object[] args)
        {
            string name = behaviour.GetType().Name + "." + info.Method.Name;
            var obj = behaviour.NetworkObject;
            if (obj == null || !obj.IsSpawned) { Debug.LogError("[Netcode] " + name + ": RPC called on an object that is not spawned"); return; }
            var server = obj.server;
            var side = NetSide.Current;
            var client = side.Client;
            ulong sender;
            if (client != null && client.IsConnectedClient && client.connectedServer == server) sender = client.LocalClientId;
            else if (side.Server == server) sender = NetworkManager.ServerClientId;
            else { Debug.LogError("[Netcode] " + name + ": Rpc methods can only be invoked after starting the NetworkManager!"); return; }

            var call = new Call { Behaviour = behaviour, Info = info, Args = args, Server = server, Sender = sender };
            if (info.Target != SendTo.Server)
            {
                var ids = Targets(info, server, args);
                if (ids == null) { Debug.LogError("[Netcode] " + name + ": SendTo.SpecifiedInParams needs a target in its RpcParams"); return; }
                var local = Loopback.LocalClientOf(server);
                NetworkManager.HandToOtherClients(server, ids, local, behaviour, info.Method.Name, args);
                if (local != null && ids.Contains(local.LocalClientId)) call.Receiver = local;
                else if (!ids.Contains(NetworkManager.ServerClientId)) return;
            }
            queue.Add(call);
        }

        static HashSet<ulong> Targets(Info info, NetworkManager server, object[] args)
        {
            var everyone = new HashSet<ulong>(server.clientIds) { NetworkManager.ServerClientId };
            switch (info.Target)
            {
                case SendTo.Everyone: return everyone;
                default:
                    var target = info.ParamsIndex >= 0 && args[info.ParamsIndex] is RpcParams p ? p.Send.Target : null;
                    return target != null ? new HashSet<ulong>(target.Ids) : null;
            }
        }

        /// <summary>Runs the calls queued before this frame (calls they make wait for the next one).</summary>
        internal static void Deliver()
        {
            if (queue.Count == 0) return;
            var due = queue.ToArray();
            queue.Clear();
            foreach (var call in due) Run(call);
        }

        /// <summary>Runs now the calls queued for this object: sent before its despawn, they arrive before it.</summary>
        internal static void DeliverFor(NetworkObject obj)
        {
            Predicate<Call> forObj = c => c.Behaviour != null && c.Behaviour.NetworkObject == obj;
            var due = queue.FindAll(forObj);
            queue.RemoveAll(forObj);
            foreach (var call in due) Run(call);
        }

        static void Run(Call call)
        {
            var b = call.Behaviour;
            if (b == null || !b.IsSpawned || b.NetworkObject.server != call.Server) return;
            var receiver = call.Receiver;
            if (receiver != null && !(receiver.IsConnectedClient && receiver.connectedServer == call.Server)) return;
            int pi = call.Info.ParamsIndex;
            if (pi >= 0)
            {
                var p = call.Args[pi] is RpcParams given ? given : default;
                p.Receive = new RpcReceiveParams { SenderClientId = call.Sender };
                call.Args[pi] = p;
            }
            using (NetSide.Enter(receiver != null ? new FixedSide(null, receiver) : new FixedSide(call.Server, null)))
            {
                runningOn = b;
                runningMethod = call.Info.Method.MethodHandle.Value;
                try { call.Info.Method.Invoke(b, call.Args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                finally { runningOn = null; }
            }
        }

        internal static void Clear() => queue.Clear();
    }
}
