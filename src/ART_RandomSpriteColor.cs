/*
 * Captures the sprite's color in Awake and rebuilds it on each enable, with the chosen channels
 * randomized; it restores the captured color on disable. Each frame it can cycle red and green
 * upward with wraparound and rotate the hue, working on the current color.
 */
using UnityEngine;

public class ART_RandomSpriteColor : MonoBehaviour {

    [SerializeField] SpriteRenderer spriteRenderer;
    [SerializeField] bool randomR;
    [SerializeField] bool randomG;
    [SerializeField] bool randomB;
    [SerializeField] bool randomA;

    [SerializeField] bool loopR;
    [SerializeField] float loopRTime = 1f;
    [SerializeField] bool loopG;
    [SerializeField] float loopGTime = 1f;

    [SerializeField] bool hueShift;
    [SerializeField] float hueShiftSpeed = 1f;

    /// <summary>
    /// Set once in Awake; it is the base for randomizing and the value restored on disable.
    /// </summary>
    Color initialColor;

	// Use this for initialization
	void Awake () {
		if(spriteRenderer == null) {
            spriteRenderer = this.GetComponent<SpriteRenderer>();
        }
        if(spriteRenderer != null) {
            initialColor = spriteRenderer.color;
        }
	}
	
	// Update is called once per frame
	void Update () {
	    if(loopR || loopG) {
            LoopColor();
        }
        if(hueShift) {
            HueShift();
        }
	}

    void LoopColor() {
        Color c = spriteRenderer.color;

        if(loopR) {
            // unpack gamma2 (intensity to luminance)
            float v = c.r;
            // The step is added to the 2.2-power value and packed back with 0.45; for example, red
            // 0.5 becomes about 0.218 before the step is added.
            v = Mathf.Pow(v, 2.2f);
            // add to time (deltaTime / speed)
            v += Time.deltaTime / loopRTime;
            // wrap
            if (v >= 1) {
                // Subtracting 1 keeps the overshoot, so the channel drops back to near 0 rather
                // than stopping.
                v = v - 1;
            }
            // pack gamma2
            c.r = Mathf.Pow(v, 0.45f);
        }

        if(loopG) {
            // unpack gamma2 (intensity to luminance)
            float v = c.g;
            v = Mathf.Pow(v, 2.2f);
            // add to time (deltaTime / speed)
            v += Time.deltaTime / loopGTime;
            // wrap
            if (v >= 1) {
                v = v - 1;
            }
            // pack gamma2
            c.g = Mathf.Pow(v, 0.45f);
        }

        spriteRenderer.color = c;
    }

    void HueShift() {
        float h, s, v;
        Color color = spriteRenderer.color;
        Color.RGBToHSV(color, out h, out s, out v);
        // Hue is read back from the current color every frame, so only one frame's step is added;
        // a hueShiftSpeed of 1 rotates through all hues in about a second, and grey colors have no
        // saturation to shift.
        h += Time.deltaTime * hueShiftSpeed;
        Color shifted = Color.HSVToRGB(h, s, v);
        // Alpha is carried over because the HSV round trip does not keep it.
        shifted.a = color.a;
        spriteRenderer.color = shifted;
    }

    void OnEnable() {
        if(spriteRenderer != null) {
            Color col = initialColor;
            if(randomR) {
                // Random.Range with floats includes both ends, so each channel lands in 0 to 1.
                col.r = Random.Range(0f, 1f);
            }
            if(randomG) {
                col.g = Random.Range(0f , 1f);
            }
            if(randomB) {
                col.b = Random.Range(0f, 1f);
            }
            if(randomA) {
                col.a = Random.Range(0f, 1f);
            }
            spriteRenderer.color = col;

        }
    }
    void OnDisable() {
        if (spriteRenderer != null) {
            spriteRenderer.color = initialColor;
        }
    }
}
