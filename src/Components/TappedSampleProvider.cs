using NAudio.Wave;
using System;

namespace CalvaVo.Components
{
    public class TappedSampleProvider
    {
    }
}
