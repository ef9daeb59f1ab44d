/*
 * Tests for the wardrobe, furniture placement and E interactions. Most steps go through typed
 * input on the Player's scenes; one test calls the avatar's and furniture's RPCs directly. Click
 * turns a world point into a screen click for the camera's current pose. Visit has the other
 * player furnish its home and publish an invite, and then enters that home as a guest by its code.
 * The RPC test collects the server's answers through two static events and unsubscribes them in a
 * finally block.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalteVio.Client;
using RalteVio.Net;
using RalteVio.Net.Interactables;
using RalteVio.Player;
using RalteVio.Server;
using RalteVio.Shared.Protocol;
using RalteVio.Tests.Server;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Home
{
    /// <summary>Jobs 11–13: the wardrobe, furnishing and E on the world's things, through the Player's scenes on its typed input.</summary>
    [Collection("Engine")]
    public sealed class FurnishWardrobeInteractTests
    {
        static Transform Me => PlayerAvatar.Local.transform;

        /// <summary>A click on this floor point as the camera shows it now.</summary>
        static string Click(Vector3 at)
        {
            // The projection uses the camera as it stands now, so the command must be built after
            // any camera move it depends on.
            var p = Camera.main.WorldToScreenPoint(at);
            // Invariant culture keeps a dot as the decimal separator. A comma locale would format
            // the coordinates differently, because the command is formatted as space-separated
            // words.
            return string.Format(CultureInfo.InvariantCulture, "click {0} {1}", p.x, p.y);
        }

        /// <summary>She leaves for the other player's home, furnished by it (catalog id, x, z[, yaw] each), and goes in as a guest by its code.</summary>
        static void Visit(ServerRun run, params string[] pieces)
        {
            Assert.True(run.Input(() => ServerRun.Screen.MainMenuVisible, "click Выйти"));
            Assert.Null(run.Other("home"));
            // Each piece such as "wardrobe_01 6.2 2 270" becomes the words "place", "wardrobe_01",
            // "6.2", "2", "270", which are passed to run.Other as separate arguments.
            foreach (string piece in pieces) Assert.Null(run.Other(("place " + piece).Split(' ')));
            Assert.Null(run.Other("invite"));
            Assert.True(run.Input(() => PlayerAvatar.Local != null, "click Войти по коду", "type " + OtherPlayer.Current.InviteCode, "key Enter"));
        }

        /// <summary>
        /// Reads the backend as the logged-in local player, using her access token.
        /// </summary>
        static T Service<T>(ServerRun run, string path) => run.Call<T>("GET", path, null, ServerRun.Screen.Backend.Profile.Data.AccessToken);

        [Fact]
        public void Wardrobe_opens_with_E_the_server_wears_the_look_the_service_keeps_it_and_a_guest_only_sees_a_hint()
        {
            using var run = ServerRun.Home();
            // "wait 40" gives the catalog time to appear before the bedroom tab and the wardrobe
            // are picked.
            Assert.True(run.Input(() => FurnitureEditor.IsEditing, "click Обустроить", "wait 40", "click Спальня 7", "click Шкаф для одежды"));
            // Places the wardrobe one unit ahead of her and confirms. The E prompt shows once she
            // faces it.
            Assert.True(run.Input(() => ServerRun.Shows("E — Переодеться"), Click(Me.position + Me.forward), "wait 20", "click Готово"));

            Assert.True(run.Input(() => ServerRun.Shows("Гардероб"), "key E"));
            Assert.True(run.Input(() => run.Logged("toast: Новый образ!"), "click худи", "click Надеть"));
            // The networked appearance and the backend's stored look must both hold the hoodie.
            Assert.Equal("top_hoodie_01", PlayerAvatar.Local.Appearance.Value.Top.ToString());
            Assert.Equal("top_hoodie_01", Service<AppearanceDto>(run, "/me/appearance").Top);

            // Cancelled while the service still saves it, the look stays as it was.
            run.Step(11, Time.maximumDeltaTime);                                                    // past the server's appearance cooldown
            Assert.True(run.Input(() => ServerRun.Shows("Гардероб"), "key E", "click свитер"));
            // Wear is sent first and the window is then closed with revert, so the backend save is
            // already under way when the cancel happens.
            WardrobeWindow.Instance.Wear();
            WardrobeWindow.Instance.Close(revert: true);
            // The backend still ends up with the sweater.
            Assert.True(run.Until(() => Service<AppearanceDto>(run, "/me/appearance").Top == "top_sweater_01"));
            run.Step(30);
            // After 30 frames the avatar still wears the hoodie, because the revert wins on the
            // server.
            Assert.Equal("top_hoodie_01", PlayerAvatar.Local.Appearance.Value.Top.ToString());

            Visit(run, "wardrobe_01 6.2 2 270");                                                   // behind her by the kitchen door
            // Only the host's wardrobe is placed here; her own wardrobe is not carried over.
            Assert.Single(PlacedFurniture.All);                                                     // hers went with her home
            Assert.True(run.Input(() => ServerRun.Shows(WardrobeInteraction.GuestText), "key E"));
            // A guest's E only shows the hint and opens no window.
            Assert.False(WardrobeWindow.Instance.Visible);
        }

        [Fact]
        public void Owner_places_moves_and_removes_furniture_from_the_inventory_and_a_guest_is_refused()
        {
            using var run = ServerRun.Home(other: true);
            // The layout path is built from the running server's home id, so the REST checks read
            // the same home.
            string layout = "/homes/" + ServerBoot.Instance.HomeId + "/layout";
            // The inventory starts at 39 items.
            Assert.True(run.Input(() => ServerRun.Shows("Инвентарь: 39 шт."), "click Обустроить", "wait 40"));
            // A point at x = −1 is outside the room, so placement is refused with a toast.
            Assert.True(run.Input(() => run.Logged("toast: Нельзя ставить за пределами комнаты."),
                "click Спальня 7", "click Шкаф для одежды", Click(new Vector3(-1f, 0f, 2f))));

            // `to` is one unit to her right of `at`, so a move changes z by that right vector.
            Vector3 at = Me.position + Me.forward, to = at + Me.right;
            // One placed piece takes the bedroom count from 38 and the listed total from 39 down
            // to 6 of 38.
            Assert.True(run.Input(() => ServerRun.Shows("Инвентарь · Спальня: 6 из 38"), Click(at)));
            var piece = Assert.Single(PlacedFurniture.All);
            // The first click selects the piece and the second moves it. Only z is compared, with
            // 0.01 tolerance.
            Assert.True(run.Input(() => Mathf.Abs(piece.transform.position.z - to.z) < 0.01f, Click(at), Click(to)));
            var saved = Assert.Single(run.Call<HomeLayoutResponse>("GET", layout).Items);
            // The saved layout keeps the moved z to three decimals.
            Assert.Equal(to.z, saved.Position[2], 3);

            // The other player here is a guest, so its placement returns the server's refusal text
            // instead of null.
            Assert.Equal("Диван not placed: the server refused it", run.Other("place", "sofa_01", "2", "1"));
            Assert.Single(PlacedFurniture.All);

            // Deleting the selected piece restores the counts to 7 of 39.
            Assert.True(run.Input(() => ServerRun.Shows("Инвентарь · Спальня: 7 из 39"), Click(to), "key Delete"));
            Assert.Empty(PlacedFurniture.All);
            Assert.Empty(run.Call<HomeLayoutResponse>("GET", layout).Items);
            // Removal returns the item to the inventory without consuming it, so the inventory
            // still holds 39 items.
            Assert.Equal(39, Service<InventoryResponse>(run, "/me/inventory").Items.Count);
        }

        [Fact]
        public void Server_refuses_a_colliding_or_repeated_placement_unsaved_and_a_stale_edit_takes_the_service_layout()
        {
            using var run = new ServerRun(backend: true);
            var owner = run.User("Аня");
            var items = run.Call<InventoryResponse>("GET", "/me/inventory", null, owner.AccessToken).Items;
            string sofa = items.Single(i => i.CatalogId == "sofa_01").ItemInstanceId, chair = items.Single(i => i.CatalogId == "chair_01").ItemInstanceId;
            // Joins a local client with a ticket for the owner, so the RPCs run as that owner.
            var client = run.Join(run.Ticket(owner), local: true);
            var avatar = ServerRun.Avatar(client);
            string layout = "/homes/" + owner.HomeId + "/layout";
            var replies = new List<string>();
            // Both handlers record only the reason, which is empty on success.
            System.Action<bool, string, string> placed = (ok, reason, id) => replies.Add(reason);
            System.Action<PlacedFurniture, bool, string> edited = (piece, ok, reason) => replies.Add(reason);
            PlayerAvatar.LocalPlaceResult += placed;
            PlacedFurniture.LocalEditResult += edited;
            try
            {
                // The sofa, then the chair at the same spot, then the same sofa again.
                foreach (var (id, catalog) in new[] { (sofa, "sofa_01"), (chair, "chair_01"), (sofa, "sofa_01") })
                {
                    // NetworkManager.As scopes the RPC to this client. Ids and catalog names go
                    // out as fixed 64-byte strings.
                    using (NetworkManager.As(client)) avatar.RequestPlaceFurnitureRpc(FixedStrings.To64(id), FixedStrings.To64(catalog), new Vector3(1.2f, 0f, 1f), 0f);
                    int count = replies.Count;
                    // Waits for this answer before sending the next, so the replies keep their
                    // order.
                    Assert.True(run.Until(() => replies.Count > count));
                }
                // The chair hits the sofa and is refused as a collision. The repeated sofa
                // instance is refused as bad input.
                Assert.Equal(new[] { "", "collision", "bad_input" }, replies);
                // Only the single accepted placement bumped the version, which is now 1.
                Assert.Equal(1, run.Call<HomeLayoutResponse>("GET", layout).Version);

                // The layout moves on in the service: the server's next edit is refused and the home takes the service's.
                var change = new LayoutChangeDto { Op = "update", ItemInstanceId = sofa, Position = new[] { 3f, 0f, 3f } };
                // The update is posted straight to the service with ExpectedVersion 1, which moves
                // the stored version past the one the server knows.
                run.Call<LayoutUpdateResponse>("POST", layout, new LayoutUpdateRequest { ExpectedVersion = 1, ByUserId = owner.UserId, Changes = { change } });
                var piece = PlacedFurniture.FindByInstance(sofa);
                // The server asks for (2, 0, 2), gets version_conflict, and the piece then snaps
                // to the service's (3, 0, 3).
                using (NetworkManager.As(client)) piece.RequestMoveRpc(new Vector3(2f, 0f, 2f), 0f);
                Assert.True(run.Until(() => piece.transform.position == new Vector3(3f, 0f, 3f)));
                Assert.Equal("version_conflict", replies.Last());
            }
            finally { PlayerAvatar.LocalPlaceResult -= placed; PlacedFurniture.LocalEditResult -= edited; }
        }

        [Fact]
        public void E_opens_a_door_and_a_guest_runs_a_tap_and_flushes_but_the_owners_lamp_is_refused()
        {
            using var run = ServerRun.Home();
            Assert.True(run.Input(() => ServerRun.Shows("E — закрыть дверь"), "key E"));          // the bedroom door by her spawn
            // After E the door with key 2 stores 1.
            Assert.Equal(1, InteractablesNet.GetValue(InteractKey.Door(2), 0));

            // A guest at the other player's home, by the kitchen door: its lamp, sink and toilet come one by one before her.
            Visit(run, "lamp_floor_01 4.5 2");
            Assert.True(run.Input(() => run.Logged("toast: Это может только хозяин квартиры."), "key E"));
            // The guest is refused and the host's lamp stays on.
            Assert.True(Object.FindAnyObjectByType<CozyLamp>().IsOn);

            Assert.Null(run.Other("place", "sink_cabinet_01", "5", "2", "90"));
            // "wait 20" lets each new piece come into view before E.
            Assert.True(run.Input(() => ServerRun.Shows("E — закрыть кран"), "wait 20", "key E"));   // E is taken 0.3 s apart
            Assert.True(InteractableTargeting.Current.GetComponent<WaterStreamView>().Visible);
            // The tap's key is kept to check its stored state after she leaves.
            var tap = InteractableTargeting.Current.Key;

            Assert.Null(run.Other("place", "toilet_01", "5.5", "2.55"));
            Assert.True(run.Input(() => ServerRun.Shows("Вода стекает…"), "wait 20", "key E"));
            // The log is cleared so that only what happens from here on is checked.
            run.Log.Clear();
            Assert.True(run.Input(() => ServerRun.Shows("Вода стекает…"), "wait 20", "key E", "wait 5"));   // E while it drains sends nothing
            // No "interact" line was logged, so the E pressed during draining sent no request.
            Assert.False(run.Logged("interact"));

            Assert.True(run.Input(() => ServerRun.Screen.MainMenuVisible, "click Выйти"));          // his home stays open: the server keeps it all
            // After she leaves, the server still holds three pieces and the tap's value 1.
            Assert.Equal((3, 1), (PlacedFurniture.All.Count, InteractablesNet.GetValue(tap, 0)));
        }
    }
}
