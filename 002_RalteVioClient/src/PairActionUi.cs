/*
 * Lets the local player start a two-person action with a nearby player, and answer invitations
 * from others. Update runs each frame and works in order: it clears all state without a spawned
 * local avatar, counts down and answers an incoming invitation, shows a waiting prompt after a
 * request, and otherwise picks a target with FindTarget and handles the F prompt and the 1/2/3
 * menu. Server outcomes arrive through PlayerAvatar's static events, which Build subscribes and
 * OnDestroy removes. MenuOpen and the frame the menu last closed feed BlocksHotkeys, which other
 * UI checks before acting on its own keys.
 */
using RalteVio.Net;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Screen = UnityEngine.Screen;

namespace RalteVio.Client;

/// <summary>Вместе-действия: F по ближайшему игроку → меню 1/2/3, Esc — закрыть.
/// На приглашение: Y — принять, N — отказ.</summary>
public sealed class PairActionUi : MonoBehaviour
{
    /// <summary>
    /// Maximum flat distance to a target, for both the nearest-player search and look-based
    /// picking.
    /// </summary>
    public const float TargetRadius = 2f;

    /// <summary>
    /// Frame of the last real CloseMenu. BlocksHotkeys stays true for that whole frame, so a key
    /// that closed the menu is not handled again by other UI, such as T opening the emote wheel.
    /// </summary>
    private static int menuClosedFrame = -1;

    public static bool MenuOpen { get; private set; }

    /// <summary>Другие горячие клавиши молчат, пока открыто меню или колесо эмоций,
    /// а также в кадре, когда меню закрылось.</summary>
    public static bool BlocksHotkeys => MenuOpen || EmoteWheel.IsOpen || Time.frameCount == menuClosedFrame;

    private Toast toast;

    private Text promptText;
    private Image menuPanel;
    private Text menuTitle;

    private Image invitePanel;
    private Text inviteText;
    private Text inviteTimer;

    /// <summary>
    /// Chosen in Update and reused by Request when a button or digit key fires later.
    /// </summary>
    private PlayerAvatar target;
    /// <summary>
    /// Set by a Pending status after our request; cleared by any other status, a pair denial, Esc,
    /// despawn or the 10 second timeout in Update.
    /// </summary>
    private bool waiting;
    private float waitingSince;
    private string waitingName;

    /// <summary>
    /// Only one incoming invitation is held at a time, keyed by the sender's network object id in
    /// inviteFrom.
    /// </summary>
    private bool hasInvite;
    private ulong inviteFrom;
    private PairKind inviteKind;
    private string inviteName;
    private float inviteUntil;

    /// <summary>
    /// Unscaled time of the last sent request, for the 0.5 second throttle in Request.
    /// </summary>
    private float lastRequest;

    /// <summary>
    /// Last target name and the prompt built from it, so the prompt string is rebuilt only when the
    /// name changes.
    /// </summary>
    private string promptName;
    private string promptForName;

