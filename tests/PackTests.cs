/*
 * Feeds hand-built WAV files and generated pack files into the sounds folder, starts a session,
 * and checks what the loader logs and which clips are then played. Riff writes the RIFF/WAVE
 * header and chunks, Fmt the body of a standard fmt chunk, and Frames repeats one sample frame.
 * Data reads a loaded clip's interleaved samples back for comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class PackTests
    {
        /// <summary>
        /// Repeats the same frame count times, so Frames(50, a, b) gives 100 bytes.
        /// </summary>
        static byte[] Frames(int count, params byte[] frame) =>
            Enumerable.Range(0, count).SelectMany(_ => frame).ToArray();

        static float[] Data(UnityEngine.AudioClip clip)
        {
            // Interleaved: one float per channel for each sample frame.
            var data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            return data;
        }

        [Fact]
        public void Job2_PacksOfEachFormatLoadFromSubfoldersAndReplaceTheBuiltInSounds()
        {
            using var h = new Harness(Harness.Quiet + "[FacilityAmbience]\nEnabled = true\nMinInterval = 5\nMaxInterval = 5\n");
            // 24-bit stereo, left 0.25 and right -0.5.
            h.Raw("drone_stereo.wav", Harness.Wav(1, 2, 48000, 24, Frames(4800, 0, 0, 0x20, 0, 0, 0xC0)));
            // 32-bit float, six channels of 0.5, in a subfolder.
            h.Raw("pack/tension_six.wav", Harness.Wav(3, 6, 44100, 32, Frames(4410, Enumerable.Repeat(BitConverter.GetBytes(0.5f), 6).SelectMany(b => b).ToArray())));
            h.Pack("groan_low");
            h.Pack("sting");
            h.Raw("heartbeat_bad.wav", Encoding.ASCII.GetBytes("RIFX" + new string(' ', 60)));
            var s = h.Start();
            s.Run(6f);

            Assert.Contains("Skipping heartbeat_bad.wav: not a RIFF wav", s.Log);
            var loaded = s.Log.Single(l => l.StartsWith("Loaded designed sounds: "));
            Assert.Contains("drone 1", loaded);
            Assert.Contains("tension 1", loaded);
            Assert.Contains("groan 1", loaded);
            // 'sting' has no underscore, so it is not counted, and the broken heartbeat file was
            // skipped, so neither category appears.
            Assert.DoesNotContain("sting", loaded);
            Assert.DoesNotContain("heartbeat", loaded);

            var drone = h.Sounds("DA_drone_stereo").Single().Source.clip;
            Assert.Equal(2, drone.channels);
            Assert.Equal(new[] { 0.25f, -0.5f }, Data(drone).Take(2));
            var tension = h.Sounds("DA_tension_six").Single().Source.clip;
            // Six float channels arrive as one channel of 0.5, while the stereo drone keeps its
            // two channels.
            Assert.Equal(1, tension.channels);
            Assert.All(Data(tension), v => Assert.Equal(0.5f, v));
            Assert.NotEmpty(h.Sounds("DA_groan_low"));
            // The groan pack plays in place of the built-in facility event, which never sounds.
            Assert.Empty(h.Sounds("DA_Event"));
        }

        [Fact]
        public void Job2_WithoutPacksTheBuiltInSoundsPlay()
        {
            using var h = new Harness(Harness.Quiet);
            // A file without an underscore is not taken as a designed sound, so the built-in drone
            // plays.
            h.Pack("nounderscore");
            var s = h.Start();
            Assert.Contains("No designed sounds found, using built-in ones.", s.Log);
            Assert.Single(h.Sounds("DA_Drone"));
        }

        /// <summary>A RIFF file of the given chunks, each as id and body; sizes as given or the body's.</summary>
        static byte[] Riff(params (string id, byte[] body, int size)[] chunks)
        {
            // The overall RIFF size is written as zero, and the files below still load, so loading
            // does not rest on that field.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            foreach (var (id, body, size) in chunks)
            {
                w.Write(Encoding.ASCII.GetBytes(id)); w.Write(size); w.Write(body);
                // RIFF pads an odd-sized body with one byte so the next chunk starts on an even
                // offset; the size field keeps the unpadded length.
                if (body.Length % 2 == 1) w.Write((byte)0);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Fields in fmt order: format tag, channels, 22050 Hz rate, byte rate, block align, bits.
        /// Fmt(1, 2, 16) gives a byte rate of 22050 × 2 × 16 / 8 = 88200 and a block align of 4.
        /// </summary>
        static byte[] Fmt(short format, short channels, short bits)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(format); w.Write(channels); w.Write(22050); w.Write(22050 * channels * bits / 8);
            w.Write((short)(channels * bits / 8)); w.Write(bits);
            return ms.ToArray();
        }

        [Fact]
        public void WavReader_SkipsBrokenFilesAndReadsPaddedAndTruncatedChunks()
        {
            using var h = new Harness(Harness.Quiet);
            // Sixteen bytes end right after the fmt chunk id and are logged as not a RIFF wav.
            h.Raw("a_short.wav", Encoding.ASCII.GetBytes("RIFF0000WAVEfmt "));
            h.Raw("b_nodata.wav", Riff(("fmt ", Fmt(1, 1, 16), 16), ("LIST", new byte[30], 30)));
            h.Raw("c_8bit.wav", Riff(("fmt ", Fmt(1, 1, 8), 16), ("data", new byte[100], 100)));
            // An odd-sized chunk before fmt is padded by one byte.
            h.Raw("tension_odd.wav", Riff(("LIST", new byte[3], 3), ("fmt ", Fmt(1, 1, 16), 16),
                ("data", Frames(50, 0x00, 0x40), 100)));
            // The data chunk claims more than the file holds, and ends in half a frame.
            h.Raw("drone_cut.wav", Riff(("fmt ", Fmt(1, 2, 16), 16), ("data", Frames(100, 0, 0x40, 0, 0xC0).Append((byte)1).ToArray(), 1000)));
            h.Raw("d_empty.wav", Riff(("fmt ", Fmt(1, 1, 16), 16), ("data", new byte[0], 0)));
            // A streaming encoder's unknown-size marker: the data runs to the end of the file.
            h.Raw("stream_marker.wav", Riff(("fmt ", Fmt(1, 1, 16), 16), ("data", Frames(50, 0x00, 0x40), -1)));
            var s = h.Start();

            Assert.Contains("Skipping a_short.wav: not a RIFF wav", s.Log);
            Assert.Contains("Skipping d_empty.wav: no audio data", s.Log);
            // Pick finds the file by the part before the underscore. The 100 bytes of mono 16-bit
            // data become 50 samples.
            Assert.Equal(50, DreadAmbience.CustomSounds.Pick("stream").samples);
            Assert.Contains("Skipping b_nodata.wav: no data chunk", s.Log);
            Assert.Contains("Skipping c_8bit.wav: unsupported format 1/8-bit (use 16-bit PCM)", s.Log);
            var odd = h.Sounds("DA_tension_odd").Single().Source.clip;
            Assert.Equal(50, odd.samples);
            Assert.All(Data(odd), v => Assert.Equal(0.5f, v));
            // drone_cut holds 401 data bytes. With a block align of 4, that is 100 whole frames
            // plus one stray byte, which is dropped. Reading stops at the file's end, not at the
            // claimed 1000.
            var cut = h.Sounds("DA_drone_cut").Single().Source.clip;
            Assert.Equal(100, cut.samples);
            Assert.Equal(new[] { 0.5f, -0.5f }, Data(cut).Take(2));
        }
    }
}
