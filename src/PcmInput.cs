/*
 * Microphone input and device names through Windows' winmm API. PcmInput opens a capture device
 * at 16 kHz mono 16-bit, or at 48 kHz where the device refuses that format, keeps a ring of
 * buffers queued and hands out one 640-byte frame per Read without blocking. SystemAudio asks the
 * wave mapper for the preferred render or capture device and returns its name. Winmm holds the
 * native declarations shared with LocalVoice.Play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

internal sealed class InputChoice {
    public int Id { get; private set; }
    public string Name { get; private set; }
    public InputChoice(int id, string name) { Id = id; Name = name; }
    /// <summary>
    /// The device list shows the name.
    /// </summary>
    public override string ToString() { return Name; }
}

internal enum DataFlow { Render, Capture }

internal static class SystemAudio {
    /// <summary>
    /// DRVM_MAPPER_PREFERRED_GET gives the id of the device the wave mapper prefers; its caps give
    /// the name. Any failure gives "".
    /// </summary>
    public static string DefaultName(DataFlow flow) {
        uint device, flags;
        if (flow == DataFlow.Render) {
            var caps = new Winmm.OutCaps();
            return Winmm.waveOutMessage(Winmm.Mapper, Winmm.PreferredGet, out device, out flags) == 0 &&
                Winmm.waveOutGetDevCaps((UIntPtr)device, ref caps, (uint)Marshal.SizeOf(caps)) == 0 ? caps.Name : "";
        }
        var input = new Winmm.InCaps();
        return Winmm.waveInMessage(Winmm.Mapper, Winmm.PreferredGet, out device, out flags) == 0 &&
            Winmm.waveInGetDevCaps((UIntPtr)device, ref input, (uint)Marshal.SizeOf(input)) == 0 ? input.Name : "";
    }
}

internal sealed class PcmInput : IDisposable {
    /// <summary>
    /// Eight queued buffers of one frame each give the caller 160 ms to come back before audio is
    /// lost.
    /// </summary>
    private const int Buffers = 8;
    private readonly IntPtr[] headers = new IntPtr[Buffers], data = new IntPtr[Buffers];
    private readonly int factor = 1, size;
    private IntPtr handle;
    private int next;

    public static InputChoice[] Devices() {
        var list = new List<InputChoice>();
        uint count = Winmm.waveInGetNumDevs();
        for (uint i = 0; i < count; i++) {
            var caps = new Winmm.InCaps();
            if (Winmm.waveInGetDevCaps((UIntPtr)i, ref caps, (uint)Marshal.SizeOf(caps)) == 0) list.Add(new InputChoice((int)i, caps.Name));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Opens at 16 kHz and, on WAVERR_BADFORMAT, at 48 kHz with every frame reduced by three.
    /// Failures are IOException; whatever was opened is released first.
    /// </summary>
    public PcmInput(int id) {
        uint result = Open(id, VoiceGate.Rate);
        if (result == Winmm.BadFormat) { factor = 3; result = Open(id, VoiceGate.Rate * 3); }
        if (result != 0) throw new IOException("マイクを開けません（winmm " + result + "）。");
        size = VoiceGate.Bytes * factor;
        try {
            for (int i = 0; i < Buffers; i++) {
                data[i] = Marshal.AllocHGlobal(size);
                headers[i] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Winmm.Header)));
                Marshal.StructureToPtr(new Winmm.Header { Data = data[i], BufferLength = (uint)size }, headers[i], false);
                Check(Winmm.waveInPrepareHeader(handle, headers[i], Winmm.HeaderSize));
                Check(Winmm.waveInAddBuffer(handle, headers[i], Winmm.HeaderSize));
            }
            Check(Winmm.waveInStart(handle));
        } catch { Dispose(); throw; }
    }

    private uint Open(int id, int rate) {
        var format = Winmm.Format.Pcm(rate, 1);
        return Winmm.waveInOpen(out handle, (uint)id, ref format, IntPtr.Zero, IntPtr.Zero, 0);
    }

    private static void Check(uint result) { if (result != 0) throw new IOException("マイクを使えません（winmm " + result + "）。"); }

    /// <summary>
    /// Returns the oldest finished buffer as one 16 kHz frame and queues it again, or null when it
    /// is still recording. A partly filled buffer, as left by a reset, is dropped.
    /// </summary>
    public byte[] Read() {
        if (handle == IntPtr.Zero) return null;
        IntPtr header = headers[next];
        // The flags are read first: the device sets WHDR_DONE after the recorded length.
        if ((Marshal.ReadInt32(header, Winmm.FlagsOffset) & Winmm.Done) == 0) return null;
        var h = (Winmm.Header)Marshal.PtrToStructure(header, typeof(Winmm.Header));
        byte[] raw = null;
        if (h.BytesRecorded == size) { raw = new byte[size]; Marshal.Copy(h.Data, raw, 0, size); }
        h.Flags &= ~Winmm.Done; h.BytesRecorded = 0;
        Marshal.StructureToPtr(h, header, false);
        Check(Winmm.waveInAddBuffer(handle, header, Winmm.HeaderSize));
        next = (next + 1) % Buffers;
        return raw == null ? null : factor == 1 ? raw : ConvertFrame(raw, factor);
    }

    /// <summary>
    /// Averages each run of factor samples: 1920 bytes at 48 kHz with factor 3 give one 640-byte
    /// frame, and a constant signal stays the same.
    /// </summary>
    public static byte[] ConvertFrame(byte[] raw, int factor) {
        var frame = new byte[raw.Length / factor / 2 * 2];
        for (int o = 0; o + 1 < frame.Length; o += 2) {
            int sum = 0;
            for (int k = 0; k < factor; k++) { int i = o * factor + 2 * k; sum += (short)(raw[i] | raw[i + 1] << 8); }
            int v = sum / factor; frame[o] = (byte)v; frame[o + 1] = (byte)(v >> 8);
        }
        return frame;
    }

    public void Dispose() {
        if (handle != IntPtr.Zero) {
            Winmm.waveInReset(handle);
            foreach (var header in headers) if (header != IntPtr.Zero) Winmm.waveInUnprepareHeader(handle, header, Winmm.HeaderSize);
            Winmm.waveInClose(handle);
            handle = IntPtr.Zero;
        }
        for (int i = 0; i < Buffers; i++) {
            if (headers[i] != IntPtr.Zero) { Marshal.FreeHGlobal(headers[i]); headers[i] = IntPtr.Zero; }
            if (data[i] != IntPtr.Zero) { Marshal.FreeHGlobal(data[i]); data[i] = IntPtr.Zero; }
        }
    }
}

internal static class Winmm {
    public static readonly IntPtr Mapper = new IntPtr(-1);
    public const uint MapperId = 0xFFFFFFFF, PreferredGet = 0x2015, BadFormat = 32, Done = 1;
    public static readonly uint HeaderSize = (uint)Marshal.SizeOf(typeof(Header));
    public static readonly int FlagsOffset = (int)Marshal.OffsetOf(typeof(Header), "Flags");

    [StructLayout(LayoutKind.Sequential)]
    public struct Format {
        public ushort Tag, Channels; public uint Rate, ByteRate; public ushort BlockAlign, Bits, Extra;
        public static Format Pcm(int rate, int channels) {
            return new Format { Tag = 1, Channels = (ushort)channels, Rate = (uint)rate, ByteRate = (uint)(rate * channels * 2), BlockAlign = (ushort)(channels * 2), Bits = 16 };
        }
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct Header { public IntPtr Data; public uint BufferLength, BytesRecorded; public IntPtr User; public uint Flags, Loops; public IntPtr Next, Reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct InCaps { public ushort Mid, Pid; public uint Version; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; public uint Formats; public ushort Channels, Reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OutCaps { public ushort Mid, Pid; public uint Version; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; public uint Formats; public ushort Channels, Reserved; public uint Support; }

    [DllImport("winmm.dll")] public static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)] public static extern uint waveInGetDevCaps(UIntPtr id, ref InCaps caps, uint size);
    [DllImport("winmm.dll")] public static extern uint waveInOpen(out IntPtr handle, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] public static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")] public static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")] public static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")] public static extern uint waveInStart(IntPtr handle);
    [DllImport("winmm.dll")] public static extern uint waveInReset(IntPtr handle);
    [DllImport("winmm.dll")] public static extern uint waveInClose(IntPtr handle);
    [DllImport("winmm.dll")] public static extern uint waveInMessage(IntPtr handle, uint message, out uint device, out uint flags);
    [DllImport("winmm.dll", EntryPoint = "waveOutGetDevCapsW", CharSet = CharSet.Unicode)] public static extern uint waveOutGetDevCaps(UIntPtr id, ref OutCaps caps, uint size);
    [DllImport("winmm.dll")] public static extern uint waveOutOpen(out IntPtr handle, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] public static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")] public static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")] public static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")] public static extern uint waveOutReset(IntPtr handle);
    [DllImport("winmm.dll")] public static extern uint waveOutClose(IntPtr handle);
    [DllImport("winmm.dll")] public static extern uint waveOutMessage(IntPtr handle, uint message, out uint device, out uint flags);
}
