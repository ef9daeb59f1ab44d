// Stand-in for a second person at the game (see OtherPlayer.cs): furnishing, as the furniture editor places a piece
// (an item of its own inventory from GET /me/inventory, PlayerAvatar.RequestPlaceFurnitureRpc). In its own home the
// piece comes; as a guest the server refuses it (only the owner furnishes) and its answer goes to the other player
// alone, so the refusal is seen as no piece coming.
using System.Collections;
using System.Globalization;
using System.Linq;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;

namespace RalteVio.Player
{
    public sealed partial class OtherPlayer
    {
        /// <summary>How long a placement may take (the server saves the layout to the service first).</summary>
        const float PlaceSeconds = 1f;

        [OtherCommand("place", "<catalogId> <x> <z> [yaw]   place an item of its inventory there (RequestPlaceFurnitureRpc); a guest is refused")]
        static IEnumerator Place(OtherPlayer other, string[] args)
        {
            if (other.Avatar == null || args.Length < 3) { other.Refuse(other.Avatar == null ? "not in a home" : "place <catalogId> <x> <z> [yaw]"); yield break; }
            InventoryItemDto item = null;
            yield return other.Call<InventoryResponse>(other.Backend.GetInventory, r => item = r.Items.FirstOrDefault(i => i.CatalogId == args[0]));
            if (item == null) { if (other.Refusal == null) other.Refuse("no " + args[0] + " in its inventory"); yield break; }
            float Number(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
            var at = new Vector3(Number(1), 0f, Number(2));
            other.Avatar.RequestPlaceFurnitureRpc(FixedStrings.To64(item.ItemInstanceId), FixedStrings.To64(item.CatalogId), at, args.Length > 3 ? Number(3) : 0f);
            float until = Time.realtimeSinceStartup + PlaceSeconds;
            while (PlacedFurniture.FindByInstance(item.ItemInstanceId) == null && Time.realtimeSinceStartup < until) yield return null;
            if (PlacedFurniture.FindByInstance(item.ItemInstanceId) != null) Log(FurnitureCatalog.Name(item.CatalogId) + " placed at " + at);
            else other.Refuse(FurnitureCatalog.Name(item.CatalogId) + " not placed: the server refused it");
        }
    }
}
