/*
 * Builds a radial emote menu and a HUD button on the given canvas, and drives both from keyboard
 * and mouse input each frame. Build places one button per id in the catalog's wheel order around a
 * circle using SectorDirection, and UpdateHighlight maps the cursor back to a sector with
 * SectorFromOffset, so the two must agree on angle order. Other UI reads the static IsOpen flag to
 * silence its own hotkeys. Choosing an emote closes the wheel and sends a throttled request RPC
 * for the local avatar.
 */
using RalteVio.Net;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Screen = UnityEngine.Screen;

namespace RalteVio.Client;

/// <summary>Колесо эмоций из макета. Хват — T: держишь и отпускаешь выбор; тап — клик-режим,
/// Esc/T закрывают. Без заспавненного аватара и в редакторе мебели не открывается.</summary>
public sealed class EmoteWheel : MonoBehaviour
{
    /// <summary>
    /// Both values are in canvas units; UpdateHighlight divides the cursor offset by the canvas
    /// scale factor before comparing it with them.
    /// </summary>
    public const float Radius = 270f;
    public const float DeadZone = 70f;
    /// <summary>Ниже этого удержания T считаются тапом.</summary>
    public const float TapSeconds = 0.25f;

    private static readonly Color ReactionColor = new(0.82f, 0.55f, 0.42f, 0.95f);
    private static readonly Color DanceColor = new(0.55f, 0.62f, 0.85f, 0.95f);
    private static readonly Color HighlightColor = new(1f, 0.86f, 0.5f, 1f);

    private RectTransform root;
    private Text centerText;
    private Button[] buttons;
    private Image[] images;
    private int[] ids;
    /// <summary>
    /// True when T opened the wheel and is held, so releasing T picks; false in click mode, where a
    /// button click or a second T press acts.
    /// </summary>
    private bool holdMode;
    /// <summary>
    /// Unscaled time of opening, compared with TapSeconds on release to tell a tap from a hold.
    /// </summary>
    private float openedAt;
    /// <summary>
    /// Unscaled time of the last emote request, used by the double-send guard in Choose.
    /// </summary>
    private float lastSent;
    private Button hudButton;

    public static bool IsOpen { get; private set; }

    public void Build(Transform canvas)
    {
        root = UiFactory.CreateRect("EmoteWheel", canvas);
        UiFactory.Stretch(root);
        var dim = root.gameObject.AddComponent<Image>();
        dim.color = new Color(0f, 0f, 0f, 0.25f);
        dim.raycastTarget = false;

        var center = UiFactory.CreatePanel("Center", root, new Color(0.16f, 0.13f, 0.12f, 0.85f));
        UiFactory.Place(
            center.rectTransform,
            new Vector2(0.5f, 0.5f),
            Vector2.zero,
            new Vector2(230f, 110f));
        center.raycastTarget = false;
        centerText = UiFactory.CreateText("Text", center.transform, "Эмоции", 26, UiFactory.TextLight, TextAnchor.MiddleCenter);
        UiFactory.Stretch(centerText.rectTransform);

        // This array fixes sector order: button i sits at SectorDirection(i, n), and the index
        // from SectorFromOffset addresses the same buttons, images and ids.
        ids = EmoteCatalog.WheelOrder;
        buttons = new Button[ids.Length];
        images = new Image[ids.Length];
        for (var i = 0; i < ids.Length; i++)
        {
            var id = ids[i];
            var entry = EmoteCatalog.Get(id);
            var button = UiFactory.CreateButton(
                "Emote_" + entry.Clip,
                root,
                entry.Label,
                () => Choose(id));
            var direction = SectorDirection(i, ids.Length);
            var rectTransform = (RectTransform)button.transform;
            rectTransform.anchorMin = rectTransform.anchorMax = rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = direction * Radius;
            rectTransform.sizeDelta = new Vector2(200f, 64f);
            // Can be null if the button's graphic is not an Image; colour updates skip such
            // entries.
            images[i] = button.targetGraphic as Image;
            if (images[i] != null)
            {
                images[i].color = entry.Category == EmoteCategory.Dance ? DanceColor : ReactionColor;
            }

            buttons[i] = button;
        }

        var hint = UiFactory.CreateText(
            "Hint",
            root,
            "Отпустите T на нужной эмоции · клик · Esc — закрыть",
            22,
            UiFactory.TextLight,
            TextAnchor.MiddleCenter);
        UiFactory.Place(
            hint.rectTransform,
            new Vector2(0.5f, 0.5f),
            new Vector2(0f, -360f),
            new Vector2(900f, 36f));

        root.gameObject.SetActive(false);

        // Kept hidden until Update sees a spawned local avatar and no furniture editing.
        hudButton = UiFactory.CreateButton("EmotesButton", canvas, "Эмоции (T)", ToggleClickMode);
        UiFactory.Place(
            (RectTransform)hudButton.transform,
            new Vector2(1f, 0f),
            new Vector2(-20f, 20f),
            new Vector2(220f, 58f));
        hudButton.gameObject.SetActive(false);
    }

    /// <summary>Направление сектора i на круге: 0 — вверх, далее по часовой (в UI вверх растёт Y).</summary>
    public static Vector2 SectorDirection(int i, int n)
    {
        // Using sin for x and cos for y puts 0 straight up with angles growing clockwise; with n =
        // 8 and i = 2 the angle is 90°, giving (1, 0), to the right of centre.
        var angle = 360f / n * i * Mathf.Deg2Rad;
        return new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
    }

