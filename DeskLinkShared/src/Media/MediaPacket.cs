/*
 * Wraps a media payload in a 16-byte header and reads it back. Pack lays out the magic (bytes
 * 0–3), version, codec, keyframe flag, a zero byte, width, height and payload length (bytes
 * 12–15), then the payload. TryUnpack checks size, magic and version before it reads the same
 * offsets. Multi-byte fields go through BitConverter, so they follow the machine's byte order.
 */
using System;

namespace DeskLink.Shared.Media;

/// <summary>Medya paketi başlığı: codec + keyframe bayrağı + boyut + veri uzunluğu.</summary>
public static class MediaPacket
{
    public const uint Magic = 1447319892;
    public const byte Version = 1;
    public const byte CodecH264 = 1;
    public const byte CodecJpeg = 2;
    public const byte FlagKeyframe = 1;
    public const int HeaderSize = 16;

    public static byte[] Pack(byte codec, bool keyframe, int width, int height, ReadOnlySpan<byte> payload)
    {
        var buf = new byte[HeaderSize + payload.Length];
        BitConverter.TryWriteBytes(buf.AsSpan(0, 4), Magic);
        buf[4] = Version;
        buf[5] = codec;
        buf[6] = keyframe ? FlagKeyframe : (byte)0;
        buf[7] = 0;
        // Out-of-range sizes are clamped, not rejected: a width of 70000 is stored as 65535, and
        // -5 is stored as 0.
        BitConverter.TryWriteBytes(buf.AsSpan(8, 2), (ushort)Math.Clamp(width, 0, ushort.MaxValue));
        BitConverter.TryWriteBytes(buf.AsSpan(10, 2), (ushort)Math.Clamp(height, 0, ushort.MaxValue));
        BitConverter.TryWriteBytes(buf.AsSpan(12, 4), payload.Length);
        payload.CopyTo(buf.AsSpan(HeaderSize));
        return buf;
    }

    public static bool TryUnpack(ReadOnlySpan<byte> data, out byte codec, out bool keyframe, out int width, out int height, out ReadOnlySpan<byte> payload)
    {
        codec = 0;
        keyframe = false;
        width = height = 0;
        payload = default;
        if (data.Length < HeaderSize)
            return false;
        if (BitConverter.ToUInt32(data) != Magic)
            return false;
        if (data[4] != Version)
            return false;
        codec = data[5];
        keyframe = (data[6] & FlagKeyframe) != 0;
        width = BitConverter.ToUInt16(data.Slice(8, 2));
        height = BitConverter.ToUInt16(data.Slice(10, 2));
        var len = BitConverter.ToInt32(data.Slice(12, 4));
        // Rejects a negative length or a length longer than the bytes after the header; extra
        // trailing bytes are ignored.
        if (len < 0 || len > data.Length - HeaderSize)
            return false;
        // The payload is a view into data, not a copy.
        payload = data.Slice(HeaderSize, len);
        return true;
    }
}
