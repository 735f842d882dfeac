/*
 * Supplies 48 kHz stereo float samples from a recorded take to NAudio playback. Read copies from a
 * cached frame, and when that frame is used up it asks the recorder for the next one at the take
 * recorder's current playback time, passing a head index by reference. Seek repositions that head
 * and drops the cached frame.
 */
using System;
using NAudio.Wave;

namespace CalvaVo.Components
{
	/// <summary>
	/// An audio sample stream, which plays back the audio frames of a recorded take at the current playback time.
	/// </summary>
	sealed class RecordedAudioProvider : ISampleProvider
	{
		private readonly Recorder _recorder;
		private readonly TakeRecorder _takeRecorder;
		private readonly TakeRecorder.Take _take;
		public WaveFormat WaveFormat { get; }
		/// <summary>
		/// Frame position shared by reference with the recorder's lookup and seek; starts at 0.
		/// </summary>
		private int _audioHead;
		/// <summary>
		/// Null until the first fetch or after Seek, which forces a new lookup on the next Read.
		/// </summary>
		private float[]? _currentFrame;
		private int _frameOffset;

		#region INITIALIZATION
		public RecordedAudioProvider(Recorder recorder, TakeRecorder takeRecorder, TakeRecorder.Take take)
		{
			_recorder = recorder;
			_takeRecorder = takeRecorder;
			_take = take;
			_audioHead = 0;
			WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
		}
		#endregion

		public int Read(float[] buffer, int offset, int count)
		{
			int samplesRead = 0;

			while (samplesRead < count)
			{
				if (_currentFrame == null || _frameOffset >= _currentFrame.Length)
				{
					var currentMs = _takeRecorder.CurrentPlaybackTime.TotalMilliseconds;
					var frame = _recorder.GetNextAudioFrame(_take, currentMs, ref _audioHead);
					// With no frame left, the rest of the buffer is zero-filled and the full count
					// is returned.
					if (frame == null)
					{
						// End of audio is reached
						Array.Clear(buffer, offset + samplesRead, count - samplesRead);
						samplesRead = count;
						break;
					}
					_currentFrame = frame.Value.keypoints;
					_frameOffset = 0;
				}

				int availableSamples = _currentFrame.Length - _frameOffset;
				int samplesToCopy = count - samplesRead;
				// Example: a 960-sample frame with 200 used, and 300 of 1000 requested already
				// read, copies min(760, 700) = 700.
				int copyCount = Math.Min(availableSamples, samplesToCopy);

				Array.Copy(_currentFrame, _frameOffset, buffer, offset + samplesRead, copyCount);
				_frameOffset += copyCount;
				samplesRead += copyCount;
			}

			return samplesRead;
		}
		public void Seek()
		{
			var currentMs = _takeRecorder.CurrentPlaybackTime.TotalMilliseconds;
			_recorder.SeekAudio(_take, currentMs, ref _audioHead);
			_currentFrame = null;
			_frameOffset = 0;
		}
	}
}
