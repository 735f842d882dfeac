/*
 * Receives timestamped rig, blendshape and audio data. The processor-based OnRig overload has an
 * empty default body, so implementers need not provide it.
 */
using CalvaVo.DllImports;
using System;

namespace CalvaVo.Components
{
    public interface IDataSink
	{
		void OnRig(byte[] rig, double time);
		void OnRig(IKRigProcessor rig, double time) { }
		void OnBlendshape(float[] morphs, double time);
		void OnAudio(float[] audio, TimeSpan time);
	}
}
