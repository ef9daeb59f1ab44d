using UnityEngine;

namespace RalteVio.Client.Cards
{
    /// <summary>
    /// Shared materials for playing cards: the card atlas material and the glow material.
    /// Packed assets from Resources are preferred; otherwise a runtime material is built.
    /// </summary>
    public static class CardMaterials
    {
        private static Material cards;
        private static Material glow;

        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>Packed M_Cards6388 or a runtime Lit material with the card albedo texture.</summary>
        public static Material Cards
        {
            get
            {
                // A material destroyed by Unity compares equal to null here, so it is loaded or
                // rebuilt again on the next access.
                if (cards != null) return cards;
                // The packed asset takes priority; a runtime material is built only when it cannot
                // be loaded.
                cards = Resources.Load<Material>("RalteVio/Cards/M_Cards6388");
                if (cards != null) return cards;

                Texture2D atlas = Resources.Load<Texture2D>("RalteVio/Cards/T_Cards6388_Albedo");
                if (atlas == null)
                {
                    Debug.LogWarning("[Durak] нет текстуры карт Resources/RalteVio/Cards/T_Cards6388_Albedo — запустите RalteVio/Durak/Setup");
                }
                // URP Lit comes first, with Standard as the fallback for the built-in pipeline.
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null) shader = Shader.Find("Standard");
                cards = new Material(shader);
                cards.name = "M_Cards6388 (runtime)";
                // Without the atlas the material is still built and returned, just untextured, so
                // cards keep rendering.
                if (atlas != null)
                {
                    // Both names are set because URP shaders read _BaseMap and legacy shaders read
                    // _MainTex.
                    if (cards.HasProperty(BaseMapId)) cards.SetTexture(BaseMapId, atlas);
                    if (cards.HasProperty(MainTexId)) cards.SetTexture(MainTexId, atlas);
                }
                if (cards.HasProperty("_Smoothness")) cards.SetFloat("_Smoothness", 0.35f);
                return cards;
            }
        }

        /// <summary>Packed M_CardGlow or a runtime Sprites/Default material.</summary>
        public static Material Glow
        {
            get
            {
                if (glow != null) return glow;
                glow = Resources.Load<Material>("RalteVio/Cards/M_CardGlow");
                if (glow != null) return glow;
                Shader s = Shader.Find("Sprites/Default");
                if (s == null) s = Shader.Find("Universal Render Pipeline/Unlit");
                glow = new Material(s);
                glow.name = "M_CardGlow (runtime)";
                // Queue 3000 is the transparent range, so the glow draws after opaque cards.
                glow.renderQueue = 3000;
                SetColor(glow, Color.white);
                return glow;
            }
        }

        /// <summary>Sets both the URP and the legacy color properties where present.</summary>
        public static void SetColor(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty(BaseColorId)) m.SetColor(BaseColorId, c);
            if (m.HasProperty(ColorId)) m.SetColor(ColorId, c);
        }

        /// <summary>Per-renderer tint without touching the shared material.</summary>
        public static void Tint(Renderer r, MaterialPropertyBlock block, Color c)
        {
            if (r == null) return;
            // Reading the block first keeps any other per-renderer values already set on it.
            r.GetPropertyBlock(block);
            // Both color IDs are written unconditionally; a shader ignores the one it lacks.
            block.SetColor(BaseColorId, c);
            block.SetColor(ColorId, c);
            r.SetPropertyBlock(block);
        }
    }
}
