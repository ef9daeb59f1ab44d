using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Net.Interactables
{
    /// <summary>
    /// Вход запросов: клиент → сервер, проверка в ServerTryApply, отказ — только отправителю.
    /// </summary>
    public sealed partial class InteractablesNet
    {
        /// <summary>Refusals of one client are logged at most once a second.</summary>
        private const float DenyLogInterval = 1f;

        [Rpc(SendTo.Server)]
        private void RequestRpc(InteractKey key, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            float now = Time.time;
            // Requests closer than MinRequestInterval to the last handled one are dropped without
            // a reply; dropped ones are not stamped, so a flood still gets one through per interval.
            if (requestTime.TryGetValue(sender, out float last) && now - last < MinRequestInterval) return;
            requestTime[sender] = now;
            string deny = ServerTryApply(sender, key);
            if (deny == null) return;
            DeniedRpc(deny, RpcTarget.Single(sender, RpcTargetUse.Temp));
            if (denyLogTime.TryGetValue(sender, out float logged) && now - logged < DenyLogInterval) return;
            denyLogTime[sender] = now;
            Debug.Log($"[CozyServer] interact denied client={sender} key={key} reason={deny}");
        }
    }
}
