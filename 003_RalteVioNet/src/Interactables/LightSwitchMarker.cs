using UnityEngine;

namespace RalteVio.Net.Interactables
{
    /// <summary>
    /// Marks a light interactable as a wall switch: the client shows it with the switch prefab and a rocker that
    /// follows the light (SwitchView) instead of a click alone. Whatever places a wall switch puts it beside the
    /// Interactable.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LightSwitchMarker : MonoBehaviour
    {
    }
}
