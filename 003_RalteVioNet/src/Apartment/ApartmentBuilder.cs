using RalteVio.Shared.Apartment;
using UnityEngine;

namespace RalteVio.Net.Apartment
{
    /// <summary>
    /// Квартира по шаблону на этом пире. Пока здесь только то, что вызывает ApartmentNet: текущий
    /// шаблон и его регистрация в ApartmentRuntime (пол, комнаты, высоты потолков). Геометрию
    /// (стены, проёмы, двери, свет) этот класс ещё не строит — это отдельная задача.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed partial class ApartmentBuilder : MonoBehaviour
    {
        public static ApartmentBuilder Instance { get; private set; }

        /// <summary>Only colliders, no renderers or lighting: the batch-mode (dedicated) server.</summary>
        public static bool CollidersOnly => Application.isBatchMode;

        /// <summary>Id of the template this peer uses; null before the first one.</summary>
        public string BuiltTemplateId { get; private set; }

        private void Awake()
        {
            if (Instance == null) Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Takes the template the server published. The same id again changes nothing; a template
        /// that cannot be loaded is logged and the current one kept.
        /// </summary>
        public void ClientUseTemplate(string templateId)
        {
            if (string.IsNullOrEmpty(templateId) || templateId == BuiltTemplateId) return;
            var template = ApartmentTemplate.LoadFromResources(templateId, out string error);
            if (template == null)
            {
                Debug.LogWarning("[RalteVio] apartment: шаблон " + templateId + " не загружен: " + error);
                return;
            }
            ApartmentRuntime.BeginBuild(template);
            BuiltTemplateId = templateId;
            ApartmentRuntime.EndBuild();
            Debug.Log("[RalteVio] apartment: template " + templateId + " rooms=" + template.Rooms.Count);
        }
    }
}
