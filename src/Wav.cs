/*
 * Reads a PCM WAV file into a Unity AudioClip by walking its RIFF chunks, taking channels, rate
 * and bit depth from 'fmt ' and the samples from 'data'. If no 'fmt ' chunk comes before 'data',
 * mono, 48000 Hz and 16-bit are assumed.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace BriteNor
{
    public static class Wav
    {
        public static AudioClip Load(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 44 || b[0] != 'R' || b[8] != 'W') throw new Exception("not a wav file");
            int off = 12, ch = 1, rate = 48000, bits = 16, dataOff = -1, dataLen = 0;
            while (off + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, off, 4);
                int len = BitConverter.ToInt32(b, off + 4);
                if (id == "fmt ") { ch = BitConverter.ToInt16(b, off + 10); rate = BitConverter.ToInt32(b, off + 12); bits = BitConverter.ToInt16(b, off + 22); }
                else if (id == "data") { dataOff = off + 8; dataLen = Math.Min(len, b.Length - dataOff); break; }
                // Chunks are padded to even length, so an odd length skips one extra byte.
                off += 8 + len + (len & 1);
            }
            if (dataOff < 0) throw new Exception("no data chunk");
            int bytesPer = bits / 8;
            if (bytesPer != 2 && bytesPer != 3) throw new Exception(bits + "-bit wav not supported");
            // This counts samples across all channels, while AudioClip.Create wants frames per
            // channel, hence frames / ch. For example, 4000 bytes of 16-bit stereo are 2000
            // samples and 1000 frames.
            int frames = dataLen / bytesPer;
            float[] data = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                int p = dataOff + i * bytesPer;
                // 24-bit samples are little-endian; casting the top byte to sbyte carries the
                // sign, and 8388608 is 2^23.
                data[i] = bytesPer == 2 ? BitConverter.ToInt16(b, p) / 32768f : ((b[p] | (b[p + 1] << 8) | ((sbyte)b[p + 2] << 16)) / 8388608f);
            }
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames / ch, ch, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
