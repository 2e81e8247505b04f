using System;
using System.IO;
using System.Text;

namespace FastFolder.Setup;

/// <summary>Writes .lnk files in the Shell Link binary format ([MS-SHLLINK]) directly, with no
/// COM: the same bytes that IShellLink would save.</summary>
static class Shortcuts
{
    private static readonly Guid ShellLinkClsid = new("00021401-0000-0000-C000-000000000046");

    // LinkFlags
    private const int HasLinkInfo = 0x02, HasName = 0x04, HasWorkingDir = 0x10,
                      HasIconLocation = 0x40, IsUnicode = 0x80;

    /// <summary>Creates <paramref name="lnkPath"/>, replacing any file already there.</summary>
    public static void Create(string lnkPath, string targetPath, string workingDir,
                              string description, string iconPath)
    {
        // The header's first field is its own size, always 0x4C. LinkInfo starts right after it,
        // because no IDList flag is set.
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);

        // ShellLinkHeader
        w.Write(0x4C);
        w.Write(ShellLinkClsid.ToByteArray());
        // HasName, HasWorkingDir and HasIconLocation each promise one StringData entry, in the
        // order written below.
        w.Write(HasLinkInfo | HasName | HasWorkingDir | HasIconLocation | IsUnicode);
        w.Write(0x20);                 // FileAttributes: FILE_ATTRIBUTE_ARCHIVE
        w.Write(new byte[24]);         // creation, access and write times: unknown
        w.Write(0);                    // FileSize
        w.Write(0);                    // IconIndex
        w.Write(1);                    // ShowCommand: SW_SHOWNORMAL
        w.Write(new byte[12]);         // HotKey and reserved

        WriteLinkInfo(w, targetPath);

        // StringData, in the order the format fixes
        foreach (var s in new[] { description, workingDir, iconPath })
        {
            // The count is in UTF-16 units, as string.Length counts them, with no terminating
            // null.
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
        // A 32-bit zero ends the extra data, with no blocks before it.
        w.Write(0);                    // TerminalBlock
        w.Flush();

        // Built in memory first, so the file is written in one go.
        File.WriteAllBytes(lnkPath, ms.ToArray());
    }

    /// <summary>A LinkInfo naming the target as a local path, in ANSI and in Unicode.</summary>
    private static void WriteLinkInfo(BinaryWriter w, string target)
    {
        // Offsets count from the start of LinkInfo. A header of 0x24 is needed for the Unicode
        // offset fields to be present.
        const int headerSize = 0x24, volumeIdSize = 0x11;
        var ansi = Encoding.Default.GetBytes(target + "\0");
        var unicode = Encoding.Unicode.GetBytes(target + "\0");
        // For "C:\A" with one byte per ANSI char: base path at 53, suffix at 58, Unicode path at
        // 59, Unicode suffix at 69, size 71.
        var basePath = headerSize + volumeIdSize;
        var suffix = basePath + ansi.Length;
        // The empty ANSI suffix is one zero byte.
        var basePathUnicode = suffix + 1;
        var suffixUnicode = basePathUnicode + unicode.Length;

        // The 2 covers the empty Unicode suffix, a two-byte zero.
        w.Write(suffixUnicode + 2);     // LinkInfoSize
        w.Write(headerSize);
        w.Write(1);                     // LinkInfoFlags: VolumeIDAndLocalBasePath
        w.Write(headerSize);            // VolumeIDOffset
        w.Write(basePath);
        w.Write(0);                     // CommonNetworkRelativeLinkOffset
        w.Write(suffix);
        w.Write(basePathUnicode);
        w.Write(suffixUnicode);

        // VolumeID: a fixed drive with no label
        w.Write(volumeIdSize);
        // VolumeID is five 32-bit fields and the label byte: 17 bytes.
        w.Write(3);                     // DRIVE_FIXED
        w.Write(0);                     // DriveSerialNumber
        // The label sits at byte 16 of VolumeID, and it is the single zero byte written next, so
        // it is empty.
        w.Write(0x10);                  // VolumeLabelOffset
        w.Write((byte)0);

        w.Write(ansi);
        w.Write((byte)0);               // CommonPathSuffix: empty
        w.Write(unicode);
        w.Write((short)0);              // CommonPathSuffixUnicode: empty
    }
}
