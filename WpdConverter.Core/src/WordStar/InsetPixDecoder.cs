using System;
using System.IO;

namespace WpdConverter.Core.Conversion.WordStar;

/// <summary>
/// Decodes WordStar inset .PIX files into PNG.
///
/// A .PIX file starts with a table of items: 0 = header, 1 = palette,
/// 2 = tile table (bitmap) or character cells (text), 0x8000 | n = compressed
/// tiles.
///
/// Each bit plane of a bitmap tile is stored as a first row of raw bytes
/// followed, per row, by a difference map (one bit per byte, set when the byte
/// differs from the row above) and the changed bytes. The planes are combined
/// per pixel into a palette index.
/// </summary>
internal static class InsetPixDecoder
{
    /// <summary>Decodes a PIX file at <paramref name="path"/> to PNG bytes.</summary>
    public static bool TryDecodeFile(string path, out byte[] png, out int width, out int height)
    {
        png = Array.Empty<byte>();
        width = height = 0;
        // A missing file returns false instead of letting the read throw.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            // Any exception from reading or decoding becomes a false result.
            return TryDecode(File.ReadAllBytes(path), out png, out width, out height);
        }
        catch
        {
            return false; // never throw into the conversion pipeline
        }
    }

    public static bool TryDecode(byte[] file, out byte[] png, out int width, out int height)
    {
        png = Array.Empty<byte>();
        width = height = 0;
        if (file == null || file.Length < 12)
        {
            return false;
        }

        var fileSize = ReadU16(file, 0);
        var itemCount = ReadU16(file, 2);
        // The table needs 8 bytes per entry after the 4-byte file header. For example, 3 items
        // need 28 bytes.
        if (fileSize == 0 || itemCount == 0 || 4 + itemCount * 8 > file.Length)
        {
            return false;
        }

        // Table of contents: itemId(u16@+0) itemSize(u16@+2) itemOffset(u32@+4)
        var items = new System.Collections.Generic.Dictionary<int, (int size, int offset)>();
        for (var i = 0; i < itemCount; i++)
        {
            var entry = 4 + i * 8;
            var id = ReadU16(file, entry);
            if (id == 0xFFFF)
            {
                continue; // deleted entry
            }

            // If an id appears more than once, the later entry replaces the earlier one.
            items[id] = (ReadU16(file, entry + 2), BitConverter.ToInt32(file, entry + 4));
        }

        if (!items.TryGetValue(0, out var header) || header.size < 32)
        {
            return false;
        }

        if (!items.TryGetValue(2, out var dataItem) || dataItem.size < 8)
        {
            return false;
        }

        var headerOffset = header.offset;
        // The header fields are read at offsets up to +28 from this position, so a full 32 bytes
        // must lie inside the file.
        if (headerOffset < 0 || headerOffset + 32 > file.Length)
        {
            return false;
        }

        // byte@+1: bit0 = bitmap, otherwise character cells.
        if ((file[headerOffset + 1] & 0x01) == 0)
        {
            return TryDecodeAlphanumeric(file, items, headerOffset, dataItem, out png, out width, out height);
        }

        width = ReadU16(file, headerOffset + 18);
        height = ReadU16(file, headerOffset + 20);
        // A plane count of 0 is treated as 1. The palette size is capped at 2^8 = 256 entries.
        var bitPlanes = Math.Max(1, (int)file[headerOffset + 22]);
        // These bounds limit the pixel buffer to at most 16000 × 16000 ints.
        if (width <= 0 || height <= 0 || width > 16000 || height > 16000)
        {
            return false;
        }

        var intensBits = file[headerOffset + 26];
        var redBits = file[headerOffset + 27];
        var greenBits = file[headerOffset + 28];
        var blueBits = file[headerOffset + 25];
        var palette = BuildPalette(file, items, 1 << Math.Min(8, bitPlanes), intensBits, redBits, greenBits, blueBits);

        // Tile table header, followed by the tiles keyed 0x8000 | index.
        var tileTableOffset = dataItem.offset;
        if (tileTableOffset < 0 || tileTableOffset + 8 > file.Length)
        {
            return false;
        }

        var tileHeight = ReadU16(file, tileTableOffset);
        var tileWidth = ReadU16(file, tileTableOffset + 2);
        var rows = ReadU16(file, tileTableOffset + 4);
        var cols = ReadU16(file, tileTableOffset + 6);
        if (tileHeight == 0 || tileWidth == 0 || cols == 0 || rows == 0)
        {
            return false;
        }

        if ((tileWidth % 8) != 0)
        {
            return false;
        }
        // Each tile row is packed 8 pixels per byte. A tile width of 64 gives 8 bytes per row.
        var bytesPerRow = tileWidth / 8;
        var pixels = new int[width * height];
        // Pixels under missing or undecodable tiles keep palette entry 0.
        Array.Fill(pixels, palette[0]);
        for (var y = 0; y < rows; y++)
        {
            for (var x = 0; x < cols; x++)
            {
                // Tiles are numbered row-major. With 3 columns, the tile at row 1, column 2 is
                // item 0x8000 | 5.
                var tileKey = 32768 | (y * cols + x);
                if (!items.TryGetValue(tileKey, out var tileEntry) || tileEntry.offset < 0
                    || tileEntry.size <= 0 || tileEntry.offset + tileEntry.size > file.Length)
                {
                    // A tile missing from the table or lying out of bounds is skipped rather than
                    // failing the image.
                    continue;
                }

                var originX = x * tileWidth;
                var originY = y * tileHeight;
                // Tiles on the bottom edge are stored whole, plane after plane, so every row is
                // decoded and only the rows that fall inside the image are drawn.
                var visibleRows = Math.Min(tileHeight, height - originY);
                if (originX >= width || visibleRows <= 0)
                {
                    continue;
                }
                var tile = DecompressTile(file.AsSpan(tileEntry.offset, tileEntry.size),
                    bytesPerRow, tileHeight, bitPlanes);
                if (tile != null)
                {
                    BlitTile(pixels, width, height, tile, bytesPerRow, visibleRows,
                        originX, originY, bitPlanes, palette);
                }
            }
        }

        png = EncodePng(pixels, width, height);
        return png.Length > 0;
    }

    /// <summary>
    /// Builds the ARGB palette from item 1: four bytes per entry (intensity
    /// followed by three color bytes), scaled to 0..255 by the full scale of
    /// the largest component or by the header's bit depth.
    /// </summary>
    private static int[] BuildPalette(byte[] file, System.Collections.Generic.Dictionary<int, (int size, int offset)> items,
        int colors, byte intensBits, byte redBits, byte greenBits, byte blueBits)
    {
        // There are always at least two entries, so index 1 exists even for a single-plane image.
        var palette = new int[Math.Max(2, colors)];
        palette[0] = System.Drawing.Color.Black.ToArgb();
        if (palette.Length > 1)
        {
            palette[1] = System.Drawing.Color.White.ToArgb();
        }

        if (!items.TryGetValue(1, out var paletteItem) || paletteItem.size < 4 || paletteItem.offset < 0)
        {
            return palette; // driver default when no palette entries exist
        }

        // Full-scale block: 3->3, 4..15 ->15, 16..63 ->63, else 255.
        // Bit-depth override from the header.
        var entryCount = Math.Min(palette.Length, paletteItem.size / 4);
        var raw = new (byte intensity, byte red, byte green, byte blue)[entryCount];
        var maxComponent = 0;
        for (var i = 0; i < entryCount; i++)
        {
            var o = paletteItem.offset + i * 4;
            // If the palette item is truncated, the remaining entries keep zero components and end
            // up as opaque black.
            if (o + 3 >= file.Length)
            {
                break;
            }
            raw[i] = (file[o], file[o + 1], file[o + 2], file[o + 3]);
            maxComponent = Math.Max(maxComponent, Math.Max(raw[i].red, Math.Max(raw[i].green, raw[i].blue)));
        }

        // The largest component picks the full-scale value. A maximum of 40 gives a scale of 63,
        // so 40 becomes 40 × 255 / 63 = 161.
        var scale = maxComponent <= 3 ? 3 : maxComponent <= 15 ? 15 : maxComponent <= 63 ? 63 : 255;
        if (redBits > 0 && redBits <= 8)
        {
            // A header bit depth can only raise the scale. For example, 6 bits gives at least 63.
            scale = Math.Max(scale, (1 << redBits) - 1);
        }

        for (var i = 0; i < entryCount; i++)
        {
            var r = ScaleComponent(raw[i].red, scale);
            var g = ScaleComponent(raw[i].green, scale);
            var b = ScaleComponent(raw[i].blue, scale);
            if (r == 0 && g == 0 && b == 0 && raw[i].intensity > 0)
            {
                // All color bytes are zero but the intensity is set: use the
                // intensity as a flat gray.
                var gray = ScaleComponent(raw[i].intensity, scale);
                b = gray;
                g = gray;
                r = gray;
            }
            palette[i] = System.Drawing.Color.FromArgb(255, r, g, b).ToArgb();
        }

        // A two-entry palette with identical entries erases the drawing. Keep
        // plain black/white instead.
        if (colors == 2 && palette[0] == palette[1])
        {
            palette[0] = System.Drawing.Color.Black.ToArgb();
            palette[1] = System.Drawing.Color.White.ToArgb();
        }

        return palette;
    }

    private static byte ScaleComponent(byte value, int scale)
    {
        // A non-positive scale passes values through unscaled.
        if (scale <= 0)
        {
            return value;
        }
        // Values at or above the scale clamp to 255, so the byte cast cannot overflow.
        return value >= scale ? (byte)255 : (byte)(value * 255 / scale);
    }

    /// <summary>Decodes all bit planes of a tile; null on malformed data.</summary>
    private static byte[][]? DecompressTile(ReadOnlySpan<byte> data, int bytesPerRow, int rows, int planes)
    {
        var cursor = 0;
        var result = new byte[planes][];
        // All planes share one cursor, so each plane's data starts where the previous one ended.
        // If any plane fails, the whole tile is dropped.
        for (var p = 0; p < planes; p++)
        {
            var plane = new byte[rows * bytesPerRow];
            if (!TryDecompressPlane(data, ref cursor, plane, bytesPerRow, rows))
            {
                return null;
            }
            result[p] = plane;
        }

        return result;
    }

    private static bool TryDecompressPlane(ReadOnlySpan<byte> data, ref int offset, byte[] plane, int bytesPerRow, int rows)
    {
        if (offset + bytesPerRow > data.Length)
        {
            return false;
        }

        // The first row has no row above it, so it is stored raw.
        data.Slice(offset, bytesPerRow).CopyTo(plane.AsSpan(0, bytesPerRow));
        offset += bytesPerRow;
        var prev = new byte[bytesPerRow];
        plane.AsSpan(0, bytesPerRow).CopyTo(prev); // prev held as full byte array for logical diff
        // One map bit per row byte, rounded up to whole bytes; for example, 10 bytes per row need
        // a 2-byte map.
        var mapLength = (bytesPerRow + 7) / 8; // MSB-first logical difference map

        for (var y = 1; y < rows; y++)
        {
            if (offset + mapLength > data.Length)
            {
                return false;
            }

            var map = data.Slice(offset, mapLength);
            offset += mapLength;
            Span<byte> curr = plane.AsSpan(y * bytesPerRow, bytesPerRow);
            // Start from the row above so that bytes whose map bit is clear keep the previous
            // row's value. Only flagged bytes are read from the data.
            prev.CopyTo(curr);
            for (var x = 0; x < bytesPerRow; x++)
            {
                // Map bits are read MSB first: row byte 0 is bit 7 of map byte 0, and row byte 8
                // is bit 7 of map byte 1.
                var bit = 7 - (x & 7);
                if ((map[x >> 3] & (1 << bit)) == 0)
                {
                    continue;
                }

                if (offset >= data.Length)
                {
                    return false;
                }

                // Changed bytes follow the map in row order, one per set bit. Running out of data
                // midway fails the whole plane.
                curr[x] = data[offset++];
            }

            // The finished row becomes the reference for the next row's difference map.
            curr.CopyTo(prev);
        }

        return true;
    }

    private static void BlitTile(int[] pixels, int width, int height, byte[][] planes,
        int bytesPerRow, int rows, int originX, int originY, int bitPlanes, int[] palette)
    {
        // Clips the tile's right edge to the image width. A tile is bytesPerRow × 8 pixels wide.
        var maxX = Math.Min(width, originX + bytesPerRow * 8);
        var maxY = Math.Min(height, originY + rows);
        for (var y = originY; y < maxY; y++)
        {
            var localY = y - originY;
            for (var x = originX; x < maxX; x++)
            {
                var localX = x - originX;
                var byteIndex = localY * bytesPerRow + (localX >> 3);
                // Pixels are MSB first within each byte. Plane p supplies bit p of the palette
                // index.
                var bit = 7 - (localX & 7);
                var value = 0;
                for (var p = 0; p < bitPlanes; p++)
                {
                    if ((planes[p][byteIndex] & (1 << bit)) != 0)
                    {
                        value |= 1 << p;
                    }
                }

                // Indices beyond the palette map to the last entry instead of indexing out of
                // range.
                if (value >= palette.Length)
                {
                    value = palette.Length - 1;
                }

                pixels[y * width + x] = palette[value];
            }
        }
    }

    private static bool TryDecodeAlphanumeric(byte[] file,
        System.Collections.Generic.Dictionary<int, (int size, int offset)> items, int headerOffset, (int size, int offset) dataItem,
        out byte[] png, out int width, out int height)
    {
        png = Array.Empty<byte>();
        width = height = 0;
        var widthChars = ReadU16(file, headerOffset + 18);
        var heightChars = ReadU16(file, headerOffset + 20);
        if (widthChars <= 0 || widthChars > 132 || heightChars <= 0 || heightChars > 66)
        {
            return false;
        }

        if (!items.TryGetValue(32768, out var run)
            || run.size <= 0 || run.offset < 0 || run.offset + run.size > file.Length)
        {
            // With no run item, the text is taken from after the 8-byte data item header. At least
            // one full row of characters must be present.
            if (dataItem.offset < 0 || dataItem.offset + 8 > file.Length) return false;
            var textOffset = dataItem.offset + 8;
            var count = Math.Min(widthChars * heightChars, file.Length - textOffset);
            if (count < widthChars) return false;
            run = (count, textOffset);
        }

        // Character cells are rendered with code page 437 glyphs.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var dosFontEncoding = System.Text.Encoding.GetEncoding(437);
        // Each cell is 8 × 16 pixels, so an 80 × 25 grid renders as 640 × 400.
        const int cellW = 8, cellH = 16;
        width = widthChars * cellW;
        height = heightChars * cellH;
        using var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bitmap);
        g.Clear(System.Drawing.Color.White);
        using var font = new System.Drawing.Font("Courier New", 10f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
        using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
        for (var row = 0; row < heightChars; row++)
        {
            for (var col = 0; col < widthChars; col++)
            {
                var index = row * widthChars + col;
                // A short run ends the current row. The remaining cells stay blank.
                if (index >= run.size) break;
                var code = file[run.offset + index];
                // NUL and space cells draw nothing on the white background.
                if (code == 0 || code == 0x20) continue;
                var glyph = dosFontEncoding.GetString(new[] { code });
                g.DrawString(glyph, font, brush, col * cellW, row * cellH);
            }
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        png = stream.ToArray();
        // Anything no larger than a bare PNG signature and header is treated as a failure.
        return png.Length > 16;
    }

    private static byte[] EncodePng(int[] pixels, int width, int height)
    {
        using var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // For 32bpp ARGB the stride is width × 4 bytes, so the pixel array can be copied in
            // one block.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        }
        finally
        {
            // Unlock even if the copy throws, so the bitmap can still be disposed.
            bitmap.UnlockBits(data);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Values are little-endian: the low byte comes first.
    /// </summary>
    private static int ReadU16(byte[] file, int offset)
        => file[offset] | (file[offset + 1] << 8);
}
