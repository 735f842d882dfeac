/*
 * Exposes HID game controllers as observable streams of GameControllerState.
 * CreateFromDeviceInformationAsync opens the device to receive input reports and opens a
 * FileStream to write output reports. It then picks HidJoyCon or HidGameController by vendor and
 * product ID, attaches the report handler and awaits Initialize. Each subclass parses incoming
 * reports in InputReportReceived and pushes a new state to subscribers through the shared Subject.
 * HidJoyCon pairs each outgoing SPI read with a pending TaskCompletionSource, which its report
 * handler completes when the matching reply arrives.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Gaming.Input;
using Windows.Gaming.Input.Preview;

using Windows.Storage.Streams;

namespace CalvaVo.Utilities;

public static class IBufferExtensions
{
    /// <summary>
    /// Returns a span over the buffer's own native memory, covering Length bytes, without copying.
    /// If no data pointer can be obtained, it returns an empty span. The span is valid only while
    /// the buffer is alive.
    /// </summary>
    public unsafe static Span<byte> AsSpan(this IBuffer buf)
    {
        if (System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeMarshal.TryGetDataUnsafe(buf, out nint data))
            return new((void*)data, (int)buf.Length);

        return default;
    }
}

/// <summary>
/// Each report fills only the properties it carries; the rest keep their field defaults. The
/// explicit parameterless constructor makes those initializers run for new(), giving a zero axis,
/// position 0, an empty button array and zero battery values.
/// </summary>
public readonly record struct GameControllerState
{
    public GameControllerState()
    {
    }

    public Vector Axis { get => axis; init => axis = value; }
    public GameControllerSwitchPosition Switch { get => sw; init => sw = value; }
    public bool[] Buttons { get => buttons; init => buttons = value; }
    public GameControllerBatteryLevel BatteryLevel { get => batteryLevel; init => batteryLevel = value; }
    public GameControllerBatteryChargingState ChargingState { get => chargingState; init => chargingState = value; }

    readonly Vector axis = new(0, 0);
    readonly GameControllerSwitchPosition sw = 0;
    readonly bool[] buttons = [];
    readonly GameControllerBatteryLevel batteryLevel = 0;
    readonly GameControllerBatteryChargingState chargingState = 0;
}

public abstract class IHidGameController(HidDevice device, FileStream fileStream, DeviceInformation deviceInformation) : IDisposable, IObservable<GameControllerState>
{
    public readonly HidDevice Device = device;
    public readonly FileStream FileStream = fileStream;
    public readonly DeviceInformation Information = deviceInformation;
    public Color Color { get; protected set; } = Colors.Black;

    protected abstract Task Initialize();
    protected abstract void InputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs args);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Subclasses push states into this from their report handler, and Subscribe forwards observers
    /// to it; it is disposed together with the device and stream.
    /// </summary>
    protected System.Reactive.Subjects.Subject<GameControllerState> state = new();

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Device.Dispose();
            FileStream.Dispose();
            state.Dispose();
        }
    }

    public static async Task<IHidGameController> CreateFromDeviceInformationAsync(DeviceInformation deviceInformation)
    {
        var id = deviceInformation.Id;
        // The HidDevice is opened read-only and is used to receive input reports.
        var device = await HidDevice.FromIdAsync(id, global::Windows.Storage.FileAccessMode.Read);

        FileStream stream;
        try
        {
            // Output reports go through a separate FileStream on the same device path. If opening
            // it fails, the device already opened is disposed and the exception is rethrown.
            stream = new FileStream(id, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        }
        catch
        {
            device?.Dispose();
            throw;
        }

        // Only these two product IDs under this vendor ID select HidJoyCon; every other device
        // gets HidGameController.
        var isSwitch = device.VendorId == 1406 && (device.ProductId == 0x2006 || device.ProductId == 0x2007);

        IHidGameController instance = isSwitch ? new HidJoyCon(device, stream, deviceInformation) : new HidGameController(device, stream, deviceInformation);

        // The handler is attached before Initialize because HidJoyCon's initialization awaits SPI
        // replies that arrive as input reports.
        device.InputReportReceived += instance.InputReportReceived;
        await instance.Initialize();

        return instance;
    }

    public IDisposable Subscribe(IObserver<GameControllerState> observer)
    {
        return state.Subscribe(observer);
    }
}

public class HidGameController(HidDevice device, FileStream fileStream, DeviceInformation deviceInformation)
    : IHidGameController(device, fileStream, deviceInformation)
{
    protected override Task Initialize() => Task.CompletedTask;

    /// <summary>
    /// Centers the value on half the logical span and divides by that half. Example: minimum 0 and
    /// maximum 255 give a radius of 127 by integer division, so 0 maps to -1, 127 to 0 and 254 to
    /// 1.
    /// </summary>
    static float Normalize(HidNumericControl control)
    {
        var max = control.ControlDescription.LogicalMaximum;
        var min = control.ControlDescription.LogicalMinimum;
        var radius = (max - min) / 2;
        return ((float)control.Value - radius) / radius;
    }

    protected override void InputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs args)
    {
        var report = args.Report;
        var stickX = Normalize(report.GetNumericControl(1, 0x30));
        // Usage page 1, usages 0x30 and 0x31, are the generic desktop X and Y axes; Y is negated
        // to flip its direction.
        var stickY = -Normalize(report.GetNumericControl(1, 0x31));

        var axis = new Vector(stickX, stickY);
        // Diagonals can exceed length 1 when both axes are near their ends. Such vectors are
        // scaled back to unit length, and shorter ones are kept as they are.
        if (axis.LengthSquared > 1) axis.Normalize();

        // Only the axis and hat switch (usage 0x39) are set, so buttons and battery stay at their
        // defaults.
        state.OnNext(new()
        {
            Axis = axis,
            Switch = (GameControllerSwitchPosition)report.GetNumericControl(1, 0x39).Value,
        });
    }
}

public class HidJoyCon(HidDevice device, FileStream fileStream, DeviceInformation deviceInformation)
    : IHidGameController(device, fileStream, deviceInformation)
{
    /// <summary>
    /// Maps an SPI read offset to the task awaiting its reply. RequestSPI adds entries and the 0x21
    /// report branch completes them.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<uint, TaskCompletionSource<byte[]>> pendingReads = [];

    enum JoyConType
    {
        L, R, Pro,
    }

    /// <summary>
    /// Computed from the product ID on each access; an unlisted ID throws.
    /// </summary>
    JoyConType Type => Device.ProductId switch
    {
        0x2006 => JoyConType.L,
        0x2007 => JoyConType.R,
        0x2009 => JoyConType.Pro,
        _ => throw new NotImplementedException(),
    };

    /// <summary>
    /// Sets the report mode, then reads the color. Any failure, including a reply timeout, is
    /// logged and swallowed, so creation still returns the instance with the default black color.
    /// </summary>
    protected override async Task Initialize()
    {
        try
        {
            await SetAnalogStickMode();
            await RequestColor();
        }
        catch(Exception exc)
        {
            Logger.Log(MessageType.Error, "JoyCon Initialize failed: " + exc.Message);
        }
    }

    protected override void InputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs args)
    {
        var report = args.Report;
        var data = report.Data.AsSpan();
        switch (report.Id)
        {
            // Feature
            case 0x21:
                // A reply counts only when bytes 13-14 hold 0x1090 and bytes 15-16 match a pending
                // offset. Its payload from byte 20 onward then completes that request. Replies
                // with no pending entry are dropped.
                if (BinaryPrimitives.ReadUInt16LittleEndian(data[13..]) != 0x1090) break;
                if (!pendingReads.TryGetValue(BinaryPrimitives.ReadUInt16LittleEndian(data[15..]), out var pending)) break;
                pending.SetResult(data[20..].ToArray());
                break;

            // StandardFull
            case 0x30:
                // Which bytes hold the stick position depends on the device type; the vector is
                // clamped to unit length as in HidGameController.
                var axis = ReadAxis(data, Type);
                if (axis.LengthSquared > 1) axis.Normalize();

                var (batteryLevel, chargingState) = GetBattery(data);

                state.OnNext(new()
                {
                    Axis = axis,
                    BatteryLevel = batteryLevel,
                    ChargingState = chargingState
                });
                break;

            // Extra
            case 0x3f:
                // This branch reads only the hat switch, so the axis and battery in this state
                // fall back to defaults.
                state.OnNext(new()
                {
                    Switch = (GameControllerSwitchPosition)report.GetNumericControl(1, 0x39).Value,
                });
                break;
        }
    }

    /// <summary>
    /// Uses the high nibble of byte 2. Its lowest bit is the charging flag and its upper three bits
    /// are the level. Example: 0x91 gives nibble 9, flag 1 and level 4, so level 4 while charging.
    /// </summary>
    static (GameControllerBatteryLevel, GameControllerBatteryChargingState) GetBattery(Span<byte> data)
    {
        var raw = (data[2] & 0b_1111_0000) >> 4;
        var flag = raw & 0b_0001;
        var level = raw >> 1;
        var state = flag == 1 ? GameControllerBatteryChargingState.Charging : GameControllerBatteryChargingState.Discharging;
        return ((GameControllerBatteryLevel)level, state);
    }

    // Simple Controller State
    static Vector ReadAxis(Span<byte> data, JoyConType type)
    {
        // Type L reads from byte 6; every other type reads from byte 9.
        var span = data[type switch
        {
            JoyConType.L => 6..,
            _ => 9..,
        }];

        // Two 12-bit values share three bytes: x is the low 12 bits of bytes 0-1 and y is the high
        // 12 bits of bytes 1-2. Both are centered at 2048, so 2048 maps to 0, 0 maps to -1 and
        // 4095 to about 0.9995.
        var x = BinaryPrimitives.ReadUInt16LittleEndian(span[..]) & 0xFFF;
        var y = BinaryPrimitives.ReadUInt16LittleEndian(span[1..]) >> 4;

        return new((x - 2048) / 2048.0, (y - 2048) / 2048.0);
    }

    async Task<byte[]> RequestSPI(uint offset, byte readlen)
    {
        // The pending entry is registered before the write so that a fast reply can find it. The
        // 49-byte report puts the subcommand in byte 10, the offset's four bytes in 11-14 and the
        // length in byte 15.
        pendingReads[offset] = new();
        var data = new byte[49];
        data[0] = 0x01; // OutputReportId.RumbleAndSubcommand
        data[10] = 0x10; // 有線 SubcommandId.SPIRead
        BitConverter.GetBytes(offset).CopyTo(data.AsSpan(11));
        data[15] = readlen;
        await FileStream.WriteAsync(data);
        // Waits up to 10 seconds; on timeout WaitAsync throws a TimeoutException, which Initialize
        // catches and logs.
        return await pendingReads[offset].Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    async Task SetAnalogStickMode(bool continuous = true)
    {
        var data = new byte[49];
        data[0] = 0x01; // OutputReportId.RumbleAndSubcommand
        data[10] = 0x03; // 有線 SubcommandId.SetInputReportMode
        // Byte 11 selects the input report mode, 0x30 or 0x3f, which are the two report IDs the
        // handler parses for state.
        data[11] = continuous ? (byte)0x30 : (byte)0x3f;
        await FileStream.WriteAsync(data);
    }

    async Task RequestColor()
    {
        // Reads 12 bytes at offset 0x6050 and uses the first three as red, green and blue.
        var res = await RequestSPI(0x6050, 12);
        Color = Color.FromRgb(res[0x0], res[0x1], res[0x2]);
    }
}
