/*
 * Collects the local player's keyboard movement, run and jump each frame and sends them to the
 * server through RPCs on the local avatar. Movement is sent at most every 0.05 seconds, and not at
 * all while seated or idle. Jumps and the UI-busy flag are sent as they happen.
 */
using RalteVio.Net;
using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Ввод локального игрока → сервер: WASD, бег, прыжок, yaw камеры
    /// и флаг занятости UI.
    /// </summary>
    public sealed class PlayerInputSender : MonoBehaviour
    {
        public const float SendInterval = 0.05f;

        public ThirdPersonCamera cameraRig;

        private float timer;
        private Vector2 lastSent;
        private bool lastRun;
        private PlayerAvatar busyReportedFor;
        private bool busyReported;
        private float lastJump;

        private void Update()
        {
            PlayerAvatar avatar = PlayerAvatar.Local;
            if (avatar == null || !avatar.IsSpawned)
                return;

            bool editing = FurnitureEditor.IsEditing;
            // Resent whenever the local avatar changes, so a new avatar receives the current
            // editing flag.
            if (busyReportedFor != avatar || busyReported != editing)
            {
                busyReportedFor = avatar;
                busyReported = editing;
                avatar.SetUiBusyRpc(editing);
            }

            Vector2 input = Vector2.zero;
            bool run = false;
            UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            // While the player is typing or editing furniture, input stays zero and run stays
            // false, so movement stops on the next send.
            if (keyboard != null && !UiFactory.IsTyping() && !FurnitureEditor.IsEditing)
            {
                if (keyboard.wKey.isPressed)
                    input.y += 1f;
                if (keyboard.sKey.isPressed)
                    input.y -= 1f;
                if (keyboard.dKey.isPressed)
                    input.x += 1f;
                if (keyboard.aKey.isPressed)
                    input.x -= 1f;
                run = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;

                // Jumps are limited to one per 0.2 seconds of unscaled time.
                if (keyboard.spaceKey.wasPressedThisFrame && !avatar.IsSeated &&
                    !avatar.IsMovementLocked && Time.unscaledTime - lastJump > 0.2f)
                {
                    lastJump = Time.unscaledTime;
                    avatar.RequestJumpRpc();
                }
            }
            // Opposite keys cancel out, and diagonals are normalized: W+D gives (1, 1), which is
            // sent as about (0.707, 0.707).
            if (input.sqrMagnitude > 1f)
                input.Normalize();

            timer += Time.unscaledDeltaTime;
            if (timer < SendInterval)
                return;
            // The timer resets to zero rather than subtracting the interval, so sends run at most
            // about 20 times a second.
            timer = 0f;

            // Seated: сервер сам ведёт, отсылать нечего.
            if (avatar.IsSeated)
                return;
            // One zero vector is still sent after the keys are released, because lastSent is
            // non-zero at that point. Later idle ticks send nothing.
            if (input == Vector2.zero && lastSent == Vector2.zero && run == lastRun)
                return;

            float yaw = cameraRig != null
                            ? cameraRig.Yaw
                            : (Camera.main != null ? Camera.main.transform.eulerAngles.y : 0f);
            avatar.MoveInputRpc(input, run, yaw);
            lastSent = input;
            lastRun = run;
        }
    }
}