    /// <summary>Сектор под смещением курсора от центра. -1 — в мёртвой зоне (отмена).</summary>
    public static int SectorFromOffset(Vector2 offset, int n, float deadZone)
    {
        if (n <= 0 || offset.magnitude < deadZone)
        {
            return -1;
        }

        // Passing x first measures the angle from the up axis, clockwise, matching
        // SectorDirection; an offset of (100, 100) gives 45°.
        var angle = Mathf.Atan2(offset.x, offset.y) * Mathf.Rad2Deg;
        if (angle < 0f)
        {
            angle += 360f;
        }

        var step = 360f / n;
        // Rounding picks the nearest sector centre: with n = 8, 45° gives 45 / 45 = sector 1,
        // while 354° gives 7.87, rounds to 8 and wraps to 0 through the modulo.
        return Mathf.RoundToInt(angle / step) % n;
    }

    private int highlighted = -1;

    private void OnDisable()
    {
        // IsOpen is static, so it is cleared here in case the component is disabled while the
        // wheel is open.
        IsOpen = false;
    }

    private void Update()
    {
        var local = PlayerAvatar.Local;
        var available = local != null && local.IsSpawned;
        if (hudButton != null && hudButton.gameObject.activeSelf != (available && !FurnitureEditor.IsEditing))
        {
            hudButton.gameObject.SetActive(available && !FurnitureEditor.IsEditing);
        }

        if (!available || FurnitureEditor.IsEditing)
        {
            if (IsOpen)
            {
                Close();
            }

            return;
        }

        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        // Input is ignored while a text field has focus, so typing T does not open the wheel.
        if (keyboard == null || UiFactory.IsTyping())
        {
            return;
        }

        if (!IsOpen)
        {
            // A T press opens in hold mode, and the release decides below whether it becomes a
            // pick, click mode or a close; the press is ignored while the pair menu blocks
            // hotkeys.
            if (keyboard.tKey.wasPressedThisFrame && !PairActionUi.BlocksHotkeys)
            {
                Open(hold: true);
            }

            return;
        }

        if (keyboard.escapeKey.wasPressedThisFrame || (mouse != null && mouse.rightButton.wasPressedThisFrame))
        {
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                UiFactory.ConsumeEscape();
            }

            Close();
            return;
        }

        // Runs before the release check so that the sector under the cursor on the release frame
        // is the one chosen.
        UpdateHighlight(mouse);

        // With nothing highlighted, a release within TapSeconds of opening switches to click mode,
        // while a longer hold with the cursor in the dead zone cancels.
        if (holdMode && keyboard.tKey.wasReleasedThisFrame)
        {
            if (highlighted >= 0)
            {
                Choose(ids[highlighted]);
            }
            else if (Time.unscaledTime - openedAt < TapSeconds)
            {
                // Короткий тап по T оставляет колесо открытым в клик-режиме.
                holdMode = false;
            }
            else
            {
                Close();
            }

            return;
        }

        if (!holdMode && keyboard.tKey.wasPressedThisFrame)
        {
            Close();
        }
    }

    private void UpdateHighlight(Mouse mouse)
    {
        var selected = -1;
        if (mouse != null)
        {
            var canvas = root.GetComponentInParent<Canvas>();
            // Falls back to a scale of 1 when there is no canvas or its scale factor is not
            // positive.
            var scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            var offset = (mouse.position.ReadValue() - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f)) / scale;
            selected = SectorFromOffset(offset, ids.Length, DeadZone);
        }

        // Colours and centre text are rewritten only when the highlighted sector changes.
        if (selected == highlighted)
        {
            return;
        }

        highlighted = selected;
        for (var i = 0; i < images.Length; i++)
        {
            if (images[i] == null)
            {
                continue;
            }

            var entry = EmoteCatalog.Get(ids[i]);
            images[i].color = i == highlighted
                ? HighlightColor
                : entry.Category == EmoteCategory.Dance ? DanceColor : ReactionColor;
        }

        centerText.text = highlighted >= 0 ? EmoteCatalog.MenuLabel(ids[highlighted]) : "Эмоции";
    }

    private void Open(bool hold)
    {
        IsOpen = true;
        holdMode = hold;
        openedAt = Time.unscaledTime;
        // -2 matches no value SectorFromOffset returns, so the call below always repaints; passing
        // null selects -1, so the wheel opens with nothing highlighted and the default centre
        // text.
        highlighted = -2;
        root.gameObject.SetActive(true);
        root.SetAsLastSibling();
        UpdateHighlight(null);
    }

    private void Close()
    {
        IsOpen = false;
        if (root != null)
        {
            root.gameObject.SetActive(false);
        }

        Deselect();
    }

    private void ToggleClickMode()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open(hold: false);
        }

        // Clears focus from the HUD button so a later Space or Enter does not press it again
        // through the event system.
        Deselect();
    }

    private void Choose(int emoteId)
    {
        // Closes first, so the wheel shuts even when the emote is then rejected or throttled.
        Close();

        var local = PlayerAvatar.Local;
        // The avatar can despawn between opening and picking, and invalid ids are never sent.
        if (local == null || !local.IsSpawned || !EmoteCatalog.IsValid(emoteId))
        {
            return;
        }

        // Двойной клик и повторное T не должны отправить эмоцию дважды.
        if (Time.unscaledTime - lastSent < TapSeconds)
        {
            return;
        }

        lastSent = Time.unscaledTime;
        local.RequestEmoteRpc(emoteId);
    }

    private static void Deselect()
    {
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }
}
