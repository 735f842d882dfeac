/*
 * Tests a camera item's display name, and two flows on real cameras through the native camera kit.
 * The first records a running camera to a file and plays it back. The second solves an extrinsic
 * pose for each camera of a two-camera frame set. Both wait on fixed sleeps or a timeout.
 */
using CalvaVo;
using CalvaVo.Components;
using CalvaVo.Utilities;
using System.Runtime.InteropServices;
using Xunit;

namespace CalvaVo.Tests;

public class CameraTests
{
    [Fact]
    public void DisplayNameKeepsAnEmptyIdAndTellsApartIdsSharingAName()
    {
        // An empty id gives an empty name. Ids sharing the part before the '@' must still give
        // different names, each starting with that part and " (".
        Assert.Equal("", new CameraItem { Id = "" }.DisplayName);

        string first = new CameraItem { Id = "USB Camera@usb-1" }.DisplayName;
        string second = new CameraItem { Id = "USB Camera@usb-2" }.DisplayName;
        Assert.StartsWith("USB Camera (", first);
        Assert.NotEqual(first, second);
    }

    [Fact]
    public void RecordingOfARunningCameraPlaysBackFromItsFile()
    {
        string camera = CamKitNeoImport.GetCameraNames()[0];
        string capability = CamKitNeoImport.GetCameraCapabilities(camera)[0];
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        CamKitNeoImport.FrameArrivedCallback live = (_, _, _) => { };
        int played = 0;
        CamKitNeoImport.FrameArrivedCallback playback = (_, _, _) => Interlocked.Increment(ref played);

        // Preparing a recording fails until the camera is started and succeeds after StartCamera.
        // After the commit, the recording runs about half a second and is stopped ahead of the
        // camera.
        Assert.False(CamKitNeoImport.PrepareRecordingToFile(camera, path));
        Assert.NotEqual(IntPtr.Zero, CamKitNeoImport.StartCamera(camera, capability, live, IntPtr.Zero));
        Assert.True(CamKitNeoImport.PrepareRecordingToFile(camera, path));
        CamKitNeoImport.CommitAllRecordings();
        Thread.Sleep(500);
        CamKitNeoImport.StopRecordingToFile(camera);
        CamKitNeoImport.StopCamera(camera, live, IntPtr.Zero);

        IntPtr file = CamKitNeoImport.OpenVideoFile(path, "recorded");
        Assert.NotEqual(IntPtr.Zero, file);
        double fps = CamKitNeoImport.GetPlaybackCameraFPS(file);
        Assert.InRange(CamKitNeoImport.GetPlaybackCameraDuration(file), 0.2, 5);
        DecodedFrame frame = CamKitNeoImport.GetPlaybackCurrentFrame(file, 0);
        Assert.Equal(capability, $"{frame.width}x{frame.height}@{fps}");
        // The backdrop brightens downwards: the rows come back top-down.
        Assert.True(Marshal.ReadByte(frame.buffer, 1) < Marshal.ReadByte(frame.buffer, (frame.height - 1) * frame.width * 3 + 1));

        // The counting callback must see frames during about 200 ms of the playback loop. The
        // playback position must also be past zero; both are read after the file is closed.
        CamKitNeoImport.AddPlaybackCameraCallback(file, playback, IntPtr.Zero);
        CamKitNeoImport.StartPlaybackLoop(1, [file], fps, 0);
        Thread.Sleep(200);
        CamKitNeoImport.StopPlaybackLoop();
        CamKitNeoImport.RemovePlaybackCameraCallback(file, playback, IntPtr.Zero);
        CamKitNeoImport.CloseVideoFile(file);
        File.Delete(path);

        Assert.True(played > 0);
        Assert.True(CamKitNeoImport.GetPlaybackPosition() > 0);
    }

    [Fact]
    public void AlignSolvesAPoseForEachCameraOfAFrameSet()
    {
        // Fewer than two cameras makes this range throw.
        string[] cameras = CamKitNeoImport.GetCameraNames()[..2];
        CamKitNeoImport.FrameArrivedCallback live = (_, _, _) => { };
        var solved = new TaskCompletionSource<CalibrationDataStructs>();
        // As CameraFeedView fills it: arrays only for the cameras of the set.
        CamKitNeoImport.FramesArrivedCallback frameSet = (count, handles, getter, _) =>
        {
            // Only a set with both cameras counts, and only the first solve is kept. TrySetResult
            // ignores a later set that passes this check at the same moment.
            if (count != 2 || solved.Task.IsCompleted) return;
            var calib = new CalibrationDataStructs();
            for (int i = 0; i < count; i++)
            {
                calib.data[i].Intrinsic = new double[14];
                calib.data[i].Extrinsic = new double[16];
            }
            CalibrationModuleImport.ExtrinsicFrames(count, handles, getter, ref calib);
            solved.TrySetResult(calib);
        };

        CalibrationModuleImport.ResetBundleAdjustor(0.25f);
        CamKitNeoImport.SetFramesArrivedCallback(frameSet);
        foreach (string camera in cameras)
            CamKitNeoImport.StartCamera(camera, CamKitNeoImport.GetCameraCapabilities(camera)[0], live, IntPtr.Zero);
        bool done = solved.Task.Wait(5000);
        foreach (string camera in cameras)
            CamKitNeoImport.StopCamera(camera, live, IntPtr.Zero);
        CamKitNeoImport.SetFramesArrivedCallback(null);
        // Keeps the delegate reachable until the native side has been told to drop it, so it is
        // not collected while still callable.
        GC.KeepAlive(frameSet);

        Assert.True(done);
        double[] a = solved.Task.Result.data[0].Extrinsic, b = solved.Task.Result.data[1].Extrinsic;
        // Extrinsic reads as a row-major 4 by 4 matrix with a last element of 1. The translation,
        // elements 3, 7 and 11, must lie 1 to 4 units from the origin and differ between the
        // cameras.
        Assert.Equal(1, a[15]);
        Assert.InRange(Math.Sqrt(a[3] * a[3] + a[7] * a[7] + a[11] * a[11]), 1, 4);
        Assert.NotEqual((a[3], a[7], a[11]), (b[3], b[7], b[11]));
    }
}
