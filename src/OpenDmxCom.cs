/*
 * Drives a serial DMX adapter through raw Win32 comm calls. Scan lists candidate COM ports from
 * the registry. The constructor opens one port exclusively and sets the line either for raw DMX
 * (250,000 baud, two stop bits) or for a 57,600 baud packet link. Send then builds a whole DMX
 * frame itself by timing a break and mark-after-break around a 513-byte write, while SendPacket
 * writes caller-built bytes unchanged. Each native call goes through Check, which turns a false
 * result into a Win32Exception.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace WelraRen;

internal sealed class OpenDmxCom : IDisposable
{
    /// <summary>
    /// Opened once in the constructor and closed only by Dispose; every Win32 call in the class
    /// uses it.
    /// </summary>
    private readonly SafeFileHandle handle;

    /// <summary>
    /// Field order and sizes follow the Win32 DCB layout, which GetCommState fills and SetCommState
    /// reads back, so the fields must not be reordered or resized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Dcb
    {
        public uint Length;
        public uint Baud;
        public uint Flags;
        public ushort Reserved;
        public ushort XonLim;
        public ushort XoffLim;
        public byte ByteSize;
        public byte Parity;
        public byte StopBits;
        public sbyte Xon;
        public sbyte Xoff;
        public sbyte Error;
        public sbyte Eof;
        public sbyte Evt;
        public ushort Reserved1;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Timeouts
    {
        public uint ReadInterval;
        public uint ReadMultiplier;
        public uint ReadConstant;
        public uint WriteMultiplier;
        public uint WriteConstant;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetCommState(SafeFileHandle h, ref Dcb d);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommState(SafeFileHandle h, ref Dcb d);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommTimeouts(SafeFileHandle h, ref Timeouts t);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PurgeComm(SafeFileHandle h, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCommBreak(SafeFileHandle h);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ClearCommBreak(SafeFileHandle h);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle h, byte[] data, uint count, out uint written,
        nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle h);

    /// <summary>
    /// Reads the last Win32 error twice: once for the exception's code and once to fetch the system
    /// text for it. The final message reads "op: system text".
    /// </summary>
    private static void Check(bool ok, string op)
    {
        if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error(), op + ": " +
            new Win32Exception(Marshal.GetLastWin32Error()).Message);
    }

    /// <summary>
    /// A port is returned only if it is in the live SERIALCOMM map, so adapters that are unplugged
    /// but still registered are dropped. It must also sit under an FTDIBUS entry whose name
    /// contains VID_0403+PID_6001. The default string sort puts COM10 before COM3.
    /// </summary>
    public static string[] Scan()
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var live = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
        if (live is null) return Array.Empty<string>();
        var connected = live.GetValueNames().Select(n => live.GetValue(n) as string)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\FTDIBUS");
        if (root is null) return [];
        foreach (string vid in root.GetSubKeyNames().Where(n => n.Contains("VID_0403+PID_6001", StringComparison.OrdinalIgnoreCase)))
        using (var vidKey = root.OpenSubKey(vid))
        {
            if (vidKey is null) continue;
            foreach (string pid in vidKey.GetSubKeyNames())
            using (var parameters = vidKey.OpenSubKey($@"{pid}\Device Parameters"))
            {
                // Skips entries with no string PortName, ports not currently connected, and names
                // that are not "COM" followed by an integer.
                if (parameters?.GetValue("PortName") is not string port || !connected.Contains(port) ||
                    !port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                    !int.TryParse(port[3..], out _)) continue;
                found.Add(port);
            }
        }
        return found.OrderBy(p => p).ToArray();
    }

    public OpenDmxCom(string port, bool pro = false)
    {
        // Share mode 0 opens the port exclusively. A port already held elsewhere yields an invalid
        // handle rather than an exception, and Check then raises it.
        handle = CreateFile(@"\\.\" + port, 0xC0000000, 0, 0, 3, 0, 0);
        try
        {
            Check(!handle.IsInvalid, "Abrir " + port);
            // GetCommState needs Length set first; reading the current state keeps every field not
            // overwritten below.
            var d = new Dcb { Length = (uint)Marshal.SizeOf<Dcb>() };
            Check(GetCommState(handle, ref d), "Ler configuração COM");
            d.Baud = pro ? 57600u : 250000;
            d.Flags = 1;
            d.ByteSize = 8;
            d.Parity = 0; // NOPARITY
            d.StopBits = pro ? (byte)0 : (byte)2; // Pro: 1 stop
            Check(SetCommState(handle, ref d), "Configurar COM");
            // Only a constant write timeout is set. A stalled WriteFile therefore returns after
            // about 250 ms with fewer bytes written, which Send and SendPacket detect.
            var t = new Timeouts { WriteConstant = 250 };
            Check(SetCommTimeouts(handle, ref t), "Timeout COM");
            Check(PurgeComm(handle, 15), "Limpar COM");
            Check(ClearCommBreak(handle), "BREAK inicial");
        }
        catch
        {
            // Closes the handle when any setup step throws, so a failed constructor leaves the
            // port free.
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Busy-waits because Thread.Sleep cannot express microsecond delays. With a 10 MHz Stopwatch
    /// frequency, 176 µs becomes 1,760 ticks.
    /// </summary>
    private static void Wait(int us)
    {
        long until = Stopwatch.GetTimestamp() + Stopwatch.Frequency * us / 1_000_000;
        while (Stopwatch.GetTimestamp() < until) Thread.SpinWait(4);
    }

    /// <summary>
    /// frame must hold at least 513 bytes: a start code plus 512 slots. FlushFileBuffers blocks
    /// until the bytes have left, so the next call's break cannot cut this frame short. The 24 ms
    /// sleep then spaces consecutive frames.
    /// </summary>
    public void Send(byte[] frame)
    {
        Check(SetCommBreak(handle), "COM BREAK");
        Wait(176);
        Check(ClearCommBreak(handle), "COM MAB");
        Wait(24);
        Check(WriteFile(handle, frame, 513, out uint written, nint.Zero), "Enviar DMX COM");
        if (written != 513) throw new InvalidOperationException("Quadro COM incompleto");
        Check(FlushFileBuffers(handle), "Aguardar transmissão COM");
        Thread.Sleep(24);
    }

    /// <summary>
    /// Writes the whole buffer with no break timing, for data the caller has already framed.
    /// </summary>
    public void SendPacket(byte[] packet)
    {
        Check(WriteFile(handle, packet, (uint)packet.Length, out uint written, nint.Zero), "Enviar USB Pro");
        if (written != packet.Length) throw new InvalidOperationException("Pacote USB Pro incompleto");
    }

    public void Dispose() => handle.Dispose();
}
