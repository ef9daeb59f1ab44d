/*
 * Flickers a candle by scaling the light's intensity and the flame's scale and tilt from layered
 * Perlin noise over time. Values captured in Awake are the baseline.
 */
using UnityEngine;

namespace WelviFen.Environment
{
    public class CP_CandleFlicker : MonoBehaviour
    {
        public Light candleLight;
        public Transform flame;
        [Range(0f, 1f)] public float amount = 0.18f;
        public float speed = 7f;
        float _base, _seed;
        Vector3 _flameScale;

        void Awake()
        {
            // A random seed offsets the noise, so candles are out of step with each other.
            _seed = Random.value * 100f;
            if (candleLight) _base = candleLight.intensity;
            if (flame) _flameScale = flame.localScale;
        }

        void Update()
        {
            float t = Time.time * speed + _seed;
            float n = Mathf.PerlinNoise(t, 0.37f) * 0.7f
                    + Mathf.PerlinNoise(t * 2.3f, 1.7f) * 0.3f;
            // n sits roughly in 0..1, so with amount 0.18, f ranges about 0.82 to 1.18 around 1.
            float f = 1f + (n - 0.5f) * 2f * amount;
            // Baked lights are left alone, since their lighting is already in lightmaps.
            bool baked = candleLight && candleLight.bakingOutput.lightmapBakeType == LightmapBakeType.Baked;
            if (candleLight && !baked) candleLight.intensity = _base * f;
            if (flame)
            {
                // The flame stretches tall as it thins: f 1.1 gives 1.1× height and 0.9× width and
                // depth.
                flame.localScale = new Vector3(_flameScale.x * (2f - f), _flameScale.y * f,
                                               _flameScale.z * (2f - f));
                flame.localRotation = Quaternion.Euler(
                    (n - 0.5f) * 8f, 0f, (Mathf.PerlinNoise(t * 0.7f, 3.1f) - 0.5f) * 10f);
            }
        }
    }
}
