using RalteVio.Net;
using Unity.Collections;

namespace RalteVio.Client
{
    public sealed partial class DurakTablePanel
    {
        /// <summary>
        /// The display name of the player with this client id, or "Соперник" when they have none or are gone.
        /// The last answer is kept and rebuilt only when the client or its name changes, since the HUD asks every frame.
        /// </summary>
        string NameOf(ulong clientId)
        {
            PlayerAvatar avatar = AvatarOf(clientId);
            FixedString64Bytes name = avatar != null ? avatar.DisplayName.Value : default;
            if (clientId == nameClient && name.Equals(nameFixed)) return nameText;
            nameClient = clientId;
            nameFixed = name;
            nameText = name.IsEmpty ? "Соперник" : name.ToString();
            return nameText;
        }
    }
}
