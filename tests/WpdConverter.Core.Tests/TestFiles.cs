using System.Text;

namespace WpdConverter.Core.Tests;

/// <summary>A temporary folder for one test's files, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("wsconv-test-").FullName;

    public string File(string name, byte[] content)
    {
        string path = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllBytes(path, content);
        return path;
    }

    public string File(string name, string content) => File(name, Encoding.Latin1.GetBytes(content));

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Builds DOS WordStar bytes.</summary>
public static class WordStarBytes
{
    public static byte[] Latin(string text) => Encoding.Latin1.GetBytes(text);

    /// <summary>A release 5+ symmetrical sequence: 1Dh, length, type, data, length, 1Dh.</summary>
    public static byte[] Sequence(byte type, params byte[] data)
    {
        int length = data.Length + 4;
        byte low = (byte)length, high = (byte)(length >> 8);
        return [0x1D, low, high, type, .. data, low, high, 0x1D];
    }

    /// <summary>The release header sequence; <paramref name="styleLibrary"/> is its pointer at +12.</summary>
    public static byte[] Header(byte release, uint styleLibrary = 0)
    {
        var data = new byte[124];
        data[0] = release;
        BitConverter.GetBytes(styleLibrary).CopyTo(data, 12);
        return Sequence(0x80, data);
    }

    public static byte[] Join(params object[] parts) =>
        parts.SelectMany(p => p as byte[] ?? Latin((string)p)).ToArray();
}
