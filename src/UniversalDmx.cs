/*
 * Sends 513-byte DMX frames (a start code plus 512 slots) over one of four outputs picked by the
 * mode string: raw serial, USB Pro packets over serial, Art-Net, or sACN over UDP. The constructor
 * checks the target, opens the serial port or UDP socket, and for network modes prebuilds a packet
 * with its fixed header. Send then fills in only the sequence, options and slot data before each
 * write. Dispose releases whichever transport was opened.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Text;
using System.Buffers.Binary;

namespace WelraRen;

internal sealed class UniversalDmx : IDisposable
{
    private readonly string mode;
    private readonly OpenDmxCom? serial;
    private readonly UdpClient? udp;
    private readonly IPEndPoint? endpoint;
    private readonly byte[] packet;
    private byte sequence;

    /// <summary>
    /// Lists every valid COM name in the live device map; unlike OpenDmxCom.Scan, it does not
    /// require an FTDIBUS entry.
    /// </summary>
    public static string[] Ports()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"HARDWARE\DEVICEMAP\SERIALCOMM");
        return key is null ? [] : key.GetValueNames().Select(n => key.GetValue(n) as string)
            .OfType<string>().Where(ValidPort).Distinct().OrderBy(s => s).ToArray();
    }

    /// <summary>
    /// "COM3" passes; "COM0", "COMX" and null fail.
    /// </summary>
    private static bool ValidPort(string? s) =>
        s != null && s.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
        int.TryParse(s[3..], out int n) && n > 0;

    /// <summary>
    /// Writes the low 16 bits of value, big-endian.
    /// </summary>
    private static void BE(byte[] b, int offset, int value) =>
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(offset, 2), (ushort)value);

    public UniversalDmx(string mode, string target, int universe)
    {
        this.mode = mode;
        if (mode is "USB Pro" or "Open DMX COM")
        {
            // The port must be listed right now, not merely well-formed.
            if (!ValidPort(target) || !Ports().Contains(target, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("Selecione uma porta COM ativa.");
            serial = new OpenDmxCom(target, mode == "USB Pro");
            // The 518 bytes are 4 header bytes, 513 frame bytes and 1 trailing byte. Raw serial
            // needs no packet.
            packet = mode == "USB Pro" ? new byte[518] : Array.Empty<byte>();
            return;
        }
        if (mode is not ("Art-Net" or "sACN")) throw new ArgumentException("Protocolo inválido.");
        if (mode == "Art-Net" && (universe is < 0 or > 32767) ||
            mode == "sACN" && (universe is < 1 or > 63999)) throw new ArgumentException("Universo inválido.");
        IPAddress address;
        // With no target, sACN uses multicast 239.255.hi.lo built from the universe: universe 300
        // gives 239.255.1.44.
        if (mode == "sACN" && string.IsNullOrWhiteSpace(target))
            address = IPAddress.Parse($"239.255.{universe >> 8}.{universe & 255}");
        else if (!IPAddress.TryParse(target, out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("Informe um IPv4 válido.");
        else address = parsed;

        endpoint = new IPEndPoint(address, mode == "Art-Net" ? 6454 : 5568);
        if (mode == "Art-Net")
        {
            packet = new byte[530];
            Encoding.ASCII.GetBytes("Art-Net\0").CopyTo(packet, 0);
            packet[9] = 0x50; packet[11] = 14; // protocol version 14, OpOutput
            // Art-Net stores the universe low byte first and the 512-slot length big-endian.
            packet[14] = (byte)universe; packet[15] = (byte)(universe >> 8);
            BE(packet, 16, 512);
        }
        else
        {
            packet = new byte[638];
            BE(packet, 0, 0x0010);
            Encoding.ASCII.GetBytes("ASC-E1.17\0\0\0").CopyTo(packet, 4);
            BE(packet, 16, 0x726E);
            // Each instance writes a fresh random identifier at offset 22. The universe goes
            // big-endian at 113 and the count 513 at 123.
            packet[21] = 0x04; Guid.NewGuid().ToByteArray().CopyTo(packet, 22);
            BE(packet, 38, 0x7258); packet[43] = 2;
            Encoding.UTF8.GetBytes("ObsaRa").CopyTo(packet, 44); packet[108] = 100;
            BE(packet, 113, universe);
            BE(packet, 115, 0x720B); packet[117] = 0x02; packet[118] = 0xA1;
            BE(packet, 121, 1); BE(packet, 123, 513);
        }
        // Broadcast is enabled only for Art-Net. sACN gets a TTL of 8 so multicast packets can
        // pass through routers.
        udp = new UdpClient(AddressFamily.InterNetwork); udp.EnableBroadcast = mode == "Art-Net";
        udp.Client.SendTimeout = 250;
        if (mode == "sACN") udp.Ttl = 8;
    }

    public void Send(byte[] frame, bool terminate = false)
    {
        if (frame.Length != 513) throw new ArgumentException("DMX: 513 bytes com start code.");
        if (mode == "Open DMX COM") { serial!.Send(frame); return; }
        if (mode == "USB Pro") {
            // Bytes 2 and 3 hold 1 and 2, which is 513 little-endian, matching the copied frame
            // length.
            packet[0] = 0x7E; packet[1] = 6; packet[2] = 1; packet[3] = 2;
            Buffer.BlockCopy(frame, 0, packet, 4, 513); packet[517] = 0xE7; serial!.SendPacket(packet); return; }
        if (mode == "Art-Net")
        {
            // The Art-Net sequence runs 1 to 255 and skips 0 on wrap-around.
            sequence++; if (sequence == 0) sequence = 1;
            // Art-Net carries only the 512 slots and drops the start code.
            packet[12] = sequence; Buffer.BlockCopy(frame, 1, packet, 18, 512);
        }
        else
        {
            // The sACN sequence wraps freely through 0. terminate sets option value 64 on this
            // packet only.
            packet[111] = sequence++; packet[112] = terminate ? (byte)64 : (byte)0;
            Buffer.BlockCopy(frame, 0, packet, 125, 513);
        }
        udp!.Send(packet, packet.Length, endpoint);
    }

    public void Dispose()
    { serial?.Dispose(); udp?.Dispose(); }
}
