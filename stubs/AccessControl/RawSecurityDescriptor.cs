// Stand-in for Windows' RawSecurityDescriptor (System.Security.AccessControl), compiled only off
// Windows, where the framework's type throws PlatformNotSupportedException. It turns the part of
// SDDL the drive engine uses (owner, group, and a DACL of allow/deny ACEs naming well-known SIDs
// by alias or S-1-... and file rights) into Windows' self-relative binary form. Not Windows' code.
using System.Buffers.Binary;
using System.Text.RegularExpressions;

namespace System.Security.AccessControl;

public sealed class RawSecurityDescriptor
{
    private static readonly Dictionary<string, string> SidAliases = new()
    {
        ["WD"] = "S-1-1-0", ["CO"] = "S-1-3-0", ["CG"] = "S-1-3-1", ["AU"] = "S-1-5-11", ["SY"] = "S-1-5-18",
        ["LS"] = "S-1-5-19", ["NS"] = "S-1-5-20", ["BA"] = "S-1-5-32-544", ["BU"] = "S-1-5-32-545"
    };
    private static readonly Dictionary<string, uint> Rights = new()
    {
        ["FA"] = 0x1F01FF, ["FR"] = 0x120089, ["FW"] = 0x120116, ["FX"] = 0x1200A0,
        ["GA"] = 0x10000000, ["GX"] = 0x20000000, ["GW"] = 0x40000000, ["GR"] = 0x80000000
    };
    private static readonly Dictionary<string, byte> AceFlags = new()
    {
        ["OI"] = 0x01, ["CI"] = 0x02, ["NP"] = 0x04, ["IO"] = 0x08, ["ID"] = 0x10
    };
    private readonly byte[] _binary;

    public RawSecurityDescriptor(string sddlForm)
    {
        var match = Regex.Match(sddlForm,
            @"^(?:O:(?<owner>[A-Z]{2}|S(?:-\d+)+))?(?:G:(?<group>[A-Z]{2}|S(?:-\d+)+))?(?:D:(?<flags>(?:P|AI|AR)*)(?<aces>(?:\([^()]*\))*))?$");
        if (!match.Success)
        {
            throw new ArgumentException("Unsupported SDDL: " + sddlForm, nameof(sddlForm));
        }

        ushort control = 0x8000; // self-relative
        byte[]? dacl = null;
        if (match.Groups["aces"].Success)
        {
            control |= 0x0004; // DACL present
            foreach (Match flag in Regex.Matches(match.Groups["flags"].Value, "P|AI|AR"))
            {
                control |= flag.Value switch { "P" => 0x1000, "AI" => 0x0400, _ => 0x0100 };
            }
            dacl = Acl(Regex.Matches(match.Groups["aces"].Value, @"\(([^()]*)\)").Select(m => Ace(m.Groups[1].Value)).ToList());
        }
        var owner = match.Groups["owner"].Success ? Sid(match.Groups["owner"].Value) : null;
        var group = match.Groups["group"].Success ? Sid(match.Groups["group"].Value) : null;

        // Header: revision, reserved, control, then the offsets of owner, group, SACL and DACL.
        var parts = new List<byte[]>();
        var header = new byte[20];
        header[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), control);
        int offset = header.Length;
        foreach (var (part, slot) in new[] { (owner, 4), (group, 8), (dacl, 16) })
        {
            if (part is null) continue;
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(slot), offset);
            parts.Add(part);
            offset += part.Length;
        }
        _binary = [.. header, .. parts.SelectMany(p => p)];
    }

    public int BinaryLength => _binary.Length;

    public void GetBinaryForm(byte[] binaryForm, int offset) => _binary.CopyTo(binaryForm, offset);

    private static byte[] Acl(List<byte[]> aces)
    {
        var acl = new byte[8 + aces.Sum(a => a.Length)];
        acl[0] = 2; // ACL revision
        BinaryPrimitives.WriteUInt16LittleEndian(acl.AsSpan(2), (ushort)acl.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(acl.AsSpan(4), (ushort)aces.Count);
        aces.SelectMany(a => a).ToArray().CopyTo(acl, 8);
        return acl;
    }

    // type;flags;rights;object guid;inherit object guid;account
    private static byte[] Ace(string text)
    {
        var fields = text.Split(';');
        if (fields.Length != 6 || fields[3].Length > 0 || fields[4].Length > 0)
        {
            throw new ArgumentException("Unsupported ACE: " + text);
        }
        byte type = fields[0] switch { "A" => 0, "D" => 1, _ => throw new ArgumentException("Unsupported ACE type: " + fields[0]) };
        byte flags = 0;
        for (int i = 0; i < fields[1].Length; i += 2)
        {
            flags |= AceFlags[fields[1].Substring(i, 2)];
        }
        uint mask = 0;
        if (fields[2].StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            mask = Convert.ToUInt32(fields[2], 16);
        }
        else
        {
            for (int i = 0; i < fields[2].Length; i += 2)
            {
                mask |= Rights[fields[2].Substring(i, 2)];
            }
        }
        var sid = Sid(fields[5]);
        var ace = new byte[8 + sid.Length];
        ace[0] = type;
        ace[1] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(ace.AsSpan(2), (ushort)ace.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(ace.AsSpan(4), mask);
        sid.CopyTo(ace, 8);
        return ace;
    }

    // S-1-<authority>-<sub authority>...: revision, count, 48-bit big-endian authority, then
    // little-endian 32-bit sub authorities.
    private static byte[] Sid(string text)
    {
        var parts = SidAliases.GetValueOrDefault(text, text).Split('-');
        if (parts.Length < 3 || parts[0] != "S" || parts[1] != "1")
        {
            throw new ArgumentException("Unsupported SID: " + text);
        }
        var sid = new byte[8 + 4 * (parts.Length - 3)];
        sid[0] = 1;
        sid[1] = (byte)(parts.Length - 3);
        var authority = ulong.Parse(parts[2]);
        for (int i = 0; i < 6; i++)
        {
            sid[2 + i] = (byte)(authority >> (8 * (5 - i)));
        }
        for (int i = 3; i < parts.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(sid.AsSpan(8 + 4 * (i - 3)), uint.Parse(parts[i]));
        }
        return sid;
    }
}
