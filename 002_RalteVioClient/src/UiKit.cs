/*
 * Gives the game's windows a shared look: a color palette, procedurally drawn sprites and
 * textures, and wrappers that restyle UiFactory controls with the rounded sprite, the menu font
 * and the palette. Sprites, the soft dot and the font are created on first access and kept in
 * static fields for every later caller. Button hands hover coloring to a UiHover component. Appear
 * configures a UiAppear component, reusing one already on the object.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>Иллюстративные элементы интерфейса, общие для всех игровых окон.</summary>
    public static class UiKit
    {
        /// <summary>
        /// These are the shared palette colors. Within this class, Ink colors button labels, Accent
        /// and Secondary with their hover pairs color buttons, Field fills inputs, and Cream paints
        /// the slider handle.
        /// </summary>
        public static readonly Color Cream = new Color(1.00f, 0.96f, 0.90f, 1f);
        public static readonly Color Ink = new Color(0.22f, 0.16f, 0.13f, 1f);
        public static readonly Color Muted = new Color(1.00f, 0.90f, 0.80f, 0.72f);
        public static readonly Color Accent = new Color(0.93f, 0.60f, 0.43f, 1f);
        public static readonly Color AccentHover = new Color(1.00f, 0.72f, 0.55f, 1f);
        public static readonly Color Secondary = new Color(1.00f, 0.95f, 0.88f, 0.94f);
        public static readonly Color SecondaryHover = new Color(1.00f, 1.00f, 1.00f, 1f);
        public static readonly Color Card = new Color(0.17f, 0.13f, 0.12f, 0.86f);
        public static readonly Color CardLight = new Color(0.27f, 0.21f, 0.19f, 0.90f);
        public static readonly Color Disabled = new Color(0.55f, 0.50f, 0.47f, 0.55f);
        public static readonly Color Field = new Color(1.00f, 0.97f, 0.92f, 1f);

        static Sprite rounded;
        static Sprite roundedSmall;
        public static Sprite FadeLeft
        {
            get
            {
                // The sprite is built once and reused; the static field lives for the rest of the
                // session.
                if (fadeLeft == null)
                {
                    // Горизонтальный градиент прозрачности: непрозрачный слева, прозрачный справа.
                    Texture2D tex = new Texture2D(256, 4, TextureFormat.RGBA32, false);
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // 1024 is 256 columns by 4 rows. Every row gets the same alpha, so the fade is
                    // purely horizontal.
                    Color32[] px = new Color32[1024];
                    for (int x = 0; x < 256; x++)
                    {
                        // t runs from 1 at x=0 to 0 at x=255. Smoothstep t*t*(3-2t) flattens both
                        // ends: at x=128, t≈0.498 becomes ≈0.497, which gives alpha 126.
                        float t = 1f - x / 255f;
                        t = t * t * (3f - 2f * t);
                        for (int y = 0; y < 4; y++) px[y * 256 + x] = new Color32(255, 255, 255, (byte)(t * 255));
                    }
                    tex.SetPixels32(px);
                    // Uploads without mipmaps and frees the CPU copy.
                    tex.Apply(false, true);
                    fadeLeft = Sprite.Create(tex, new Rect(0, 0, 256, 4), new Vector2(0.5f, 0.5f));
                }
                return fadeLeft;
            }
        }
        static Sprite fadeLeft;
        static Texture2D softDot;
        static Font font;
        static bool fontLoaded;

        public static Font Font
        {
            get
            {
                // The flag is set before loading, so MenuAssets.Load runs at most once. If it
                // yields no font, every later call falls straight back to UiFactory.DefaultFont.
                if (!fontLoaded)
                {
                    fontLoaded = true;
                    MenuAssets assets = MenuAssets.Load();
                    font = assets != null ? assets.font : null;
                }
                return font != null ? font : UiFactory.DefaultFont;
            }
        }

        /// <summary>Белый скруглённый спрайт для растягиваемых (9-slice) панелей.</summary>
        public static Sprite Rounded
        {
            get
            {
                // A 64 px square with corner radius 22 is used for large panels. RoundedSmall uses
                // a 32 px square with radius 10 for slider parts.
                if (rounded == null) rounded = MakeRounded(64, 22);
                return rounded;
            }
        }

        public static Sprite RoundedSmall
        {
            get
            {
                if (roundedSmall == null) roundedSmall = MakeRounded(32, 10);
                return roundedSmall;
            }
        }

        static Sprite MakeRounded(int size, int radius)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Clamping to the inner square [radius, size-radius] finds the nearest
                    // corner-circle center. Inside that square the distance is 0, so the pixel is
                    // fully opaque.
                    float cx = Mathf.Clamp(x + 0.5f, radius, size - radius);
                    float cy = Mathf.Clamp(y + 0.5f, radius, size - radius);
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    // This gives a one-pixel antialiased edge: with radius 22, dist 21.5 gives
                    // alpha 1, dist 22 gives 0.5, and dist 22.5 gives 0.
                    float a = Mathf.Clamp01(radius - dist + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            // A border of radius on every side makes the corners the fixed 9-slice regions, so
            // Sliced images stretch only the straight middles.
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(radius, radius, radius, radius));
        }

        /// <summary>Мягкое круглое пятно без жёсткой границы.</summary>
        public static Texture2D SoftDot
        {
            get
            {
                if (softDot == null) softDot = MakeDot(32);
                return softDot;
            }
        }

        static Texture2D MakeDot(int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[size * size];
            // Distance is divided by half the size, so it is 1 at the edge midpoints. Corner
            // pixels exceed 1 and are fully transparent, while smoothstep softens the falloff
            // toward the center.
            float c = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c)) / c;
                    float a = Mathf.Clamp01(1f - dist);
                    a = a * a * (3f - 2f * a);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        public static Text Text(string name, Transform parent, string value, int size, Color color, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            // The text is created by UiFactory and then switched to the shared font.
            Text text = UiFactory.CreateText(name, parent, value, size, color, alignment);
            text.font = Font;
            return text;
        }

        public static Image Panel(string name, Transform parent, Color color)
        {
            Image image = UiFactory.CreatePanel(name, parent, color);
            image.sprite = Rounded;
            image.type = Image.Type.Sliced;
            // Multiplier 1 draws the sliced corners at the sprite's own scale.
            image.pixelsPerUnitMultiplier = 1f;
            return image;
        }

        public static Button Button(string name, Transform parent, string label, bool primary, UnityAction onClick)
        {
            Button button = UiFactory.CreateButton(name, parent, label, onClick);
            // The cast requires UiFactory.CreateButton to give the button an Image as its target
            // graphic; any other Graphic throws InvalidCastException.
            Image image = (Image)button.targetGraphic;
            image.sprite = Rounded;
            image.type = Image.Type.Sliced;
            // Built-in tinting is off. Hover colors come from the UiHover added below: Accent and
            // AccentHover for primary buttons, Secondary and SecondaryHover otherwise.
            button.transition = Selectable.Transition.None;
            // Takes the first Text under the button as the label.
            Text text = button.GetComponentInChildren<Text>();
            text.font = Font;
            text.fontSize = 30;
            text.color = Ink;
            button.gameObject.AddComponent<UiHover>().Setup(button, image, primary ? Accent : Secondary, primary ? AccentHover : SecondaryHover);
            return button;
        }

        public static InputField Input(string name, Transform parent, string placeholder, string value)
        {
            InputField input = UiFactory.CreateInput(name, parent, placeholder, value);
            Image image = (Image)input.targetGraphic;
            image.sprite = Rounded;
            image.type = Image.Type.Sliced;
            image.color = Field;
            // Including inactive children ensures the placeholder gets the font and size even
            // while it is hidden.
            foreach (Text text in input.GetComponentsInChildren<Text>(true)) { text.font = Font; text.fontSize = 28; }
            return input;
        }

        public static void Shadow(Graphic g, float distance, float alpha)
        {
            Shadow effect = g.gameObject.AddComponent<Shadow>();
            effect.effectColor = new Color(0.12f, 0.06f, 0.04f, alpha);
            effect.effectDistance = new Vector2(distance, -distance);
        }

        /// <summary>Плавное появление (opacity + лёгкий подъём). Добавьте на корень окна.</summary>
        public static UiAppear Appear(GameObject go, float delay, Vector2 offset, float fromScale = 1f, float duration = 0.45f)
        {
            // Reusing an existing component means a second call reconfigures it instead of
            // stacking another animation.
            UiAppear appear = go.GetComponent<UiAppear>();
            if (appear == null) appear = go.AddComponent<UiAppear>();
            appear.delay = delay;
            appear.offset = offset;
            appear.fromScale = fromScale;
            appear.duration = duration;
            return appear;
        }

        /// <summary>Ползунок в кремовом стиле: светлый трек, акцентная заливка и кремовый ползунок-пуговка.</summary>
        public static Slider Slider(string name, Transform parent, float min, float max, float value, Action<float> changed)
        {
            // Builds the standard Slider hierarchy by hand. Slider moves the fill's right anchor
            // and the handle's anchors from its value, so only the sizes and insets are set here.
            RectTransform root = UiFactory.CreateRect(name, parent);
            Slider slider = root.gameObject.AddComponent<Slider>();

            Image track = Panel("Background", root, new Color(1f, 1f, 1f, 0.18f));
            track.sprite = RoundedSmall;
            track.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            track.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            track.rectTransform.sizeDelta = new Vector2(0f, 12f);
            RectTransform fillArea = UiFactory.CreateRect("Fill Area", root);
            fillArea.anchorMin = new Vector2(0f, 0.5f);
            fillArea.anchorMax = new Vector2(1f, 0.5f);
            // The fill area is 16 px narrower than the track, and the fill adds 16 px back. At the
            // maximum value the fill spans exactly the track width.
            fillArea.sizeDelta = new Vector2(-16f, 12f);
            Image fill = Panel("Fill", fillArea, Accent);
            fill.sprite = RoundedSmall;
            fill.rectTransform.anchorMin = Vector2.zero;
            fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            fill.rectTransform.sizeDelta = new Vector2(16f, 0f);

            RectTransform handleArea = UiFactory.CreateRect("Handle Slide Area", root);
            UiFactory.Stretch(handleArea);
            // Keeps the 28 px handle's center 12 px inside each end of the track.
            handleArea.offsetMin = new Vector2(12f, 0f);
            handleArea.offsetMax = new Vector2(-12f, 0f);

            Image handle = Panel("Handle", handleArea, Cream);
            handle.sprite = RoundedSmall;
            handle.rectTransform.sizeDelta = new Vector2(28f, 28f);

            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            // Making the handle the target graphic means any Selectable transition acts on the
            // knob.
            slider.targetGraphic = handle;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            slider.value = value;
            // A null callback adds no listener.
            if (changed != null) slider.onValueChanged.AddListener(v => changed(v));
            return slider;
        }
    }
}
