using NAudio.Wave;
using System;

namespace CalvaVo.Components
{
    /// <summary>
    /// Passes interleaved stereo through with the track's pan applied, keeps the per-channel
    /// peaks for the meters and hands the audio to the track's listeners.
    /// </summary>
    public class TappedSampleProvider : ISampleProvider
    {
        /// <summary>
        /// 10 ms of 48 kHz stereo. Raw chunks all have this length, because the Recorder stores
        /// every audio frame of a take with the length of the first one.
        /// </summary>
        private const int RawChunkSamples = 960;

        private readonly ISampleProvider _source;
        private readonly Action<float[]> _onSamples;
        private readonly Func<float> _getPan;
        private readonly Action<RawAudioChunk> _onRaw;

        private readonly object _peakLock = new object();
        private float _peakLeft;
        private float _peakRight;

        private float[] _rawBuffer = new float[RawChunkSamples];
        private int _rawCount;

        public WaveFormat WaveFormat => _source.WaveFormat;

        public TappedSampleProvider(ISampleProvider source, Action<float[]> onSamples, Func<float> getPan, Action<RawAudioChunk> onRaw)
        {
            _source = source;
            _onSamples = onSamples;
            _getPan = getPan;
            _onRaw = onRaw;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            if (read <= 0)
                return read;

            // Balance pan: -1 silences the right channel, 1 the left, 0 leaves both as they are.
            float pan = _getPan();
            float gainLeft = pan > 0 ? 1f - pan : 1f;
            float gainRight = pan < 0 ? 1f + pan : 1f;

            float peakLeft = 0f;
            float peakRight = 0f;
            for (int i = 0; i < read; i++)
            {
                int index = offset + i;
                if ((i & 1) == 0)
                {
                    buffer[index] *= gainLeft;
                    peakLeft = Math.Max(peakLeft, Math.Abs(buffer[index]));
                }
                else
                {
                    buffer[index] *= gainRight;
                    peakRight = Math.Max(peakRight, Math.Abs(buffer[index]));
                }
            }

            lock (_peakLock)
            {
                _peakLeft = Math.Max(_peakLeft, peakLeft);
                _peakRight = Math.Max(_peakRight, peakRight);
            }

            float[] copy = new float[read];
            Array.Copy(buffer, offset, copy, 0, read);
            _onSamples(copy);

            // Listeners keep the chunk they get, so a full buffer is handed over and a new one
            // started.
            int done = 0;
            while (done < read)
            {
                int n = Math.Min(read - done, RawChunkSamples - _rawCount);
                Array.Copy(buffer, offset + done, _rawBuffer, _rawCount, n);
                _rawCount += n;
                done += n;
                if (_rawCount == RawChunkSamples)
                {
                    _onRaw(new RawAudioChunk { Samples = _rawBuffer, SampleRate = 48000, Channels = 2 });
                    _rawBuffer = new float[RawChunkSamples];
                    _rawCount = 0;
                }
            }

            return read;
        }

        /// <summary>
        /// Returns the highest absolute sample per channel since the previous call.
        /// </summary>
        public (float L, float R) ReadAndResetPeaks()
        {
            lock (_peakLock)
            {
                var peaks = (_peakLeft, _peakRight);
                _peakLeft = 0f;
                _peakRight = 0f;
                return peaks;
            }
        }
    }
}
