using DreadAmbience;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SpatialTests
    {
        static AudioClip Tone()
        {
            var clip = AudioClip.Create("tone", 48000, 1, 48000, false);
            var data = new float[48000];
            for (int i = 0; i < data.Length; i++) data[i] = Mathf.Sin(i * 2f * Mathf.PI * 300f / 48000f) * 0.5f;
            clip.SetData(data, 0);
            return clip;
        }

        static (float left, float right) Energy(int frames = 8192)
        {
            var l = new float[frames];
            var r = new float[frames];
            AudioListener.GetOutputData(l, 0);
            AudioListener.GetOutputData(r, 1);
            float el = 0, er = 0;
            for (int i = 0; i < frames; i++) { el += l[i] * l[i]; er += r[i] * r[i]; }
            return (el, er);
        }

        [Fact]
        public void Job6_APositionedSoundOnTheRightIsLouderInTheRightEar()
        {
            using var h = new Harness(Harness.Quiet);
            var s = h.Start();
            var cam = s.World.Camera.transform;
            Spatial.Play(Tone(), cam.position + cam.right * 1f, 1f);
            s.Run(0.4f);
            var (left, right) = Energy();
            Assert.True(right > left * 2f, $"left {left}, right {right}");
        }
    }
}
