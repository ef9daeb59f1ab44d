/*
 * An asset holding style sheets, an icon, a title and a list of sections, each with a heading,
 * text, link text and url.
 */
using UnityEngine;

public class Readme : ScriptableObject
{
    public UnityEngine.UIElements.StyleSheet commonStyle;
    public UnityEngine.UIElements.StyleSheet darkStyle;
    public UnityEngine.UIElements.StyleSheet lightStyle;
    public Texture2D icon;
    public string title;
    public Section[] sections;

    [System.Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }
}
