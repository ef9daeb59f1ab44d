/*
 * Bootstraps the client at runtime. Outside batch mode, it finds or creates the main camera and
 * its ThirdPersonCamera, adds the backend and connection components, and creates the event system
 * and one UI canvas. It then adds and builds each UI panel and client system on this GameObject.
 * Earlier components are passed into later ones: the connect screen receives the appearance panel
 * and furniture editor, and the friends and update views receive the connect screen. Two
 * coroutines finish the setup later, one setting the window title and one triggering auto-connect
 * after two frames.
 */
using System.Collections;
using RalteVio.Shared;
using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Client
{
    // Создает runtime UI и клиентские системы. Сцена содержит только
    // NetworkManager и камеру.
    public sealed class ClientBoot : MonoBehaviour
    {
        public ThirdPersonCamera cameraRig;

        private void Awake()
        {
            // In batch mode the whole object is destroyed and none of the client systems are
            // built.
            if (Application.isBatchMode)
            {
                Destroy(gameObject);
                return;
            }
            Boot();
        }

        private void Boot()
        {
            // Клиент продолжает получать состояние и в фоне.
            Application.runInBackground = true;
            var options = AppLaunch.Options;
            var profiles = new ProfileStore(AppLaunch.ProfileDirectory);

            // An assigned rig is kept as is. Otherwise the code reuses Camera.main or creates a
            // tagged camera with an audio listener, and adds the rig component if it is missing.
            if (cameraRig == null)
            {
                var cam = Camera.main;
                if (cam == null)
                {
                    var go = new GameObject("Main Camera");
                    go.tag = "MainCamera";
                    cam = go.AddComponent<Camera>();
                    go.AddComponent<AudioListener>();
                }
                cameraRig = cam.GetComponent<ThirdPersonCamera>();
                if (cameraRig == null) cameraRig = cam.gameObject.AddComponent<ThirdPersonCamera>();
            }

            var backend = gameObject.AddComponent<BackendClient>();
            backend.Configure(options.BackendUrl, profiles);
            var connection = gameObject.AddComponent<ClientConnection>();

            UiFactory.EnsureEventSystem();
            // Every panel is built on this one canvas, which is parented under the boot object.
            var canvas = UiFactory.CreateCanvas("CozyUI", 10);
            canvas.transform.SetParent(transform, false);

            gameObject.AddComponent<NameplateOverlay>().Build(canvas.transform);
            var toast = gameObject.AddComponent<Toast>();
            toast.Build(canvas.transform);
            gameObject.AddComponent<InteractionPrompt>().Build(canvas.transform, toast);
            gameObject.AddComponent<EmoteBar>().Build(canvas.transform);
            gameObject.AddComponent<SocialUi>().Build(canvas.transform, toast);
            var appearance = gameObject.AddComponent<AppearancePanel>();
            appearance.Build(canvas.transform, backend, toast);
            gameObject.AddComponent<AppearanceViewSystem>();
            var furniture = gameObject.AddComponent<FurnitureEditor>();
            furniture.Build(canvas.transform, backend, toast);
            gameObject.AddComponent<DurakTablePanel>().Build(canvas.transform, toast);
            gameObject.AddComponent<PhotoMode>().Build(connection, toast);
            gameObject.AddComponent<ChatUi>().Build(canvas.transform, toast);

            // The connect screen is built after the panels it receives and before the components
            // that take it as an argument.
            var screen = gameObject.AddComponent<ConnectScreen>();
            screen.Build(canvas.transform, backend, connection, toast, appearance, furniture);
            gameObject.AddComponent<FriendsUi>().Build(screen, backend, connection, toast);
            gameObject.AddComponent<UpdateCheck>().Build(screen, options.BackendUrl);
            gameObject.AddComponent<PlayerInputSender>().cameraRig = cameraRig;
            DayNightLighting.Ensure(gameObject);
            StartCoroutine(SetTitleSoon("RalteVio — " + options.Profile));
            StartCoroutine(AutoConnectNextFrame(screen));
        }

        // Авто-вход по .automation-login.json должен читать восстановленную
        // сессию (SessionChecked), а та приходит после двух кадров.
        private IEnumerator AutoConnectNextFrame(ConnectScreen screen)
        {
            yield return null;
            yield return null;
            screen.AutoConnectIfRequested();
        }

        private IEnumerator SetTitleSoon(string title)
        {
            // Tries up to five times, half a second of real time apart, and stops at the first
            // success. After about 2.5 s it gives up without reporting anything.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                if (WindowTitle.TrySet(title)) yield break;
            }
        }
    }
}
