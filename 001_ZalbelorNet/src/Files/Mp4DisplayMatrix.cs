/*
 * Reads the display rotation of an MP4 track from the file's leading bytes. RotationDegrees checks
 * the input and turns read errors into 0, then FindMoovRotation walks the top-level boxes, steps
 * into the first moov box, and tries each trak's tkhd in order. Boxes yields each box's type and
 * content range, so the box levels are nested loops rather than recursion. TrackRotation locates
 * the matrix and dimensions inside tkhd and returns null for tracks it cannot use, which lets the
 * search move on to the next track.
 */
namespace Zalbelor.Net.Files;

using System.Text;

/// <summary>
/// Minimal ISO-BMFF reader for MP4 track display rotation. Walks box headers from the start of the
/// file; navigates <c>moov/trak/tkhd</c> to find the track header's transformation matrix; decodes
/// the first two matrix elements into a 90°-quantised rotation. Corrupt or truncated input yields 0.
/// </summary>
public static class Mp4DisplayMatrix
{
    /// <summary>Rotation in degrees of the first track with non-zero dimensions in an MP4 prefix, or 0.</summary>
    public static int RotationDegrees(byte[] data)
    {
        // Null input or input under 16 bytes gives 0 without parsing.
        if (data == null || data.Length < 16)
        {
            return 0;
        }

        try
        {
            return FindMoovRotation(data, 0, data.Length);
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
        {
            return 0;
        }
    }

    private static int FindMoovRotation(byte[] d, int start, int end)
    {
        foreach (var (type, contentStart, contentEnd) in Boxes(d, start, end))
        {
            if (type == "moov")
            {
                foreach (var (child, childStart, childEnd) in Boxes(d, contentStart, contentEnd))
                {
                    if (child != "trak") continue;
                    foreach (var (inner, innerStart, innerEnd) in Boxes(d, childStart, childEnd))
                    {
                        if (inner == "tkhd" && TrackRotation(d, innerStart, innerEnd) is { } rotation)
                        {
                            return rotation;
                        }
                    }
                }

                // Only the first moov box is searched; if none of its tracks yields a rotation the
                // result is 0, and later boxes are not examined.
                return 0;
            }
        }

        return 0;
    }

    private static int? TrackRotation(byte[] d, int start, int end)
    {
        if (start + 4 > end)
        {
            return null;
        }

        var version = d[start];
        // tkhd is a full box, so 4 bytes of version and flags come first, then the times, track id
        // and duration fields (32 bytes in version 1, 20 in version 0), then 16 bytes of reserved,
        // layer, group and volume fields. For version 0 at offset s, the matrix is at s+40 and the
        // dimensions are at s+76.
        var matrix = start + 4 + (version == 1 ? 32 : 20) + 16;
        var dims = matrix + 36;

        if (dims + 8 > end)
        {
            return null;
        }

        var width = ReadU32(d, dims);
        var height = ReadU32(d, dims + 4);

        // Tracks with zero width or height, such as audio tracks, return null so the caller tries
        // the next tkhd.
        if (width == 0 || height == 0)
        {
            return null;
        }

        var a = ReadFixed1616(d, matrix);
        var b = ReadFixed1616(d, matrix + 4);
        // a and b are the first matrix row, so Atan2 gives the rotation angle; a=0, b=1 gives 90,
        // and a=0, b=-1 gives -90, which becomes 270 below.
        var degrees = (int)Math.Round(Math.Atan2(b, a) * 180.0 / Math.PI) % 360;

        if (degrees < 0)
        {
            degrees += 360;
        }

        // Any angle that is not an exact quarter turn, including 0, is reported as 0.
        return degrees is 90 or 180 or 270 ? degrees : 0;
    }

    private static IEnumerable<(string Type, int ContentStart, int ContentEnd)> Boxes(byte[] d, int start, int end)
    {
        var p = start;
        while (p + 8 <= end)
        {
            long size = ReadU32(d, p);
            var type = Encoding.ASCII.GetString(d, p + 4, 4);
            int headerSize = 8;

            // A size of 1 means a 64-bit size follows the type; a size of 0 means the box runs to
            // the end of the range.
            if (size == 1)
            {
                if (p + 16 > end)
                {
                    yield break;
                }

                size = (long)ReadU64(d, p + 8);
                headerSize = 16;
            }
            else if (size == 0)
            {
                size = end - p;
            }

            // Sizes smaller than the header or reaching past the end stop the walk, which also
            // prevents a zero-length box from looping forever.
            if (size < headerSize || p + size > end)
            {
                yield break;
            }

            yield return (type, p + headerSize, (int)(p + size));
            p += (int)size;
        }
    }

    private static uint ReadU32(byte[] d, int i) =>
        (uint)d[i] << 24 | (uint)d[i + 1] << 16 | (uint)d[i + 2] << 8 | d[i + 3];

    private static ulong ReadU64(byte[] d, int i) =>
        (ulong)ReadU32(d, i) << 32 | ReadU32(d, i + 4);

    /// <summary>
    /// Signed 16.16 fixed point: 0x00010000 gives 1.0 and 0xFFFF0000 gives -1.0.
    /// </summary>
    private static double ReadFixed1616(byte[] d, int i) =>
        unchecked((int)ReadU32(d, i)) / 65536.0;
}
