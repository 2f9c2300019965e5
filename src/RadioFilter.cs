using System;
using UnityEngine;

namespace DreadAmbience
{
    // Walkie-talkie transmission sound: bandpassed to phone-ish frequencies with a
    // bit of distortion and dropouts, all done on the audio thread so the clips
    // themselves can be plain speech recordings.
    public class RadioFilter : MonoBehaviour
    {
        /// <summary>
        /// Xorshift state must never be zero, since a zero state stays zero and Rand would return 0
        /// forever.
        /// </summary>
        uint seed = 2463534242u;
        float hp1, hpPrev, lp1, lp2;
        // sample-and-hold: the level is only taken once every few samples and coarsely quantized
        float hold;
        int holdCount;
        int dropLeft, dropState;
        // kept between buffers, so a dropout glides on across them
        float drop = 1f;
        /// <summary>
        /// A negative cHp marks the coefficients as not yet computed. They are built on the first
        /// audio callback from the output sample rate.
        /// </summary>
        float cHp = -1f, cLp;

        float Rand()
        {
            seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
            return (seed & 0xFFFFFF) / 16777215f;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            if (cHp < 0f)
            {
                float sr = AudioSettings.outputSampleRate;
                // At 48000 Hz, cHp ≈ 0.946 and cLp ≈ 0.288.
                cHp = Mathf.Exp(-2f * Mathf.PI * 420f / sr);
                cLp = 1f - Mathf.Exp(-2f * Mathf.PI * 2600f / sr);
            }
            int frames = data.Length / channels;
            for (int i = 0; i < frames; i++)
            {
                float x = 0f;
                for (int c = 0; c < channels; c++) x += data[i * channels + c];
                x /= channels;
                // bandpass ~420 Hz - 2.6 kHz (walkie-talkie character: bass and the very top go)
                float hp = cHp * (hp1 + x - hpPrev);
                hpPrev = x; hp1 = hp;
                lp1 += cLp * (hp - lp1);
                lp2 += cLp * (lp1 - lp2);
                float y = (float)Math.Tanh(lp2 * 5f) * 0.55f;
                // hold each quantized value for a few samples to roughen the voice
                if (holdCount-- <= 0) { hold = Mathf.Round(y * 20f) / 20f; holdCount = 3; }
                y = hold;
                // dropouts: short random tilts of the level, the way a weak carrier comes and goes
                if (dropLeft-- <= 0)
                {
                    dropState = Rand() < 0.2f ? 1 : 0;
                    dropLeft = (int)(AudioSettings.outputSampleRate * (0.04f + Rand() * 0.3f));
                }
                // Moves 0.2% of the way per sample toward 0.07 or 1, so dropouts glide in and out
                // instead of clicking.
                drop += ((dropState == 1 ? 0.07f : 1f) - drop) * 0.002f;
                y *= drop;
                // radio hiss
                float noise = (Rand() - 0.5f) * (0.035f + 0.08f * (1f - drop));
                if (Rand() < 0.0006f) noise += (Rand() - 0.5f) * 0.6f; // occasional static pop
                y += noise;
                for (int c = 0; c < channels; c++) data[i * channels + c] = y;
            }
        }
    }
}
