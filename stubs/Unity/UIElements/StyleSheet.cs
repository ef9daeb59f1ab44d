// Stand-in for Unity's UI Toolkit: StyleSheet, an asset type the Readme data names (never loaded here).
namespace UnityEngine.UIElements
{
    public partial class StyleSheet : ScriptableObject { }
}
