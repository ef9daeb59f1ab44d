/*
 * Lets the local home owner preview and save clothing changes while the camera orbits their
 * avatar. Build creates the hidden UI once; TryOpen checks the rules, takes defaulted copies of
 * the current look as original and draft, shows the modal window and starts the camera. Option
 * edits go through OnDraftChanged into the view's PreviewOverride. Wear calls Save, which may send
 * the look to the backend, then RequestApply sends an RPC, and Update polls the replicated
 * appearance until it matches, a denial arrives through OnDenied, or the timeout passes; Finish
 * hands the result to the stored callback. The flags saving, waitingFor and pendingDone are shared
 * by all of these steps, and LateUpdate moves the camera from its old pose to an orbit around the
 * avatar.
 */
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>Wardrobe UI: the avatar stays on stage, the camera orbits it and the clothes are previewed live.</summary>
    [DefaultExecutionOrder(10000)]
    public sealed class WardrobeWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        public static WardrobeWindow Instance { get; private set; }
        public bool Visible => root != null && root.activeSelf;
        public bool Saving => saving;
        public string Status => statusText == null ? string.Empty : statusText.text;
        /// <summary>
        /// Time Update waits, in unscaled seconds, for the replicated appearance to match after
        /// RequestApply before it reports a failure.
        /// </summary>
        public const float ApplyTimeoutSeconds = 8f;
        public AppearanceDto Draft => draft;
        public AppearanceOptionsUi Options => options;
        public PlacedFurniture Wardrobe => wardrobe;

        private BackendClient backend;
        private Toast toast;
        private GameObject root;
        private RectTransform card;
        private Text statusText;
        private Button wearButton;
        private Button cancelButton;
        private AppearanceOptionsUi options;

        /// <summary>
        /// original is the look at open time; draft is what the options UI edits, through the
        /// getter passed to it in Build.
        /// </summary>
        private AppearanceDto original;
        private AppearanceDto draft;
        private PlacedFurniture wardrobe;
        private PlayerAvatar avatar;
        private ModularAvatarView view;

        /// <summary>
        /// saving runs from Save until Finish or Close; waitingFor is the look Update waits for,
        /// waitUntil its deadline, and pendingDone the caller's callback, cleared before it is
        /// invoked so it runs at most once.
        /// </summary>
        private bool saving;
        private AppearanceDto waitingFor;
        private float waitUntil;
        private System.Action<bool, string> pendingDone;

        // Camera.
        private Camera cam;
        private AvatarFraming framing;
        private float camYaw;
        private float camPitch = 8f;
        private float zoom = 1f;
        /// <summary>
        /// A negative value means no distance yet, so the first LateUpdate starts right at the
        /// wanted distance.
        /// </summary>
        private float distanceSmoothed = -1f;
        /// <summary>
        /// 0 frames the body and 1 the face; focus eases toward focusWanted each frame.
        /// </summary>
        private float focus;
        private float focusWanted;
        /// <summary>
        /// Goes from 0 to 1 over half a second, blending from the pose saved in fromPos and fromRot
        /// to the orbit pose.
        /// </summary>
        private float blendIn;
        private bool dragging;
        private Vector2 lastMouse;
        private Vector3 fromPos;
        private Quaternion fromRot;
        /// <summary>
        /// One shared buffer for SphereCastNonAlloc; hits beyond its 24 slots are not returned.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[24];

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The event is static, so without this the destroyed window would still receive
            // denials.
            PlayerAvatar.LocalActionDenied -= OnDenied;
            UiFactory.SetModal(this, false);
        }

        /// <summary>Builds the window under the given canvas; it starts hidden.</summary>
        public void Build(Transform canvas, BackendClient backendClient, Toast toastView)
        {
            backend = backendClient;
            toast = toastView;
            PlayerAvatar.LocalActionDenied += OnDenied;

            var full = UiFactory.CreateRect("Wardrobe", canvas);
            UiFactory.Stretch(full);
            root = full.gameObject;

            // A narrow card on the right keeps the avatar in view.
            var panel = UiKit.Panel("Card", full, UiKit.Card);
            card = panel.rectTransform;
            UiFactory.Place(card, new Vector2(1f, 0.5f), new Vector2(-40f, 0f), new Vector2(640f, 860f));
            UiKit.Appear(panel.gameObject, 0f, new Vector2(50f, 0f), 0.97f, 0.4f);

            UiFactory.Place(UiKit.Text("Title", card, "Гардероб", 44, UiKit.Cream).rectTransform,
                new Vector2(0f, 1f), new Vector2(32f, -24f), new Vector2(576f, 56f));
            UiFactory.Place(UiKit.Text("Sub", card, "Одежда, её цвет и аксессуары", 22, UiKit.Muted).rectTransform,
                new Vector2(0f, 1f), new Vector2(34f, -78f), new Vector2(576f, 30f));

            var optionsRoot = UiFactory.CreateRect("Options", card);
            UiFactory.Place(optionsRoot, new Vector2(0.5f, 1f), new Vector2(0f, -124f), new Vector2(576f, 560f));
            options = new AppearanceOptionsUi();
            // The draft is passed as a getter, so the options always read the draft that the
            // latest TryOpen made.
            options.Build(optionsRoot, AppearanceOptionsUi.WardrobeTabs(), 4, () => draft, OnDraftChanged,
                message => statusText.text = message);
            // Switching tabs also resets zoom, so every tab starts from its default framing.
            options.TabChanged += i =>
            {
                // Tabs about the face move the camera to the face.
                focusWanted = options.Current != null && options.Current.FaceFocus ? 1f : 0f;
                zoom = 1f;
            };

            statusText = UiKit.Text("Status", card, string.Empty, 22, new Color(1f, 0.82f, 0.62f, 1f), TextAnchor.MiddleCenter);
            UiFactory.Place(statusText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 112f), new Vector2(576f, 40f));

            // Cancel is a reverting close, which also aborts a save in progress.
            cancelButton = UiKit.Button("Cancel", card, "Отмена", false, () => Close(true));
            UiFactory.Place(cancelButton.transform as RectTransform, new Vector2(0f, 0f), new Vector2(32f, 28f), new Vector2(220f, 72f));
            wearButton = UiKit.Button("Wear", card, "Надеть", true, Wear);
            wearButton.GetComponentInChildren<Text>().fontSize = 32;
            UiFactory.Place(wearButton.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-32f, 28f), new Vector2(320f, 72f));

            var hint = UiKit.Text("Hint", full, "Тяни мышью — осмотреть  ·  колесо — ближе / дальше  ·  Esc — отмена", 22, UiKit.Cream, TextAnchor.LowerLeft);
            UiFactory.Place(hint.rectTransform, new Vector2(0f, 0f), new Vector2(40f, 32f), new Vector2(1000f, 34f));
            UiKit.Shadow(hint, 1.5f, 0.45f);

            root.SetActive(false);
        }

        /// <summary>Opens the window for the given wardrobe. Opening does not change the avatar.</summary>
        public bool TryOpen(PlacedFurniture f)
        {
            var local = PlayerAvatar.Local;
            // Returning false while Visible keeps a second open from overwriting the current
            // session.
            if (local == null || !local.IsSpawned || Visible) return false;

            // Only the home owner may change clothes.
            if (!local.IsHomeOwner.Value)
            {
                Say("Переодеться можно только у себя дома.");
                return false;
            }

            // The wearer has to stand next to the wardrobe.
            if (f == null || WardrobeRules.DistanceTo(f, local.transform.position) > 1.9000001f)
            {
                Say(DenyReasons.ToRussian("not_at_wardrobe"));
                return false;
            }
            // Seated or movement-locked players are refused with no message.
            if (local.IsSeated || local.IsMovementLocked)
                return false;

            wardrobe = f;
            avatar = local;
            view = local.GetComponent<ModularAvatarView>();

            // Both snapshots go through WithDefaults, so the key comparisons later work on
            // complete looks.
            original = AppearanceCatalog.WithDefaults(local.Appearance.Value.ToDto());
            draft = AppearanceCatalog.WithDefaults(original);
            saving = false;
            waitingFor = null;
            pendingDone = null;

            statusText.text = string.Empty;
            wearButton.interactable = true;
            cancelButton.interactable = true;

            root.SetActive(true);
            root.transform.SetAsLastSibling();
            UiFactory.SetModal(this, true);
            options.Select(0, false);
            options.Refresh();

            // Must come after avatar is set, because BestYaw and Target read it.
            StartCamera();
            CozySound.Play("wardrobe_open", f.transform.position, 1f);
            Debug.Log($"[Cozy] wardrobe opened {f.CatalogIdText} top={original.Top}");
            return true;
        }

        /// <summary>Close the wizard. When the change was confirmed, the committed avatar stays as it is.</summary>
        public void Close(bool revert)
        {
            if (root == null || !root.activeSelf) return;
            // A confirming close is ignored while a save is still running.
            if (saving && !revert) return;

            root.SetActive(false);
            UiFactory.SetModal(this, false);

            // When an apply is still awaited the preview is left showing the target look instead
            // of falling back.
            if (revert || waitingFor == null) SetPreview(null);

            // A pending save whose window was closed reports as aborted, so nothing waits forever.
            if (saving && revert && pendingDone != null)
            {
                var done = pendingDone;
                pendingDone = null;
                done(false, "Отменено.");
            }
            // waitingFor is not cleared here, so Update may still finish the wait later and find
            // no callback.
            saving = false;
            dragging = false;
            if (revert) CozySound.PlayUi("ui_close", 1f);
        }

        private void Say(string message)
        {
            if (toast != null) toast.Show(message, Toast.DefaultSeconds);
            Debug.Log("[Cozy] wardrobe: " + message);
        }

        private void OnDraftChanged()
        {
            SetPreview(draft);
            if (!saving) statusText.text = string.Empty;
            CozySound.PlayUi("cloth_rustle", 0.6f);
        }

        private void SetPreview(AppearanceDto dto)
        {
            // The view is fetched again if it was lost; with a null dto the override is removed.
            if (view == null && avatar != null) view = avatar.GetComponent<ModularAvatarView>();
            if (view != null) view.PreviewOverride = dto == null ? (AppearanceState?)null : AppearanceState.FromDto(dto);
        }

        /// <summary>Saves the draft as the new look and closes the window on success.</summary>
        public void Wear()
        {
            // Guards against a second save while one is running.
            if (saving || draft == null) return;
            Save(draft, (ok, message) =>
            {
                if (ok)
                {
                    Close(false);
                    CozySound.PlayUi("cloth_rustle", 1f);
                    if (toast != null) toast.Show("Новый образ!", 2.5f);
                }
                else statusText.text = message;
            });
        }

        /// <summary>Saves the look on the backend, then asks the server to apply it to the local avatar.</summary>
        public void Save(AppearanceDto wanted, System.Action<bool, string> done)
        {
            var local = PlayerAvatar.Local;
            if (local == null || !local.IsSpawned)
            {
                done(false, "Нет подключения к квартире.");
                return;
            }

            var current = AppearanceCatalog.WithDefaults(local.Appearance.Value.ToDto());
            var next = AppearanceCatalog.WardrobeChange(current, wanted);
            // When the merged look has the same key as the current one, the callback gets success
            // at once and no saving state is set.
            if (AppearanceCache.Key(next) == AppearanceCache.Key(current)) { done(true, null); return; }

            // Set before any request, so the stale-reply check below can compare pendingDone by
            // reference.
            saving = true;
            pendingDone = done;
            if (wearButton != null) wearButton.interactable = false;
            if (statusText != null) statusText.text = "Переодеваемся…";

            // Without a backend session the look is applied directly.
            if (backend == null || !backend.IsConfigured || !backend.HasToken)
            {
                RequestApply(local, next);
                return;
            }

            backend.PutAppearance(next, r =>
            {
                // A save that was cancelled or replaced while the request was in flight is dropped.
                if (!saving || !ReferenceEquals(pendingDone, done)) return;
                if (!r.Ok)
                {
                    // The locked error gets its own message; any other error shows the backend's
                    // user message.
                    string text = r.ErrorCode == "appearance_locked"
                        ? "Тело, лицо и волосы менять нельзя — только одежду и аксессуары."
                        : r.UserMessage;
                    Finish(false, text);
                    return;
                }
                if (PlayerAvatar.Local == null) { Finish(false, "Нет подключения к квартире."); return; }
                Debug.Log($"[Cozy] wardrobe saved top={r.Data.Top} color={r.Data.TopColor}");
                // Applies the look the backend returned, not next, so the server receives what was
                // stored.
                RequestApply(PlayerAvatar.Local, AppearanceCatalog.WithDefaults(r.Data));
            });
        }

        private void RequestApply(PlayerAvatar local, AppearanceDto dto)
        {
            // The preview shows the target look while the server confirms, and the deadline starts
            // here.
            waitingFor = dto;
            waitUntil = Time.unscaledTime + ApplyTimeoutSeconds;
            SetPreview(dto);
            local.RequestAppearanceRpc(AppearanceState.FromDto(dto));
        }

        private void OnDenied(string action, string reason)
        {
            // Denials for other actions, or with no apply pending, are ignored.
            if (action != "appearance" || waitingFor == null) return;
            Finish(false, DenyReasons.ToRussian(reason));
        }

        private void Finish(bool ok, string message)
        {
            saving = false;
            // On failure the preview returns to the draft if the window is open, or is cleared if
            // it is closed.
            if (!ok)
            {
                waitingFor = null;
                SetPreview(Visible ? draft : null);
            }
            if (wearButton != null) wearButton.interactable = true;
            var done = pendingDone;
            pendingDone = null;
            if (!ok) Debug.LogWarning("[Cozy] wardrobe save failed: " + message);
            done?.Invoke(ok, message);
        }

        private void Update()
        {
            // Polled every frame, because success is seen only when the replicated appearance
            // changes.
            if (waitingFor != null)
            {
                var local = PlayerAvatar.Local;
                if (local == null)
                {
                    waitingFor = null;
                    Finish(false, "Нет подключения к квартире.");
                }
                else if (AppearanceCache.Key(AppearanceCatalog.WithDefaults(local.Appearance.Value.ToDto())) == AppearanceCache.Key(waitingFor))
                {
                    waitingFor = null;
                    SetPreview(null);
                    Finish(true, null);
                }
                else if (Time.unscaledTime > waitUntil)
                {
                    waitingFor = null;
                    Finish(false, "Сервер не ответил. Попробуй ещё раз.");
                }
            }

            // Losing the avatar closes the wizard cleanly.
            if (Visible && ((PlayerAvatar.Local == null || PlayerAvatar.Local != avatar))) Close(true);
        }

        // --- Camera ---------------------------------------------------------

        private void StartCamera()
        {
            // The main camera is captured once per open; LateUpdate does nothing if it is null.
            cam = Camera.main;
            framing = avatar != null ? new AvatarFraming(avatar.transform) : null;
            focus = 0f;
            focusWanted = 0f;
            zoom = 1f;
            blendIn = 0f;
            distanceSmoothed = -1f;
            camPitch = 8f;
            if (cam != null)
            {
                fromPos = cam.transform.position;
                fromRot = cam.transform.rotation;
            }
            // Runs last because it uses framing through Target.
            camYaw = BestYaw();
        }

        private Vector3 Target(out float height)
        {
            // Created lazily in case Target runs before StartCamera.
            if (framing == null) framing = new AvatarFraming(avatar.transform);
            height = framing.Height;

            // The body point is raised by 5% of the height: for a height of 1.8 that is 0.09 up.
            var body = framing.BodyCenter(height) + Vector3.up * (height * 0.05f);
            var face = framing.FaceCenter(height);
            return Vector3.Lerp(body, face, Ease.InOutSine(focus));
        }

        /// <summary>Picks the yaw around the avatar with the most free room, preferring its front.</summary>
        private float BestYaw()
        {
            if (avatar == null) return 0f;
            float height;
            var target = Target(out height);
            // Same as the far camera distance in LateUpdate at focus 0 and zoom 1.
            float reach = height * 2.2f;
            float forward = avatar.transform.eulerAngles.y;

            float bestYaw = forward;
            float best = float.MinValue;
            // Sixteen candidates 22.5 degrees apart cover the whole circle, starting at the
            // avatar's facing.
            for (int i = 0; i < 16; i++)
            {
                float candidate = forward + i * 22.5f;
                float free = FreeDistance(target, Direction(candidate, 8f), reach);
                // behind is the cosine of the angle from the front: 1 in front, -1 straight
                // behind. With reach 3.96, a front blocked at 1.0 scores 1.35, while a free back
                // scores 3.96 − 0.35 = 3.61 and wins.
                float behind = Mathf.Cos(Mathf.DeltaAngle(candidate, forward) * Mathf.Deg2Rad);
                // Free room dominates; the front arc breaks near-equal ties.
                float score = Mathf.Min(free, reach) + behind * 0.35f;
                if (score > best) { best = score; bestYaw = candidate; }
            }
            return bestYaw;
        }

        /// <summary>
        /// A positive pitch gives a direction tilted upward, so the camera sits above the target
        /// looking down.
        /// </summary>
        private static Vector3 Direction(float yaw, float pitch) =>
            Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;

        private float FreeDistance(Vector3 from, Vector3 dir, float max)
        {
            // A sphere of radius 0.12 gives the camera some clearance; trigger colliders are
            // ignored.
            int n = Physics.SphereCastNonAlloc(from, 0.12f, dir, hits, max, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            float free = max;
            for (int i = 0; i < n; i++)
            {
                var hit = hits[i];
                if (hit.collider == null) continue;
                // The avatar's own colliders never block the camera.
                if (avatar != null && hit.collider.transform.IsChildOf(avatar.transform)) continue;
                // Hits at distance 0, which SphereCast reports for colliders already overlapping
                // at the start, are skipped.
                if (hit.distance > 0f && hit.distance < free) free = hit.distance;
            }
            return free;
        }

        private void LateUpdate()
        {
            if (!Visible || cam == null || avatar == null) return;
            // The step is capped at 0.1 s, so a hitch cannot jump the smoothing.
            float delta = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            ReadCameraInput();

            // An exponential factor keeps the easing the same at any frame rate.
            focus = Mathf.Lerp(focus, focusWanted, 1f - Mathf.Exp(-5f * delta));
            blendIn = Mathf.MoveTowards(blendIn, 1f, delta / 0.5f);

            float height;
            var target = Target(out height);

            // For a height of 1.8 at zoom 1 this is 3.96 on the body and 2.07 on the face.
            float want = Mathf.Lerp(height * 2.2f, height * 1.15f, Ease.InOutSine(focus)) * zoom;
            var dir = Direction(camYaw, camPitch);

            // Walls take the camera in, never past minDistance.
            float free = FreeDistance(target, dir, want);
            const float minDistance = 0.35f;
            // A 6 cm margin keeps the camera off the wall: free 1.0 gives 0.94, but never below
            // 0.35.
            float wanted = Mathf.Max(minDistance, Mathf.Min(want, free - 0.06f));

            distanceSmoothed = distanceSmoothed < 0f ? wanted : Mathf.Lerp(distanceSmoothed, wanted, 1f - Mathf.Exp(-10f * delta));
            // Closer obstacles pull the camera in at once, while moving back out is smoothed.
            if (wanted < distanceSmoothed) distanceSmoothed = wanted;

            var position = target + dir * distanceSmoothed;
            // The extra 9 degrees of yaw turns the view right, so the avatar sits left of centre,
            // away from the card.
            var rotation = Quaternion.LookRotation(target - position, Vector3.up) * Quaternion.Euler(0f, 9f, 0f);

            // A glide, not a cut: the avatar stays on screen the whole time.
            float k = Ease.OutCubic(blendIn);
            // The eased blend goes from the pose saved at open to the orbit pose.
            cam.transform.SetPositionAndRotation(Vector3.Lerp(fromPos, position, k), Quaternion.Slerp(fromRot, rotation, k));
        }

        /// <summary>Mouse only, so the keyboard stays free for movement.</summary>
        private void ReadCameraInput()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null) return;

            Vector2 point = mouse.position.ReadValue();
            bool overCard = card != null && RectTransformUtility.RectangleContainsScreenPoint(card, point, null);

            // A drag only starts outside the card, so clicks on the options do not turn the
            // camera.
            if (mouse.leftButton.wasPressedThisFrame && !overCard) { dragging = true; lastMouse = point; }
            if (mouse.rightButton.wasPressedThisFrame && !overCard) { dragging = true; lastMouse = point; }
            if (!mouse.leftButton.isPressed && !mouse.rightButton.isPressed) dragging = false;

            if (dragging)
            {
                Vector2 d = point - lastMouse;
                lastMouse = point;
                camYaw += d.x * 0.3f;
                // Pitch stays between −5 and 40 degrees.
                camPitch = Mathf.Clamp(camPitch - d.y * 0.2f, -5f, 40f);
            }

            float wheel = mouse.scroll.ReadValue().y;
            if (!overCard && Mathf.Abs(wheel) > 0.01f)
                zoom = Mathf.Clamp(zoom - Mathf.Sign(wheel) * 0.12f, 0.45f, 1.35f);
        }
    }
}
