using UnityEngine;

namespace RalteVio.Client;

/// <summary>Социальный UI: хват T — колесо эмоций, F — действия с ближайшим.</summary>
public sealed class SocialUi : MonoBehaviour
{
    public EmoteWheel Wheel { get; private set; }

    public PairActionUi Pairs { get; private set; }

    public void Build(Transform canvas, Toast toast)
    {
        // Pairs is added before the wheel; both read each other's static open flags, and the wheel
        // HUD button is created last.
        Pairs = gameObject.AddComponent<PairActionUi>();
        Pairs.Build(canvas, toast);

        Wheel = gameObject.AddComponent<EmoteWheel>();
        Wheel.Build(canvas);
    }
}
