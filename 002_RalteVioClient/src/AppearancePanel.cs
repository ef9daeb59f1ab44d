/*
 * Fronts two appearance editors: a wardrobe window that Build creates on this game object, and the
 * character creator screen reached through its static instance. Build must run first because it
 * stores the backend and toast and creates the wardrobe; before that, Save reports failure and
 * Show can only show a hint. Show opens the wardrobe only when the local avatar stands near one.
 * Hide closes both editors.
 */
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Screen = UnityEngine.Screen;

namespace RalteVio.Client;

public sealed class AppearancePanel : MonoBehaviour
{
    private BackendClient backend;
    private Toast toast;
    private WardrobeWindow wardrobe;

    public WardrobeWindow Wardrobe => wardrobe;

    private static CharacterCreatorScreen Creator => CharacterCreatorScreen.Instance;

    /// <summary>
    /// True if either editor is showing, so Toggle closes whichever one is up instead of opening
    /// the wardrobe over it.
    /// </summary>
    public bool Visible =>
        (wardrobe != null && wardrobe.Visible) ||
        (Creator != null && Creator.IsOpen);

    public bool MenuMode => Creator != null && Creator.IsViewing;

    public void Build(Transform canvas, BackendClient backendClient, Toast toastView)
    {
        backend = backendClient;
        toast = toastView;
        wardrobe = gameObject.AddComponent<WardrobeWindow>();
        wardrobe.Build(canvas, backendClient, toastView);
    }

    public void Toggle()
    {
        if (Visible)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    public void Show()
    {
        var local = PlayerAvatar.Local;
        if (local == null)
        {
            return;
        }

        // Finds a wardrobe within the prompt distance of the local avatar; the out value is not
        // needed here.
        var wardrobeItem = WardrobeRules.Nearest(local.transform.position, WardrobeRules.PromptDistance, out _);
        if (wardrobeItem != null && wardrobe != null)
        {
            wardrobe.TryOpen(wardrobeItem);
            return;
        }

        if (toast != null)
        {
            toast.Show("Переодеться можно у шкафа: подойди к нему и нажми E.", Toast.DefaultSeconds);
        }
    }

    /// <summary>Открывает экран создания персонажа из главного меню с именем из профиля
    /// (или из параметров запуска). Обратные вызовы preview и saved не используются.</summary>
    public void ShowForMenu(AppearanceDto current, System.Action<AppearanceDto> preview,
        System.Action<AppearanceDto> saved, System.Action closed)
    {
        // With no backend, or when this yields null, the display name from the launch options is
        // used instead.
        var username = backend != null ? LaunchOptions.SanitizeDisplayName(backend.Profile.Data.DisplayName) : null;
        CharacterCreatorScreen.Ensure(gameObject).OpenView(username ?? AppLaunch.Options.DisplayName, current, closed);
    }

    public void Hide()
    {
        if (wardrobe != null)
        {
            wardrobe.Close(revert: true);
        }

        if (Creator != null && Creator.IsViewing)
        {
            Creator.Close();
        }
    }

    public void Save(AppearanceDto appearance, System.Action<bool, string> done)
    {
        if (wardrobe == null)
        {
            // The callback still runs on this early failure, so a caller waiting on it gets an
            // answer.
            done(false, "Гардероб не готов.");
            return;
        }

        wardrobe.Save(appearance, done);
    }
}
