using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Net
{
    /// <summary>
    /// Appearance half of <see cref="PlayerAvatar"/>: the owner's request to change the look.
    /// </summary>
    public partial class PlayerAvatar
    {
        /// <summary>
        /// Checks the request and passes the allowed look on to <see cref="ServerAppearanceRequested"/>
        /// (which persists it and then calls ServerSetAppearance), or applies it at once when
        /// nobody listens. Refusals go back as action "appearance".
        /// </summary>
        [Rpc(SendTo.Server)]
        public void RequestAppearanceRpc(AppearanceState appearance, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            if (sender != OwnerClientId)
            {
                return;
            }
            // The wardrobe window waits for an answer, so a request inside the cooldown is refused
            // rather than dropped.
            float now = Time.time;
            if (now - lastAppearanceTime < AppearanceCooldownSeconds)
            {
                ServerDeny(sender, "appearance", "cooldown");
                return;
            }
            string denial = WardrobeRules.ServerCheck(this);
            if (denial != null)
            {
                ServerDeny(sender, "appearance", denial);
                return;
            }
            // Only an accepted request starts the cooldown.
            lastAppearanceTime = now;
            AppearanceState next = WardrobeRules.KeepLocked(Appearance.Value, appearance);
            if (ServerAppearanceRequested != null)
            {
                ServerAppearanceRequested(this, next);
            }
            else
            {
                ServerSetAppearance(next);
            }
        }
    }
}
