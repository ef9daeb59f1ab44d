using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Net.Apartment;
using RalteVio.Shared;
using RalteVio.Shared.Apartment;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Звуки шагов и действий аватара — висит на каждом персонаже.
    ///
    /// Всё (и своё, и чужое) берётся отсюда, а не из событий:
    /// аватар уже синхронизирует скорость, прыжок, стул и парное действие,
    /// а шаг — не состояние, а ритм, который и так считается из скорости.
    /// Сетевых сообщений не нужно, и звук есть у всех,
    /// кого ты видишь, — в том числе для тех, кто подключится позже.
    /// </summary>
    public sealed class AvatarSoundEmitter : MonoBehaviour
    {
        /// <summary>Сдвиг фазы шага относительно цикла анимации.</summary>
        public static float StepPhaseOffset = 0.05f;

        /// <summary>
        /// Шаг по циклу анимации. Если выключено или цикл не подходит — запасной маятник по скорости.
        /// </summary>
        public static bool UseAnimatorCadence = true;
        /// <summary>
        /// Below this speed the avatar counts as standing: step state resets and no footsteps play.
        /// </summary>
        public const float MinMoveSpeed = 0.15f;

        /// <summary>
        /// Steps per second for the fallback pendulum; WalkCadence is also the top of the speed
        /// range used to blend walk and run.
        /// </summary>
        public const float WalkCadence = 2.6f;
        public const float RunCadence = 3.5f;

        /// <summary>Не чаще, чем этот интервал.</summary>
        public const float MinStepInterval = 0.17f;

        private PlayerAvatar avatar;
        private Animator animator;
        private bool initialized;
        private int lastJumpSeq;
        private int lastSeat;
        private int lastPair;
        private bool wasAirborne;
        private float airborneSince;
        private float stepTimer;
        /// <summary>
        /// -1 means no half-cycle seen yet, so the first sampled half after a reset never fires a
        /// step.
        /// </summary>
        private int lastHalf = -1;
        private int lastStateHash;
        private float lastStepTime;
        private string floorId = "step_wood";
        private float floorCheckedAt = -1f;
        /// <summary>
        /// Pending contact sounds as (play time, id); order does not matter because each entry
        /// fires on its own time.
        /// </summary>
        private readonly List<KeyValuePair<float, string>> delayed = new List<KeyValuePair<float, string>>();

        /// <summary>
        /// -1 forces the room polygons to be built on the first lookup, whatever the current
        /// revision is.
        /// </summary>
        private static int roomsRevision = -1;
        private static readonly List<KeyValuePair<Vector2[], string>> rooms = new List<KeyValuePair<Vector2[], string>>();
        /// <summary>
        /// Keyed by component reference; cleared wholesale once it passes 512 entries so removed
        /// furniture cannot pile up forever.
        /// </summary>
        private static readonly Dictionary<PlacedFurniture, bool> rugCache = new Dictionary<PlacedFurniture, bool>();

        public static int TotalSteps { get; private set; }
        public int StepCount { get; private set; }
        public string LastFloor { get { return floorId; } }

        private void Awake()
        {
            avatar = GetComponent<PlayerAvatar>();
            animator = GetComponentInChildren<Animator>();
        }

        private void Update()
        {
            // Dropping initialized here makes a respawned avatar take a fresh snapshot instead of
            // replaying old changes as events.
            if (avatar == null || !avatar.IsSpawned) { initialized = false; return; }

            SocialNetState social = avatar.Social.Value;
            Vector3 pos = transform.position;
            int seat = avatar.SeatId.Value;

            if (!initialized)
            {
                // Состояние при входе — это уже свершившееся, а не событие:
                // иначе каждый заходящий услышал бы чужой прыжок и стук усаживания.
                initialized = true;
                lastJumpSeq = social.JumpSeq;
                wasAirborne = social.Airborne;
                lastSeat = seat;
                lastPair = social.PairPlay;
                // Nothing plays on the first spawned frame; sounds start from the next change.
                return;
            }

            // Прыжок: по счётчику, как у пары, а не по высоте.
            if (social.JumpSeq != lastJumpSeq)
            {
                lastJumpSeq = social.JumpSeq;
                CozySound.Play("jump", pos);
            }

            // Ноги оторвались и встали. Приземление только после настоящего полёта:
            // ступеньку или бордюр в шаги это не превращает.
            if (social.Airborne && !wasAirborne) airborneSince = Time.time;
            // A landing also resets the step clock, so the landing and a footstep never stack
            // within MinStepInterval.
            if (!social.Airborne && wasAirborne)
            {
                float hang = Time.time - airborneSince;
                // Hangs of 0.12 s or less are treated as stepping off an edge, not a jump.
                // Example: a 0.5 s hang gives 0.55 + 0.3 = 0.85 volume.
                if (hang > 0.12f)
                {
                    // От 0,55 до полного удара: слабый прыжок не гаснет в тишине.
                    CozySound.Play("land", pos, Mathf.Clamp(0.55f + hang * 0.6f, 0.55f, 1f));
                }
                lastStepTime = Time.time;
            }

            wasAirborne = social.Airborne;

            if (seat != lastSeat)
            {
                // Only the transitions from standing to seated and back make sound; moving
                // straight from one seat to another stays silent.
                if (seat >= 0 && lastSeat < 0) CozySound.Play(avatar.IsLying ? "bed_lie" : "sit", pos + Vector3.up * 0.4f);
                else if (seat < 0 && lastSeat >= 0) CozySound.Play("stand", pos + Vector3.up * 0.4f);
                lastSeat = seat;
            }

            if (social.PairPlay != lastPair)
            {
                lastPair = social.PairPlay;
                // Only the performer schedules the contact sound, so one pair action plays it once
                // rather than from both avatars.
                if (social.PairPlay != 0 && PairActions.UnpackRole(social.PairPlay) == PairRole.A)
                {
                    PairKind kind = PairActions.UnpackKind(social.PairPlay);
                    // Звук контакта — с задержкой, на момент касания.
                    if (kind == PairKind.Hug) Schedule(0.35f, "hug");
                    else if (kind == PairKind.HighFive) Schedule(0.55f, "high_five");
                    else Schedule(0.3f, "cloth_rustle");
                }
            }

            // Walks backward so RemoveAt does not skip the next entry.
            for (int i = delayed.Count - 1; i >= 0; i--)
            {
                if (Time.time < delayed[i].Key) continue;
                // Uses the current position, so a delayed sound follows the avatar if it moved
                // during the delay.
                CozySound.Play(delayed[i].Value, transform.position + Vector3.up * 0.8f);
                delayed.RemoveAt(i);
            }

            Steps(pos, social, seat);
        }

        private void Schedule(float delay, string id)
        {
            delayed.Add(new KeyValuePair<float, string>(Time.time + delay, id));
        }

        /// <summary>
        /// Шаги: по циклу анимации, один шаг на половину цикла. Маятник по скорости — только
        /// когда подходящий цикл не играется.
        /// </summary>
        private void Steps(Vector3 pos, SocialNetState social, int seat)
        {
            float speed = avatar.Speed.Value;
            // Airborne, seated or locked avatars do not step even if their synced speed is still
            // above the threshold.
            bool attached = social.Airborne || seat >= 0 || social.MovementLocked;
            bool walking = !attached && speed >= MinMoveSpeed;
            if (!walking)
            {
                lastHalf = -1;
                // Preloaded to 0.55 so the first pendulum step comes after about half a stride
                // instead of immediately.
                stepTimer = 0.55f;
                return;
            }

            if (UseAnimatorCadence && TryLocomotionCycle(out float norm))
            {
                // Two steps per loop: normalized time 1.3 with offset 0.05 gives floor(2.65) = 2,
                // the third half-cycle overall.
                int half = Mathf.FloorToInt(norm * 2f + StepPhaseOffset);
                // A jump of more than two halves, such as a time skip or a state restart, is
                // ignored rather than fired as a step.
                if (lastHalf >= 0 && half != lastHalf && half - lastHalf <= 2) Step(pos, speed);
                lastHalf = half;
                return;
            }

            // Запасной маятник — когда цикл не играется или не цикличен.
            float w = Mathf.InverseLerp(1.3f, WalkCadence, speed);
            float cadence = Mathf.Lerp(WalkCadence, RunCadence, w)
                * Mathf.Clamp(speed / 1.3f, 0.6f, 1f);
            stepTimer += Time.deltaTime * cadence;
            if (stepTimer >= 1f)
            {
                stepTimer -= 1f;
                Step(pos, speed);
            }
        }

        /// <summary>
        /// Доля текущего цикла состояния. В циклическом состоянии нормализованное время идёт
        /// дальше единицы, и floor даёт номер оборота. Подходят только циклы длиной 0,45–1,7 с.
        /// </summary>
        private bool TryLocomotionCycle(out float norm)
        {
            norm = 0f;
            if (animator == null || !animator.enabled || animator.runtimeAnimatorController == null || !animator.isActiveAndEnabled) return false;
            AnimatorStateInfo first = animator.GetCurrentAnimatorStateInfo(0);
            // Length in real seconds after every speed multiplier; the 0.01 floor keeps a paused
            // state from dividing by zero.
            float realLength = first.length / Mathf.Max(0.01f, Mathf.Abs(first.speed * first.speedMultiplier * animator.speed));
            if (!first.loop || realLength < 0.45f || realLength > 1.7f) return false;
            // A new state restarts the half count, so a switch between clips does not compare
            // halves from different cycles.
            if (first.shortNameHash != lastStateHash) { lastStateHash = first.shortNameHash; lastHalf = -1; }
            norm = first.normalizedTime;
            return true;
        }

        private void Step(Vector3 pos, float speed)
        {
            // Caps the step rate whichever cadence source produced the step.
            if (Time.time - lastStepTime < MinStepInterval) return;
            lastStepTime = Time.time;

            // Пол под ногами — раз в 0.3 с, не каждый шаг.
            if (Time.time - floorCheckedAt > 0.3f)
            {
                floorCheckedAt = Time.time;
                floorId = FloorSound(pos);
            }

            // Volume runs from 0.75 at speed 1.3 or below up to 1 at WalkCadence speed and above.
            float volume = Mathf.Lerp(0.75f, 1f, Mathf.InverseLerp(1.3f, WalkCadence, speed));
            CozySound.Play(floorId, pos + Vector3.up * 0.05f, volume);
            StepCount++;
            TotalSteps++;
        }

        /// <summary>Какой шаг под ногами: коврик побеждает комнату, а что не назначено — паркет.</summary>
        public static string FloorSound(Vector3 pos)
        {
            // Сперва ковры.
            IReadOnlyList<PlacedFurniture> items = PlacedFurniture.All;
            for (int i = 0; i < items.Count; i++)
            {
                PlacedFurniture f = items[i];
                if (f == null || !f.isFlat || f.footprint == null || !IsRug(f)) continue;
                // The check runs in the footprint's local space, so rotated rugs match their true
                // outline; height is ignored.
                Vector3 local = f.footprint.transform.InverseTransformPoint(pos) - f.footprint.center;
                Vector3 half = f.footprint.size * 0.5f;
                if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z) return "step_carpet";
            }

            // Полигоны комнат кэшируются до смены <see cref="ApartmentRuntime.Revision"/>.
            ApartmentTemplate apt = ApartmentRuntime.Template;
            if (apt == null || apt.Rooms == null) return "step_wood";

            // Rooms are rebuilt only when the apartment revision changes; rugs are rechecked on
            // every call.
            if (roomsRevision != ApartmentRuntime.Revision)
            {
                roomsRevision = ApartmentRuntime.Revision;
                rooms.Clear();
                foreach (ApartmentRoom room in apt.Rooms)
                {
                    if (room?.Polygon == null) continue;
                    Vector2[] points = ApartmentTemplate.Points(room.Polygon);
                    if (points == null || points.Length < 3) continue;
                    Vector2[] world = new Vector2[points.Length];
                    for (int i = 0; i < points.Length; i++) world[i] = apt.ToWorld(points[i]);
                    rooms.Add(new KeyValuePair<Vector2[], string>(world, Classify(room)));
                }
            }

            Vector2 p = new Vector2(pos.x, pos.z);
            for (int i = 0; i < rooms.Count; i++)
                if (Polygon2D.Contains(rooms[i].Key, p, 0.02f)) return rooms[i].Value;
            return "step_wood";
        }

        /// <summary>
        /// Признак коврика: по id каталожной вещи. Кэшируется по ссылке.
        /// </summary>
        static bool IsRug(PlacedFurniture f)
        {
            if (rugCache.TryGetValue(f, out bool cached)) return cached;
            string id = f.CatalogIdText;
            // Not cached, so an id that is not yet set is looked up again on later calls.
            if (string.IsNullOrEmpty(id)) return false;
            bool rug = id.IndexOf("rug", System.StringComparison.OrdinalIgnoreCase) >= 0
                || id.IndexOf("carpet", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (rugCache.Count > 512) rugCache.Clear();
            rugCache[f] = rug;
            return rug;
        }

        /// <summary>
        /// Тип пола в квартирном шаблоне — строка. Где пол не описан,
        /// решает тип комнаты.
        /// </summary>
        private static string Classify(ApartmentRoom room)
        {
            string floor = (room.Floor ?? string.Empty).ToLowerInvariant();
            string type = (room.Type ?? string.Empty).ToLowerInvariant();
            if (floor.Contains("tile") || floor.Contains("stone") || floor.Contains("ceramic")) return "step_tile";
            if (floor.Contains("carpet") || floor.Contains("rug")) return "step_carpet";
            // A floor name that matches nothing falls to wood; room type decides only when the
            // floor is blank.
            if (floor.Length == 0 && (type == "bathroom" || type == "kitchen")) return "step_tile";
            return "step_wood";
        }
    }
}
