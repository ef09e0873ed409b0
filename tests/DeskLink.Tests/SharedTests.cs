using DeskLink.Shared;
using DeskLink.Shared.Media;

namespace DeskLink.Tests;

public class SharedTests
{
    [Fact]
    public void MediaPacket_PackUnpack_AyniBasligiVeVeriyiVerir()
    {
        var veri = new byte[] { 1, 2, 3, 4, 5 };
        var paket = MediaPacket.Pack(MediaPacket.CodecJpeg, true, 640, 480, veri);

        // The packet is header plus payload, with nothing else.
        Assert.Equal(MediaPacket.HeaderSize + veri.Length, paket.Length);
        Assert.True(MediaPacket.TryUnpack(paket, out var codec, out var key, out var w, out var h, out var payload));
        Assert.Equal(MediaPacket.CodecJpeg, codec);
        Assert.True(key);
        Assert.Equal((640, 480), (w, h));
        Assert.Equal(veri, payload.ToArray());

        MediaPacket.TryUnpack(MediaPacket.Pack(MediaPacket.CodecH264, false, -5, 70000, veri), out _, out key, out w, out h, out _);
        Assert.False(key);
        // Width and height are clamped to 0..65535 on packing: -5 gives 0, 70000 gives 65535.
        Assert.Equal((0, 65535), (w, h));
    }

    [Fact]
    public void MediaPacket_TryUnpack_BozukPaketiReddeder()
    {
        var iyi = MediaPacket.Pack(MediaPacket.CodecJpeg, true, 1, 1, new byte[8]);

        // Anything shorter than the header fails.
        Assert.False(MediaPacket.TryUnpack(iyi.AsSpan(0, MediaPacket.HeaderSize - 1), out _, out _, out _, out _, out _));
        var magic = (byte[])iyi.Clone(); magic[0] ^= 0xFF;
        Assert.False(MediaPacket.TryUnpack(magic, out _, out _, out _, out _, out _));
        // Byte 4 holds the version; setting it to 2 must fail.
        var surum = (byte[])iyi.Clone(); surum[4] = 2;
        Assert.False(MediaPacket.TryUnpack(surum, out _, out _, out _, out _, out _));
        // One payload byte short fails, and the payload out must be empty.
        Assert.False(MediaPacket.TryUnpack(iyi.AsSpan(0, iyi.Length - 1), out _, out _, out _, out _, out var payload));
        Assert.True(payload.IsEmpty);
        // Bytes 12..15 hold the payload length; a value near int.MaxValue must fail even though
        // adding the header size to it passes int.MaxValue.
        var tasan = (byte[])iyi.Clone(); BitConverter.TryWriteBytes(tasan.AsSpan(12, 4), int.MaxValue - 4);
        Assert.False(MediaPacket.TryUnpack(tasan, out _, out _, out _, out _, out _));
    }

    /// <summary>
    /// Null, blank, non-https, IP, explicit-port, localhost and this http address all fall back to
    /// ProductDefaults.ApiUrl.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("ftp://desk.example")]
    [InlineData("https://203.0.113.10/api")]
    [InlineData("https://sunucu.example:5051")]
    [InlineData("https://localhost")]
    [InlineData("http://desk.example")]
    public void NormalizeApiUrl_EksikGecersizVeEskiAdresSabitAdreseDoner(string? url) =>
        Assert.Equal(ProductDefaults.ApiUrl, ProductDefaults.NormalizeApiUrl(url));

    [Fact]
    public void NormalizeApiUrl_IyiAdresiKirpar() =>
        Assert.Equal("https://desk.example/api", ProductDefaults.NormalizeApiUrl("  https://desk.example/api/ "));
}

public class CmdSafePathTests
{
    [Fact]
    public void ForCmd_YuzdeIsaretiniIkilerBaskasinaDokunmaz() =>
        Assert.Equal(@"C:\Users\%%USERNAME%%\A & B (x86)\Konsol.exe", DeskLink.Agent.CmdSafePath.ForCmd(@"C:\Users\%USERNAME%\A & B (x86)\Konsol.exe"));
}
