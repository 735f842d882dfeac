/*
 * Measures the seconds between successive lap calls using wall-clock time; the constructor calls
 * lap once so that timing starts at construction.
 */
using System;

namespace CalvaVo.Utilities;
internal class LapTimer
{
    private DateTime startTime;
    public LapTimer()
    {
        // 測定開始
        lap();
    }
    public double lap()
    {
        // 計測時間を取得
        var elapsedTime = (DateTime.Now - startTime);

        startTime = DateTime.Now;

        return elapsedTime.TotalSeconds;
    }
}