    public void Build(Transform canvas, Toast toastView)
    {
        toast = toastView;

        promptText = UiFactory.CreateText(
            "PairPrompt",
            canvas,
            string.Empty,
            26,
            UiFactory.TextLight,
            TextAnchor.MiddleCenter);
        UiFactory.Place(
            promptText.rectTransform,
            new Vector2(0.5f, 0f),
            new Vector2(0f, 76f),
            new Vector2(900f, 40f));
        promptText.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(2f, -2f);

        menuPanel = UiFactory.CreatePanel("PairMenu", canvas, UiFactory.PanelColor);
        UiFactory.Place(
            menuPanel.rectTransform,
            new Vector2(0.5f, 0f),
            new Vector2(0f, 330f),
            new Vector2(720f, 150f));

        menuTitle = UiFactory.CreateText("Title", menuPanel.transform, string.Empty, 26, UiFactory.TextLight, TextAnchor.MiddleCenter);
        UiFactory.Place(
            menuTitle.rectTransform,
            new Vector2(0.5f, 1f),
            new Vector2(0f, -8f),
            new Vector2(700f, 40f));

        // Places buttons for kinds 1 to 3 left to right at x = 20, 250 and 480, each 220 wide,
        // which ends at 700 inside the 720-wide panel; each label starts with its number i.
        for (var i = 1; i <= 3; i++)
        {
            var kind = (PairKind)i;
            var button = UiFactory.CreateButton(
                "Pair_" + kind,
                menuPanel.transform,
                i + " " + PairActions.MenuLabel(kind),
                () => Request(kind));
            UiFactory.Place(
                (RectTransform)button.transform,
                new Vector2(0f, 0f),
                new Vector2(20f + (i - 1) * 230f, 18f),
                new Vector2(220f, 60f));
        }

        menuPanel.gameObject.SetActive(false);

        invitePanel = UiFactory.CreatePanel("PairInvite", canvas, UiFactory.PanelColor);
        UiFactory.Place(
            invitePanel.rectTransform,
            new Vector2(0.5f, 1f),
            new Vector2(0f, -110f),
            new Vector2(780f, 170f));

        inviteText = UiFactory.CreateText("Text", invitePanel.transform, string.Empty, 30, UiFactory.TextLight, TextAnchor.MiddleCenter);
        UiFactory.Place(
            inviteText.rectTransform,
            new Vector2(0.5f, 1f),
            new Vector2(0f, -12f),
            new Vector2(740f, 48f));

        inviteTimer = UiFactory.CreateText(
            "Timer",
            invitePanel.transform,
            string.Empty,
            22,
            new Color(1f, 0.9f, 0.7f, 0.9f),
            TextAnchor.MiddleRight);
        UiFactory.Place(
            inviteTimer.rectTransform,
            new Vector2(1f, 1f),
            new Vector2(-16f, -12f),
            new Vector2(80f, 30f));

        var accept = UiFactory.CreateButton(
            "Accept",
            invitePanel.transform,
            "Принять (Y)",
            () => Respond(true));
        UiFactory.Place(
            (RectTransform)accept.transform,
            new Vector2(0f, 0f),
            new Vector2(40f, 18f),
            new Vector2(330f, 64f));
        var decline = UiFactory.CreateButton(
            "Decline",
            invitePanel.transform,
            "Отказать (N)",
            () => Respond(false));
        UiFactory.Place(
            (RectTransform)decline.transform,
            new Vector2(1f, 0f),
            new Vector2(-40f, 18f),
            new Vector2(330f, 64f));

        invitePanel.gameObject.SetActive(false);

        // Static events would keep this component referenced after destruction, so OnDestroy
        // removes each handler added here.
        PlayerAvatar.LocalPairInvite += OnInvite;
        PlayerAvatar.LocalPairInviteClosed += OnInviteClosed;
        PlayerAvatar.LocalPairStatus += OnStatus;
        PlayerAvatar.LocalActionDenied += OnDenied;
    }

    private void OnDestroy()
    {
        PlayerAvatar.LocalPairInvite -= OnInvite;
        PlayerAvatar.LocalPairInviteClosed -= OnInviteClosed;
        PlayerAvatar.LocalPairStatus -= OnStatus;
        PlayerAvatar.LocalActionDenied -= OnDenied;
        // MenuOpen is static and would otherwise stay true after destruction, keeping other
        // hotkeys blocked.
        MenuOpen = false;
    }

    private void OnInvite(PlayerAvatar me, ulong fromObjectId, PairKind kind, string fromName)
    {
        // Новое приглашение заменяет прежнее.
        hasInvite = true;
        inviteFrom = fromObjectId;
        inviteKind = kind;
        inviteName = fromName;
        // Each invitation gets an 8 second window, counted down in Update.
        inviteUntil = Time.unscaledTime + 8f;
        inviteText.text = PairActions.InviteText(fromName, kind);
        invitePanel.gameObject.SetActive(true);
        invitePanel.transform.SetAsLastSibling();
    }

    private void OnInviteClosed(ulong fromObjectId, string reason)
    {
        // Ignores a close for an invitation that was already replaced by a newer sender or
        // answered.
        if (!hasInvite || fromObjectId != inviteFrom)
        {
            return;
        }

        HideInvite();
        if (toast != null && !string.IsNullOrEmpty(reason))
        {
            // The reason is converted through DenyReasons.ToRussian, and an empty reason closes
            // the panel without a toast.
            toast.Show(DenyReasons.ToRussian(reason), 2.5f);
        }
    }

    private void OnStatus(PairStatus status, PairKind kind, string otherName)
    {
        if (status == PairStatus.Pending)
        {
            waiting = true;
            waitingSince = Time.unscaledTime;
            waitingName = otherName;
        }
        else
        {
            waiting = false;
        }
    }

