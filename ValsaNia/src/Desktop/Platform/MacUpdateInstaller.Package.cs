using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace ValsaNia.Desktop.Platform;

internal sealed partial class MacUpdateInstaller
{
    private const uint CpuTypeX64 = 0x01000007, CpuTypeArm64 = 0x0100000C;

    /// <summary>
    /// Reads the Mach-O header of the packaged executable: a thin 64-bit binary must be built for
    /// this architecture, a universal binary must contain it. Anything else is refused.
    /// </summary>
    internal static bool SupportsArchitecture(string executable, Architecture architecture)
    {
        uint wanted = architecture switch
        {
            Architecture.X64 => CpuTypeX64,
            Architecture.Arm64 => CpuTypeArm64,
            _ => 0
        };
        if (wanted == 0 || !File.Exists(executable)) return false;
        using var file = File.OpenRead(executable);
        Span<byte> header = stackalloc byte[8];
        if (file.Read(header) != 8) return false;
        // Thin 64-bit Mach-O, stored little-endian.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) == 0xFEEDFACF)
            return BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) == wanted;
        // Universal binary: a big-endian list of 20-byte architecture entries.
        if (BinaryPrimitives.ReadUInt32BigEndian(header) != 0xCAFEBABE) return false;
        var count = BinaryPrimitives.ReadUInt32BigEndian(header[4..]);
        Span<byte> entry = stackalloc byte[20];
        for (var i = 0; i < count && i < 16; i++)
        {
            if (file.Read(entry) != 20) return false;
            if (BinaryPrimitives.ReadUInt32BigEndian(entry) == wanted) return true;
        }
        return false;
    }
}
