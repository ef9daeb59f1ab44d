using System.Collections.Generic;
using RalteVio.Net;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Вешает вид внешности на каждого живого аватара: модульный (ModularAvatarView), если в модели есть базы тела
    /// Tripo, иначе перекраску одной текстуры (TripoAppearanceView). Сами виды берут внешность из аватара.
    /// </summary>
    public sealed class AppearanceViewSystem : MonoBehaviour
    {
        private void LateUpdate()
        {
            IReadOnlyList<PlayerAvatar> all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar avatar = all[i];
                if (avatar == null || !avatar.IsSpawned) continue;
                GameObject go = avatar.gameObject;
                if (go.GetComponent<ModularAvatarView>() != null || go.GetComponent<TripoAppearanceView>() != null) continue;
                if (ModularAvatarView.IsModular(go)) go.AddComponent<ModularAvatarView>();
                else go.AddComponent<TripoAppearanceView>();
                Debug.Log("[Cozy] appearance view on " + avatar.DisplayNameText + ": "
                          + (go.GetComponent<ModularAvatarView>() != null ? "modular" : "tripo"));
            }
        }
    }
}