    private void OnDenied(string action, string reason)
    {
        // Only denials for the pair action end the wait; denials for other actions leave it
        // running.
        if (action == "pair")
        {
            waiting = false;
        }
    }

    private void Update()
    {
        var local = PlayerAvatar.Local;
        // With no spawned local avatar, the prompt, menu, invitation and wait are all cleared.
        if (local == null || !local.IsSpawned)
        {
            SetPrompt(string.Empty);
            CloseMenu();
            if (hasInvite)
            {
                HideInvite();
            }

            waiting = false;
            return;
        }

        var keyboard = Keyboard.current;
        var typing = UiFactory.IsTyping();
        var hotkeys = keyboard != null && !typing;

        // Invitations are handled before the hidden-actions check, so Y and N still work while
        // seated, editing furniture or with the emote wheel open.
        if (hasInvite)
        {
            var left = inviteUntil - Time.unscaledTime;
            // With 7.2 seconds left the countdown shows 8; Max keeps it at 0 instead of a negative
            // number on the last frame.
            inviteTimer.text = Mathf.CeilToInt(Mathf.Max(0f, left)) + " с";
            if (left <= 0f)
            {
                HideInvite();
            }
            else if (hotkeys && keyboard.yKey.wasPressedThisFrame)
            {
                Respond(true);
            }
            else if (hotkeys && keyboard.nKey.wasPressedThisFrame)
            {
                Respond(false);
            }
        }

        // In these states the menu and F prompt are hidden, but a pending request still shows its
        // waiting text.
        var actionsHidden = FurnitureEditor.IsEditing || local.IsSeated || local.IsMovementLocked || EmoteWheel.IsOpen;
        if (actionsHidden)
        {
            CloseMenu();
            SetPrompt(waiting ? WaitingText() : string.Empty);
            return;
        }

        if (waiting)
        {
            // Ends the wait locally after 10 seconds even if no status ever arrives.
            if (Time.unscaledTime - waitingSince > 10f)
            {
                waiting = false; // подстраховка от потерянного ответа
            }

            SetPrompt(WaitingText());
            if (hotkeys && keyboard.escapeKey.wasPressedThisFrame)
            {
                UiFactory.ConsumeEscape();
                // Tells the server to cancel and stops waiting locally without waiting for a
                // status.
                local.CancelPairRequestRpc();
                waiting = false;
            }

            return;
        }

        target = FindTarget(local);
        if (target == null)
        {
            CloseMenu();
            SetPrompt(string.Empty);
            return;
        }

        var name = target.DisplayNameText;
        // Avoids building a new prompt string on each frame for the same target.
        if (name != promptName)
        {
            promptName = name;
            promptForName = "F — действия с " + name;
        }

        // The prompt is hidden while the menu is open, since the menu title already names the
        // target.
        SetPrompt(MenuOpen ? string.Empty : promptForName);
        if (!hotkeys)
        {
            return;
        }

        // F toggles the menu. The digit keys below act only while it is open, and that includes
        // the frame in which F opened it.
        if (keyboard.fKey.wasPressedThisFrame)
        {
            if (MenuOpen)
            {
                CloseMenu();
            }
            else
            {
                OpenMenu(name);
            }
        }

        if (!MenuOpen)
        {
            return;
        }

        if (keyboard.escapeKey.wasPressedThisFrame)
        {
            UiFactory.ConsumeEscape();
            CloseMenu();
        }
        else if (keyboard.digit1Key.wasPressedThisFrame)
        {
            Request(PairKind.Hug);
        }
        else if (keyboard.digit2Key.wasPressedThisFrame)
        {
            Request(PairKind.HighFive);
        }
        else if (keyboard.digit3Key.wasPressedThisFrame)
        {
            Request(PairKind.Handshake);
        }
    }

    private string WaitingText()
    {
        return "Ждём ответа: " + (string.IsNullOrEmpty(waitingName) ? "игрок" : waitingName) + "…  (Esc — отменить)";
    }

    private void SetPrompt(string text)
    {
        if (promptText != null && promptText.text != text)
        {
            promptText.text = text;
        }
    }

    private void OpenMenu(string name)
    {
        MenuOpen = true;
        menuTitle.text = "Вместе с " + name + ":";
        menuPanel.gameObject.SetActive(true);
    }

