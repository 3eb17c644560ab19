/*
 * Reads the clipboard's DIB block through Win32, then converts it in managed code: DibToPng checks
 * the header, copies the rows top-down as RGBA, and writes IHDR, one zlib-compressed IDAT and
 * IEND. Chunk frames each of these with a CRC from Crc32.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace RenteZo.Views;

/// <summary>The clipboard's image (a device-independent bitmap, CF_DIB) as PNG bytes, read through Win32.</summary>
public static class ClipboardPng
{
    const uint CF_DIB = 8;
    const uint BI_RGB = 0, BI_BITFIELDS = 3;

    [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll")] static extern IntPtr GetClipboardData(uint format);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr h);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr h);
    [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr h);

    /// <summary>Null when the clipboard holds no bitmap of 24 or 32 bits per pixel.</summary>
    public static byte[]? ClipboardImageToPngBytes()
    {
        if (!OpenClipboard(IntPtr.Zero)) return null;
        try
        {
            var h = GetClipboardData(CF_DIB);
            if (h == IntPtr.Zero) return null;
            var p = GlobalLock(h);
            if (p == IntPtr.Zero) return null;
            try
            {
                // GlobalSize may exceed the bitmap, so DibToPng bounds its reads by the header,
                // not by this length.
                var dib = new byte[(int)GlobalSize(h).ToUInt32()];
                Marshal.Copy(p, dib, 0, dib.Length);
                return DibToPng(dib);
            }
            finally { GlobalUnlock(h); }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>A BITMAPINFOHEADER bitmap (24 bpp, or 32 bpp BI_RGB / BI_BITFIELDS) as PNG; null for other formats.</summary>
    internal static byte[]? DibToPng(byte[] dib)
    {
        if (dib.Length < 40) return null;
        // Little-endian header fields at offsets 0, 4, 8, 14 and 16: header size, width, signed
        // height, bits per pixel and compression.
        int headerSize = BitConverter.ToInt32(dib, 0), width = BitConverter.ToInt32(dib, 4), rawHeight = BitConverter.ToInt32(dib, 8);
        int bpp = BitConverter.ToUInt16(dib, 14);
        uint compression = BitConverter.ToUInt32(dib, 16);
        // A zero height or a non-positive width yields null, as do bit depths other than 24 and
        // 32.
        if (width <= 0 || rawHeight == 0 || (bpp != 24 && bpp != 32)) return null;
        if (compression != BI_RGB && !(compression == BI_BITFIELDS && bpp == 32)) return null;
        // A plain 40-byte header with BI_BITFIELDS is followed by its three colour masks.
        int offset = headerSize + (compression == BI_BITFIELDS && headerSize == 40 ? 12 : 0);
        // Rows are padded to four bytes: width 3 at 24 bpp takes 9 bytes, and (9 + 3) & ~3 gives a
        // stride of 12.
        int height = Math.Abs(rawHeight), stride = (width * bpp / 8 + 3) & ~3;
        // A block too short for every row yields null instead of reading past the array.
        if (dib.Length < offset + stride * height) return null;
        // A 32-bit BI_RGB bitmap's fourth byte is often unused (all zero); then the image is opaque.
        bool alpha = bpp == 32 && compression == BI_BITFIELDS;
        if (bpp == 32 && !alpha)
            for (int y = 0; y < height && !alpha; y++)
                for (int x = 0; x < width; x++) if (dib[offset + y * stride + x * 4 + 3] != 0) { alpha = true; break; }

        // Each PNG row is one filter byte, left at zero for no filtering, then width × 4 RGBA
        // bytes; width 3 gives 13 bytes per row.
        var raw = new byte[height * (1 + width * 4)];
        for (int y = 0; y < height; y++)
        {
            // Positive heights are stored bottom-up.
            int src = offset + (rawHeight > 0 ? height - 1 - y : y) * stride, dst = y * (1 + width * 4) + 1;
            for (int x = 0; x < width; x++, src += bpp / 8, dst += 4)
            {
                // The DIB stores pixels blue first, so bytes 2, 1 and 0 become red, green and
                // blue.
                raw[dst] = dib[src + 2]; raw[dst + 1] = dib[src + 1]; raw[dst + 2] = dib[src];
                raw[dst + 3] = alpha ? dib[src + 3] : (byte)255;
            }
        }
        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        WriteBE(ihdr, 0, (uint)width); WriteBE(ihdr, 4, (uint)height);
        ihdr[8] = 8; ihdr[9] = 6;   // 8 bits per channel, RGBA
        Chunk(png, "IHDR", ihdr);
        using (var z = new MemoryStream())
        {
            // The zlib stream is disposed before ToArray so that its final block and checksum
            // reach z; leaveOpen keeps z readable.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true)) zs.Write(raw);
            Chunk(png, "IDAT", z.ToArray());
        }
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        WriteBE(head, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head);
        s.Write(data);
        // The CRC covers the type and the data but not the length; it starts from all ones and is
        // inverted at the end.
        var crc = Crc32(Crc32(0xFFFFFFFF, head.AsSpan(4)), data) ^ 0xFFFFFFFF;
        var tail = new byte[4];
        WriteBE(tail, 0, crc);
        s.Write(tail);
    }

    static uint Crc32(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            crc ^= b;
            // Works bit by bit with no lookup table, least significant bit first.
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return crc;
    }

    static void WriteBE(byte[] b, int at, uint v)
    {
        // PNG lengths, sizes and CRCs are big-endian.
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }
}
