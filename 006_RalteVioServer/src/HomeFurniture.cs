using System;
using System.Collections;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Net.Apartment;
using RalteVio.Net.Interactables;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RalteVio.Server
{
    /// <summary>
    /// The home's furniture on the server: the saved layout spawned (one PlacedFurniture per item), the owner's
    /// placements (PlayerAvatar.ServerPlaceFurnitureRequested) and moves and removals (PlacedFurniture.ServerCommit)
    /// written to the account service against the layout version it last gave. A version conflict reloads the layout.
    /// Without a service (or a home) edits apply at once and nothing is saved.
    /// </summary>
    public sealed class HomeFurniture
    {
        public const string PrefabFolder = "RalteVio/Furniture/Furniture_";

        /// <summary>Catalog ids of the tables that get a Durak table.</summary>
        public static readonly string[] DurakTableIds = { "coffee_table_01", "side_table_01", "dining_table_01" };

        private readonly ServerBoot server;
        private bool persisting;

        /// <summary>The layout version the account service gave last; edits are sent as expected_version.</summary>
        public int Version { get; private set; }

        public HomeFurniture(ServerBoot server)
        {
            this.server = server;
            PlayerAvatar.ServerPlaceFurnitureRequested += OnPlace;
            PlacedFurniture.ServerCommit = Commit;
        }

        public void Detach()
        {
            PlayerAvatar.ServerPlaceFurnitureRequested -= OnPlace;
            if (PlacedFurniture.ServerCommit == (Action<PlacedFurniture, ulong, string, Vector3, float, Action<bool, string>>)Commit) PlacedFurniture.ServerCommit = null;
        }

        /// <summary>Reads the home's layout and makes the home match it; done(false) when the service gave none.</summary>
        public IEnumerator Load(string homeId, Action<bool> done)
        {
            HttpResult result = null;
            HomeLayoutResponse layout = null;
            yield return server.Backend.Call<HomeLayoutResponse>("GET", ServerBackend.HomePath(homeId, "layout"), null, (r, l) => { result = r; layout = l; });
            if (layout == null)
            {
                Debug.LogWarning("[CozyServer] home " + homeId + ": layout not read: " + result.ErrorCode);
                done?.Invoke(false);
                yield break;
            }
            var builder = ApartmentBuilder.Instance;
            if (!string.IsNullOrEmpty(layout.TemplateId) && builder != null && builder.BuiltTemplateId != layout.TemplateId)
            {
                builder.ClientUseTemplate(layout.TemplateId);
                ApartmentNet.Instance?.ServerSetTemplate(layout.TemplateId);
                InteractablesNet.Instance?.ServerResetTemplate();
            }
            Version = layout.Version;
            Match(layout.Items);
            Debug.Log("[CozyServer] home " + homeId + ": layout v" + Version + ", " + layout.Items.Count + " items, template " + layout.TemplateId);
            done?.Invoke(true);
        }

        /// <summary>Despawns every piece (the home was released).</summary>
        public void Clear()
        {
            Version = 0;
            Match(new List<LayoutItemDto>());
        }

        /// <summary>Spawns what is missing, puts what stands elsewhere in its place, despawns what the layout lacks.</summary>
        private void Match(List<LayoutItemDto> items)
        {
            var keep = new HashSet<string>();
            foreach (var item in items)
            {
                keep.Add(item.ItemInstanceId);
                Vector3 position = item.Position != null && item.Position.Length >= 3 ? new Vector3(item.Position[0], item.Position[1], item.Position[2]) : Vector3.zero;
                var placed = PlacedFurniture.FindByInstance(item.ItemInstanceId);
                if (placed == null) Spawn(item.CatalogId, item.ItemInstanceId, position, item.YawDeg);
                else placed.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, item.YawDeg, 0f));
            }
            foreach (var placed in new List<PlacedFurniture>(PlacedFurniture.All))
                if (placed != null && !keep.Contains(placed.ItemInstanceIdText)) placed.NetworkObject.Despawn(true);
        }

        public static GameObject Prefab(string catalogId) => Resources.Load<GameObject>(PrefabFolder + catalogId);

        private static PlacedFurniture Spawn(string catalogId, string itemInstanceId, Vector3 position, float yaw)
        {
            var prefab = Prefab(catalogId);
            if (prefab == null)
            {
                Debug.LogWarning("[CozyServer] furniture: нет префаба " + PrefabFolder + catalogId);
                return null;
            }
            var go = Object.Instantiate(prefab);
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            // The table's behaviour is added before the spawn, so it is spawned with the furniture.
            if (Array.IndexOf(DurakTableIds, catalogId) >= 0) DurakTable.EnsureOn(go);
            go.GetComponent<NetworkObject>().Spawn();
            var placed = go.GetComponent<PlacedFurniture>();
            placed.ServerInitialize(catalogId, itemInstanceId);
            return placed;
        }

        // ---------------------------------------------------------------- edits

        /// <summary>The owner places an inventory item: checked as PlacedFurniture checks moves, saved, then spawned.</summary>
        private void OnPlace(PlayerAvatar avatar, string itemInstanceId, string catalogId, Vector3 position, float yaw)
        {
            position.y = 0f;
            yaw = Mathf.Repeat(yaw, 360f);
            var prefab = Prefab(catalogId);
            var shape = prefab != null ? prefab.GetComponent<PlacedFurniture>() : null;
            string reason = shape == null || string.IsNullOrEmpty(itemInstanceId) || PlacedFurniture.FindByInstance(itemInstanceId) != null
                ? DenyReasons.BadInput
                : PlacedFurniture.ValidatePlacement(shape.footprint, prefab.transform.localScale, position, yaw, null, shape.isFlat);
            if (reason != null)
            {
                avatar.ServerPlaceResult(reason, itemInstanceId);
                return;
            }
            var change = new LayoutChangeDto { Op = "add", ItemInstanceId = itemInstanceId, CatalogId = catalogId, Position = Xyz(position), YawDeg = yaw };
            Persist(change, server.UserIdOf(avatar.OwnerClientId), failure =>
            {
                if (failure == null) Spawn(catalogId, itemInstanceId, position, yaw);
                if (avatar != null && avatar.IsSpawned) avatar.ServerPlaceResult(failure, itemInstanceId);
            });
        }

        /// <summary>PlacedFurniture.ServerCommit: a move is an "update", a removal a "remove"; done is called once.</summary>
        private void Commit(PlacedFurniture item, ulong sender, string op, Vector3 position, float yaw, Action<bool, string> done)
        {
            var change = new LayoutChangeDto { Op = op == "move" ? "update" : "remove", ItemInstanceId = item.ItemInstanceIdText };
            if (op == "move")
            {
                change.Position = Xyz(position);
                change.YawDeg = yaw;
            }
            Persist(change, server.UserIdOf(sender), failure => done(failure == null, failure));
        }

        private void Persist(LayoutChangeDto change, string byUserId, Action<string> done)
        {
            if (server.Backend == null || server.HomeId == null) done(null);
            else server.StartCoroutine(Save(server.HomeId, change, byUserId, done));
        }

        /// <summary>One save at a time, so each is sent against the version the one before it gave.</summary>
        private IEnumerator Save(string homeId, LayoutChangeDto change, string byUserId, Action<string> done)
        {
            while (persisting) yield return null;
            persisting = true;
            var request = new LayoutUpdateRequest { RequestId = Guid.NewGuid().ToString("N"), ExpectedVersion = Version, ByUserId = byUserId };
            request.Changes.Add(change);
            HttpResult result = null;
            LayoutUpdateResponse reply = null;
            yield return server.Backend.Call<LayoutUpdateResponse>("POST", ServerBackend.HomePath(homeId, "layout"), request, (r, v) => { result = r; reply = v; });
            persisting = false;
            if (reply != null) Version = reply.Version;
            string failure = SaveRefusal(result, reply);
            if (failure != null) Debug.LogWarning("[CozyServer] home " + homeId + ": " + change.Op + " " + change.ItemInstanceId + " not saved: " + (result.ErrorCode ?? failure));
            done(failure);
            // The layout changed elsewhere: the home takes the service's version of it.
            if (failure == DenyReasons.VersionConflict && homeId == server.HomeId) yield return Load(homeId, null);
        }

        /// <summary>Null when saved; version_conflict when the service's layout moved on; backend_rejected otherwise.</summary>
        public static string SaveRefusal(HttpResult result, LayoutUpdateResponse reply)
        {
            if (result.Ok && reply != null) return null;
            return result.ErrorCode == DenyReasons.VersionConflict ? DenyReasons.VersionConflict : DenyReasons.BackendRejected;
        }

        private static float[] Xyz(Vector3 v) => new[] { v.x, v.y, v.z };
    }
}