    private void CloseMenu()
    {
        // Returns early when nothing is open, so the many calls Update makes with no target do not
        // stamp menuClosedFrame and keep BlocksHotkeys true on every frame.
        if (!MenuOpen && (menuPanel == null || !menuPanel.gameObject.activeSelf))
        {
            return;
        }

        MenuOpen = false;
        menuClosedFrame = Time.frameCount;
        if (menuPanel != null)
        {
            menuPanel.gameObject.SetActive(false);
        }

        Deselect();
    }

    private void HideInvite()
    {
        hasInvite = false;
        if (invitePanel != null)
        {
            invitePanel.gameObject.SetActive(false);
        }

        Deselect();
    }

    private void Request(PairKind kind)
    {
        // The menu closes even if the request is then dropped.
        CloseMenu();

        var local = PlayerAvatar.Local;
        // The target comes from the latest Update and may have despawned since then.
        if (local == null || target == null || !target.IsSpawned)
        {
            return;
        }

        var now = Time.unscaledTime;
        // Drops a request sent less than 0.5 seconds after the last one, for example a button
        // click and a digit press arriving together.
        if (now - lastRequest < 0.5f)
        {
            return;
        }

        lastRequest = now;
        // Sends the target's network object id and the kind as an int; the result comes back later
        // through OnStatus or OnDenied.
        local.RequestPairRpc(target.NetworkObjectId, (int)kind);
    }

    private void Respond(bool accept)
    {
        var local = PlayerAvatar.Local;
        if (!hasInvite || local == null)
        {
            return;
        }

        // The panel hides right away; a later close event for this sender is ignored because
        // hasInvite is now false.
        local.RespondPairRpc(inviteFrom, accept);
        HideInvite();
    }

    /// <summary>При прицеливании взглядом — игрок, лучше всего попавший под прицел, в пределах
    /// <see cref="TargetRadius"/>. Иначе — ближайший игрок в пределах того же радиуса.</summary>
    public static PlayerAvatar FindTarget(PlayerAvatar me)
    {
        if (LookTargeting.Active)
        {
            return FindLookedTarget(me);
        }

        PlayerAvatar best = null;
        // Starting from TargetRadius makes the radius the cutoff. Because the comparison is <=, an
        // avatar at an equal distance replaces an earlier one, so ties go to the one that comes
        // later in PlayerAvatar.All.
        var bestDistance = TargetRadius;
        foreach (var avatar in PlayerAvatar.All)
        {
            // Skips self and any avatar that is not spawned, is seated or is already in a pair.
            if (avatar == null || avatar == me || !avatar.IsSpawned || avatar.IsSeated || avatar.IsInPair)
            {
                continue;
            }

            var distance = SocialRules.FlatDistance(me.transform.position, avatar.transform.position);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = avatar;
            }
        }

        return best;
    }

    private static PlayerAvatar FindLookedTarget(PlayerAvatar me)
    {
        // Casts up to 3.5 units. When nothing is hit, Score gets hasHit false and the hit keeps
        // its default value.
        var hasHit = LookTargeting.TryHit(3.5f, out var hit);
        PlayerAvatar best = null;
        // A lower score wins, and candidates must pass the same filters and radius as in the
        // nearest-player search.
        var bestScore = float.MaxValue;
        foreach (var avatar in PlayerAvatar.All)
        {
            if (avatar == null || avatar == me || !avatar.IsSpawned || avatar.IsSeated || avatar.IsInPair
                || SocialRules.FlatDistance(me.transform.position, avatar.transform.position) > TargetRadius)
            {
                continue;
            }

            // Scores a point 0.6 units above the avatar's position.
            var score = LookTargeting.Score(avatar.transform.position + Vector3.up * 0.6f, hasHit, hit.point);
            if (hasHit)
            {
                // прицел попал прямо в коллайдер этого игрока — он в приоритете
                if (hit.collider != null && hit.collider.transform.IsChildOf(avatar.transform))
                {
                    // Caps the score at -30, so a direct hit on an avatar's collider wins unless
                    // another avatar already scores lower.
                    score = Mathf.Min(score, -30f);
                }
            }

            if (score < bestScore)
            {
                bestScore = score;
                best = avatar;
            }
        }

        // Null when no other eligible avatar is within TargetRadius.
        return best;
    }

    private static void Deselect()
    {
        // Иначе пробел/Enter снова нажмёт кнопку через EventSystem.
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }
}
