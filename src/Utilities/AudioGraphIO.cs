/*
 * Wraps Windows AudioGraph in three helpers: live capture from an input device, writing an audio
 * file from samples pulled on demand, and reading a file with optional playback. Each builds a
 * graph, connects a source node to a sink, hooks a per-quantum event and then starts the graph.
 * Capture and reading push each quantum's float samples, with the frame's relative time, to a
 * caller callback, while writing pulls samples from a callback until it returns false. The
 * returned object owns the graph until disposed, except in writing, where the method itself
 * disposes it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media;
using Windows.Media.Render;
using Windows.Storage;
using Windows.Media.Playback;
using System.Threading;
using Windows.Media.Transcoding;

namespace CalvaVo.Utilities;
public class Microphone : IDisposable
{
    private AudioGraph graph;
    private AudioDeviceInputNode input;
    private AudioFrameOutputNode output;
    /// <summary>
    /// Kept so Dispose can detach the same delegate instance that was attached.
    /// </summary>
    private TypedEventHandler<AudioGraph, object> quantumStarted;
    private DeviceInformation info;

    public Microphone(AudioGraph graph, AudioDeviceInputNode input, AudioFrameOutputNode output, TypedEventHandler<AudioGraph, object> handler, DeviceInformation info)
    {
        this.graph = graph;
        this.input = input;
        this.output = output;
        this.quantumStarted = handler;
        this.info = info;
    }
    /// <summary>
    /// Returns null instead of throwing when any setup step fails; on success the callback gets a
    /// fresh copy of each quantum's samples.
    /// </summary>
    public static async Task<Microphone?> StartMicrophone(DeviceInformation info, AudioEncodingProperties prop, Action<float[], TimeSpan> callback)
    {
        AudioGraph graph = null;
        try
        {
            Logger.Log(MessageType.Warning, $"Starting Microphone {info.Id} {prop.SampleRate}");

            var res = await AudioGraph.CreateAsync(new AudioGraphSettings(AudioRenderCategory.Media));

            graph = res.Graph;

            var deviceResult = await graph.CreateDeviceInputNodeAsync(MediaCategory.Media, prop, info);

            var deviceInput = deviceResult.DeviceInputNode;

            var output = graph.CreateFrameOutputNode(prop);

            deviceInput.AddOutgoingConnection(output);

            TypedEventHandler<AudioGraph, object> handler = (s, e) =>
            {
                try
                {
                    using var audioFrame = output.GetFrame();


                    // Frames without a relative time are skipped, so the callback always receives
                    // a timestamp.
                    if (audioFrame.RelativeTime != null)
                    {
                        callback.Invoke(audioFrame.GetBuffer(AudioBufferAccessMode.Read).ToArray(), audioFrame.RelativeTime.Value);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so one failing quantum does not end
                    // capture; later quanta still reach the callback.
                    Logger.Log(MessageType.Error, $"QuantumStarted Error in microphone {info.Id}");

                }
            };

            // Attached before Start so the first quantum is not missed.
            graph.QuantumStarted += handler;
            graph.Start();
            return new Microphone(graph, deviceInput, output, handler, info);
        }
        catch (Exception ex)
        {
            Logger.Log(MessageType.Error, $"StartMicrophone {info.Id} error ${ex.Message}");
            // A graph made before the failing step is released with it.
            graph?.Dispose();
        }
        return null;
    }
    public Task DisposeAsync()
    {
        return Task.Run(() => this.Dispose());
    }

    public void Dispose()
    {
        // Teardown goes handler, then nodes stopped and disconnected, then nodes disposed, then
        // the graph. A second call fails on already-disposed objects, and that failure is caught
        // and logged as a warning.
        try
        {
            graph.QuantumStarted -= quantumStarted;

            input.Stop();
            input.RemoveOutgoingConnection(output);
            output.Stop();
            output.Dispose();
            input.Dispose();
            graph.Stop();
            graph.Dispose();
            Logger.Log(MessageType.Info, $"Microphone {info.Id} Disposed successed");
        }
        catch (Exception e)
        {
            Logger.Log(MessageType.Warning, "Microphone Disposed twice");
        }
    }
    public void Mute()
    {
        // Gain 0 silences the device but keeps frames flowing, so the callback receives silent
        // buffers rather than none.
        input.OutgoingGain = 0;
    }
    public void Unmute()
    {
        input.OutgoingGain = 1;
    }
}

public class AudioFileWriter
{
    /// <summary>
    /// The callback fills the span with samples and returns true to queue them or false to end; the
    /// task completes only after the file is finalized.
    /// </summary>
    public static async Task Write(string path, AudioEncodingProperties prop, Func<Span<float>, bool> callback)
    {
        // The folder and file come first, so a missing folder or a denied file leaves no graph
        // behind.
        var folderResult = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(Path.GetFullPath(path)));

        var fileResult = await folderResult.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);

        var graphResult = await AudioGraph.CreateAsync(new AudioGraphSettings(AudioRenderCategory.GameChat));

        var graph = graphResult.Graph;

        var nodeResult = await graph.CreateFileOutputNodeAsync(fileResult);

        var output = nodeResult.FileOutputNode;

        var input = graph.CreateFrameInputNode(prop);

        input.AddOutgoingConnection(output);

        // Starts at zero with a maximum of one, so the wait below blocks until the callback first
        // returns false.
        var semaphore = new SemaphoreSlim(0, 1);

        input.QuantumStarted += (sender, args) =>
        {
            // Size in bytes, e.g. 480 required samples, 2 channels, 32 bits: 480 * 2 * 32 / 8 =
            // 3840.
            using var audioFrame = new AudioFrame((uint)(args.RequiredSamples * sender.EncodingProperties.ChannelCount * sender.EncodingProperties.BitsPerSample / 8));
            if (callback(audioFrame.GetBuffer(AudioBufferAccessMode.Write)))
                input.AddFrame(audioFrame);
            else
            {
                // The last frame is not added; stopping the graph halts further quanta before the
                // waiter is released.
                graph.Stop();
                semaphore.Release();
            }
        };

        graph.Start();
        await semaphore.WaitAsync();

        // Finalizing after the graph stops completes the file, and only then is the graph
        // released.
        await output.FinalizeAsync();
        graph.Dispose();
    }
}

public class AudioFileReader : IDisposable
{
    private AudioGraph graph;

    public AudioFileReader(AudioGraph graph)
    {
        this.graph = graph;
    }

    public static async Task<AudioFileReader> Create(string path, AudioEncodingProperties prop, Action<float[], TimeSpan> callback, bool play = false)
    {
        // The file comes first, so a missing or unreadable one leaves no graph behind.
        var fileResult = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));

        var graphResult = await AudioGraph.CreateAsync(new AudioGraphSettings(AudioRenderCategory.GameChat));
        var graph = graphResult.Graph;

        var nodeResult = await graph.CreateFileInputNodeAsync(fileResult);
        var fileInput = nodeResult.FileInputNode;
        var output = graph.CreateFrameOutputNode(prop);
        fileInput.AddOutgoingConnection(output);
        // A null loop count makes the file input loop indefinitely, so samples keep coming until
        // Dispose.
        fileInput.LoopCount = null;

        graph.QuantumStarted += (s, e) =>
        {
            using var audioFrame = output.GetFrame();
            if (audioFrame.RelativeTime != null)
            {
                callback(audioFrame.GetBuffer(AudioBufferAccessMode.Read).ToArray(), audioFrame.RelativeTime.Value);
            }
        };

        // Playback adds a second connection from the same file input, so the file is heard while
        // samples still reach the callback.
        if (play)
        {
            var deviceResult = await graph.CreateDeviceOutputNodeAsync();
            var deviceOutput = deviceResult.DeviceOutputNode;
            fileInput.AddOutgoingConnection(deviceOutput);
        }

        graph.Start();
        return new AudioFileReader(graph);
    }
    public void Dispose()
    {
        try
        {
            // Disposing the graph is the only teardown; a failure here is logged as a repeated
            // dispose.
            this.graph.Dispose();
        }
        catch (Exception e)
        {
            Logger.Log(MessageType.Warning, "AudioFileReader Disposed twice");
        }
    }
}
