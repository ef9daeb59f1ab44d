using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Ресурсы уютного меню: шрифт, материалы интерьера уголка и анимации аватара.
    ///
    /// Конфиг лежит в Resources. Без готового ассета меню всё равно работает:
    /// шрифт берётся из ОС, а персонаж играет только idle.
    /// </summary>
    public sealed class MenuAssets : ScriptableObject
    {
        public const string ResourcePath = "RalteVio/Menu/MenuAssets";

        [Tooltip("PT Sans (Assets/Art/UI/CozySans.ttf)")]
        public Font font;

        [Tooltip("URP Lit: пол уголка.")]
        public Material floor;

        [Tooltip("URP Lit: стены и потолок уголка.")]
        public Material wall;

        [Tooltip("URP Lit: плинтус и рама окна.")]
        public Material trim;

        /// <summary>
        /// Empty arrays by default, so code reading these never meets null on a freshly created
        /// asset.
        /// </summary>
        [Tooltip("Короткие эмоции персонажа на главном экране (AN_Wave, AN_Laugh, ...).")]
        public AnimationClip[] emotes = new AnimationClip[0];

        [Tooltip("Танцы (AN_Dance_*), играются петлёй несколько секунд.")]
        public AnimationClip[] dances = new AnimationClip[0];

        private static MenuAssets cached;
        private static bool loaded;

        /// <summary>
        /// The first call records the attempt even if the asset is missing, so later calls return
        /// null without searching Resources again.
        /// </summary>
        public static MenuAssets Load()
        {
            if (!loaded)
            {
                loaded = true;
                cached = Resources.Load<MenuAssets>(ResourcePath);
                // A missing asset is logged once and callers receive null, which they must handle
                // themselves.
                if (cached == null)
                    Debug.Log("[Cozy] menu: нет Resources/" + ResourcePath
                              + " — запустите RalteVio/Setup Menu (шрифт ОС, только idle)");
            }

            return cached;
        }
    }
}
