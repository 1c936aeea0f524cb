/*
 * Tests bind loopback UDP listeners on the Art-Net and sACN ports, drive UniversalDmx directly or
 * through DmxUsb, and check the received packet bytes: header, universe, sequence, channel data
 * and termination option. Helpers wait with timeouts so a missing packet fails the test instead of
 * hanging it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WelraRen;
using Xunit;

namespace WelraRen.Tests;

// Art-Net and sACN use the fixed ports 6454 and 5568, so these tests never run in parallel.
[Collection("DMX network")]
public class DmxTests
{
    static UdpClient Listen(int port)
    {
        var u = new UdpClient(AddressFamily.InterNetwork);
        u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        u.Client.Bind(new IPEndPoint(IPAddress.Loopback, port));
        // A lost packet makes Receive throw after two seconds instead of blocking forever.
        u.Client.ReceiveTimeout = 2000;
        return u;
    }
    static byte[] Next(UdpClient u) { IPEndPoint? from = null; return u.Receive(ref from); }
    /// <summary>
    /// Polls every 10 ms for up to 3 s, then asserts once more so a timeout fails the test.
    /// </summary>
    static void Until(Func<bool> done) { var w = Stopwatch.StartNew(); while (!done() && w.ElapsedMilliseconds < 3000) Thread.Sleep(10); Assert.True(done()); }
    /// <summary>
    /// Slot 0 is the start code, left at zero; channel 1 is 10 and channel 512 is 200.
    /// </summary>
    static byte[] Frame() { var f = new byte[513]; f[1] = 10; f[512] = 200; return f; }

    [Fact]
    public void ArtNetFrameCarriesChannelsUniverseAndSequence()
    {
        using var rx = Listen(6454);
        using var dmx = new UniversalDmx("Art-Net", "127.0.0.1", 0x1234);
        dmx.Send(Frame());
        var p = Next(rx);
        Assert.Equal(530, p.Length);
        Assert.Equal("Art-Net\0"u8.ToArray(), p[..8]);
        // Bytes 9 to 18 hold the opcode's high byte, protocol version 14, sequence 1, physical 0,
        // universe 0x1234 low byte first, length 512 high byte first, then channel 1.
        Assert.Equal(new byte[] { 0x50, 0, 14, 1, 0, 0x34, 0x12, 2, 0, 10 }, p[9..19]);
        Assert.Equal(200, p[529]);
        // A 512-byte frame lacks the start-code slot and is rejected.
        Assert.Throws<ArgumentException>(() => dmx.Send(new byte[512]));
    }

    [Fact]
    public void SacnFrameCarriesChannelsUniverseAndWrappingSequence()
    {
        using var rx = Listen(5568);
        using var dmx = new UniversalDmx("sACN", "127.0.0.1", 300);
        for (int i = 0; i < 257; i++)
        {
            dmx.Send(Frame());
            var p = Next(rx);
            // Byte 111 is the sequence number; 257 sends check it wraps from 255 back to 0.
            Assert.Equal((byte)i, p[111]);
            if (i > 0) continue;
            Assert.Equal(638, p.Length);
            // Universe 300 is 0x012C, written big-endian right after the options byte at 112.
            Assert.Equal(new byte[] { 0, 1, 44 }, p[112..115]);
            Assert.Equal(new byte[] { 0, 10 }, p[125..127]);
            Assert.Equal(200, p[637]);
        }
    }

    [Theory]
    [InlineData("Art-Net", "127.0.0.1", 32768, "Universo inválido.")]
    [InlineData("sACN", "127.0.0.1", 0, "Universo inválido.")]
    [InlineData("Art-Net", "::1", 0, "Informe um IPv4 válido.")]
    public void ConnectUniversalShowsInvalidSettingsInTheStatus(string mode, string target, int universe, string error)
    {
        using var usb = new DmxUsb();
        usb.ConnectUniversal(mode, target, universe);
        // ConnectUniversal returns before it finishes, so the status is read only after Busy
        // clears.
        Until(() => !usb.Busy);
        Assert.False(usb.Connected);
        Assert.StartsWith(error, usb.Status);
    }

    [Fact]
    public void ArtNetOutputSendsZerosUntilArmedThenThePublishedFrame()
    {
        using var rx = Listen(6454);
        using var usb = new DmxUsb();
        // Publish takes the 512 channels without a start code, so 513 bytes are rejected.
        Assert.Throws<ArgumentException>(() => usb.Publish(new byte[513]));
        Assert.Equal("Conecte a interface primeiro.", Assert.Throws<InvalidOperationException>(usb.Arm).Message);
        usb.ConnectUniversal("Art-Net", "127.0.0.1", 0);
        Until(() => usb.Connected);
        Assert.Equal("Aguardando dados DMX atualizados.", Assert.Throws<InvalidOperationException>(usb.Arm).Message);
        var frame = new byte[512]; frame[0] = 33; frame[511] = 44;
        usb.Publish(frame);
        while (rx.Available > 0) Next(rx);
        // Until Arm, every channel in each packet stays zero even though a frame was published.
        for (int i = 0; i < 3; i++) Assert.All(Next(rx)[18..], b => Assert.Equal(0, b));
        usb.Arm();
        byte[] p;
        // Skips packets sent before Arm took effect, until channel 1 turns nonzero.
        do p = Next(rx); while (p[18] == 0);
        Assert.Equal(33, p[18]);
        Assert.Equal(44, p[529]);
    }

    [Fact]
    public void SacnDisconnectSendsThreeStreamTerminatedPackets()
    {
        using var rx = Listen(5568);
        using var usb = new DmxUsb();
        usb.ConnectUniversal("sACN", "127.0.0.1", 7);
        Until(() => usb.Connected);
        usb.Disconnect();
        Until(() => !usb.Busy);
        var options = new List<byte>();
        while (rx.Available > 0) options.Add(Next(rx)[112]);
        // The last four options bytes are one normal packet followed by three with 64, the
        // stream-terminated bit.
        Assert.Equal(new byte[] { 0, 64, 64, 64 }, options.TakeLast(4));
    }
}
