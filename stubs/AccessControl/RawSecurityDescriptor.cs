// Stand-in for Windows' RawSecurityDescriptor (System.Security.AccessControl), compiled only off
// Windows, where the framework's type throws PlatformNotSupportedException. It turns the SDDL the
// drive engine uses (owner and group BA or WD, a DACL flagged P and AI, allow ACEs granting FA with
// the flags OI and CI) into Windows' self-relative binary form. Not Windows' code.
using System.Buffers.Binary;
using System.Text.RegularExpressions;

namespace System.Security.AccessControl;

public sealed class RawSecurityDescriptor
{
    private static readonly Dictionary<string, byte[]> Sids = new()
    {
        ["WD"] = Sid(1, 0),       // S-1-1-0, Everyone
        ["BA"] = Sid(5, 32, 544)  // S-1-5-32-544, Builtin Administrators
    };
    private const uint FileAllAccess = 0x1F01FF;
    private readonly byte[] _binary;

    public RawSecurityDescriptor(string sddlForm)
    {
        var match = Regex.Match(sddlForm, @"^O:(BA|WD)G:(BA|WD)D:(P)?(AI)?((?:\(A;(?:OI|CI)*;FA;;;(?:BA|WD)\))*)$");
        if (!match.Success)
        {
            throw new ArgumentException("Unsupported SDDL: " + sddlForm, nameof(sddlForm));
        }

        ushort control = 0x8004; // self-relative, DACL present
        if (match.Groups[3].Success) control |= 0x1000; // P: DACL protected
        if (match.Groups[4].Success) control |= 0x0400; // AI: DACL auto-inherited
        var owner = Sids[match.Groups[1].Value];
        var group = Sids[match.Groups[2].Value];
        var aces = Regex.Matches(match.Groups[5].Value, @"\(A;((?:OI|CI)*);FA;;;(BA|WD)\)")
            .Select(m => Ace(m.Groups[1].Value, Sids[m.Groups[2].Value])).ToList();

        // Header: revision, reserved, control, then the offsets of owner, group, SACL (none) and DACL.
        var header = new byte[20];
        header[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), control);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), header.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), header.Length + owner.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), header.Length + owner.Length + group.Length);

        // The DACL: revision, reserved, size, ACE count, reserved, then the ACEs.
        var dacl = new byte[8 + aces.Sum(a => a.Length)];
        dacl[0] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(dacl.AsSpan(2), (ushort)dacl.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(dacl.AsSpan(4), (ushort)aces.Count);
        aces.SelectMany(a => a).ToArray().CopyTo(dacl, 8);
        _binary = [.. header, .. owner, .. group, .. dacl];
    }

    public int BinaryLength => _binary.Length;

    public void GetBinaryForm(byte[] binaryForm, int offset) => _binary.CopyTo(binaryForm, offset);

    // An allow ACE: type 0, inheritance flags (OI 1, CI 2), size, access mask, then the SID.
    private static byte[] Ace(string flags, byte[] sid)
    {
        var ace = new byte[8 + sid.Length];
        ace[1] = (byte)((flags.Contains("OI") ? 0x01 : 0) | (flags.Contains("CI") ? 0x02 : 0));
        BinaryPrimitives.WriteUInt16LittleEndian(ace.AsSpan(2), (ushort)ace.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(ace.AsSpan(4), FileAllAccess);
        sid.CopyTo(ace, 8);
        return ace;
    }

    // S-1-<authority>-<sub authority>...: revision, count, 48-bit big-endian authority, then
    // little-endian 32-bit sub authorities.
    private static byte[] Sid(byte authority, params uint[] subAuthorities)
    {
        var sid = new byte[8 + 4 * subAuthorities.Length];
        sid[0] = 1;
        sid[1] = (byte)subAuthorities.Length;
        sid[7] = authority;
        for (int i = 0; i < subAuthorities.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(sid.AsSpan(8 + 4 * i), subAuthorities[i]);
        }
        return sid;
    }
}
