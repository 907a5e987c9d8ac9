using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace PrisonTimeMod;

/// <summary>Embedded resources stored gzipped.</summary>
internal static class ResGz
{
    /// <summary>The resource, decompressed as it is read; null when the assembly doesn't hold it.</summary>
    public static Stream Open(Assembly asm, string name)
    {
        var s = asm.GetManifestResourceStream(name);
        return s == null ? null : new GZipStream(s, CompressionMode.Decompress);
    }
}
