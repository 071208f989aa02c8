/*
 * Parses an OLE2 compound file held fully in memory and exposes its directory and the contents of
 * its streams. The constructor works in a fixed order: it checks the header, collects FAT sector
 * numbers from the header and the DIFAT chain, builds the FAT, reads the directory chain into
 * Entries, then loads the mini stream and the mini FAT. That order matters because ReadChain needs
 * _fat, and the mini data needs the root entry. Read then follows a stream's chain through either
 * the FAT or the mini FAT, depending on the stream's size, and Children walks a storage's sibling
 * tree. Every chain walk stops at negative sector numbers and at any repeated sector, so cyclic or
 * truncated files end early instead of looping.
 */
using System.Buffers.Binary;

namespace DALSARIO.M365Checker.Core.Mail;

/// <summary>
/// OLE2-CFB-Container (Compound File Binary) — das Format, in dem Outlook
/// .msg-Dateien gespeichert sind. Liest FAT/Mini-FAT für 512- und 4096-
/// Byte-Sectors, das Verzeichnis und alle Streams. Der Container ist das
/// öffentlich (MS-CFB) spezifizierte Element des OLE-Standards.
/// </summary>
public sealed class CompoundFile
{
    /// <summary>
    /// One 128-byte directory record. Left, Right and Child are indexes into Entries, and negative
    /// values mean no link.
    /// </summary>
    public sealed class Entry
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public int Type { get; init; } // 1 = storage, 2 = stream, 5 = root storage
        public int Left { get; init; }
        public int Right { get; init; }
        public int Child { get; init; }
        public int Start { get; init; }
        public long Size { get; init; }
        public bool IsStorage => Type is 1 or 5;
    }

    public List<Entry> Entries { get; } = [];
    /// <summary>
    /// The constructor throws when the directory is empty, so Entries[0] exists for every
    /// constructed instance.
    /// </summary>
    public Entry Root => Entries[0];

    private readonly byte[] _data;
    private readonly int _sectorSize;
    private readonly int _miniSectorSize;
    /// <summary>
    /// Streams smaller than this value live in the mini stream; streams of equal or larger size use
    /// the regular FAT.
    /// </summary>
    private readonly uint _cutoff;
    private readonly int[] _fat;
    private readonly int[] _miniFat;
    /// <summary>
    /// Holds the whole mini stream, read from the root entry's chain. Mini sector s starts at byte
    /// s * _miniSectorSize.
    /// </summary>
    private readonly byte[] _mini;

    private static readonly byte[] Magic =
        [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>
    /// Requires at least one full 512-byte header, whose first eight bytes must match the
    /// signature.
    /// </summary>
    public static bool IsCompoundFile(byte[] data) =>
        data.Length >= 512 && data.AsSpan(0, 8).SequenceEqual(Magic);

    public CompoundFile(byte[] data)
    {
        if (!IsCompoundFile(data)) throw new InvalidDataException("Keine OLE-Datei.");
        _data = data;
        // Header bytes 30 and 32 give the sector and mini sector sizes as powers of two; shift 9
        // gives 512 and shift 12 gives 4096. The range check keeps sizes between 128 and 65536
        // bytes, and mini sizes between 4 and 4096 bytes.
        ushort shift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(30));
        ushort miniShift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(32));
        if (shift is < 7 or > 16 || miniShift is < 2 or > 12)
            throw new InvalidDataException("Ungueltige Sektorgroesse.");
        _sectorSize = 1 << shift;
        _miniSectorSize = 1 << miniShift;

        int dirStart = I32(data, 48);
        _cutoff = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(56));
        int miniStart = I32(data, 60);
        int difStart = I32(data, 68);
        int numDif = I32(data, 72);

        // DIFAT: die ersten 109 FAT-Sector-Nummern liegen im Header, der Rest
        // über die DIFAT-Kette.
        int maxFatSectors = (data.Length + _sectorSize - 1) / _sectorSize;
        // The list of FAT sectors is capped at the number of sectors the file can hold, rounded
        // up; a 1,000,000-byte file with 512-byte sectors allows 1954. Negative header slots are
        // skipped.
        var fatSectors = new List<int>();
        for (int i = 0; i < 109 && fatSectors.Count < maxFatSectors; i++)
        {
            int s = I32(data, 76 + 4 * i);
            if (s >= 0) fatSectors.Add(s);
        }
        var seenDif = new HashSet<int>();
        // Each DIFAT sector holds sectorSize/4 - 1 FAT sector numbers, and its last 4 bytes give
        // the next DIFAT sector. The walk stops at a negative link, after numDif or 100000
        // sectors, on a repeated sector, or at the cap.
        for (int d = difStart, n = 0;
             d >= 0 && n < numDif && n < 100000 && seenDif.Add(d) && fatSectors.Count < maxFatSectors;
             n++)
        {
            int off = SectorOffset(d);
            if (off < 0 || off > data.Length - _sectorSize) break;
            for (int i = 0; i < _sectorSize / 4 - 1 && fatSectors.Count < maxFatSectors; i++)
            {
                int s = I32(data, off + 4 * i);
                if (s >= 0) fatSectors.Add(s);
            }
            d = I32(data, off + _sectorSize - 4);
        }

        int entriesPerSector = _sectorSize / 4;
        _fat = new int[fatSectors.Count * entriesPerSector];
        // Filling with -1 makes the slots of unreadable FAT sectors act as chain ends.
        Array.Fill(_fat, -1);
        for (int i = 0; i < fatSectors.Count; i++)
        {
            int off = SectorOffset(fatSectors[i]);
            // FAT sectors lying beyond the data are skipped, so their slots stay at -1.
            if (off < 0 || off > data.Length - _sectorSize) continue;
            // The offset is in bytes: i * _sectorSize bytes equals i * entriesPerSector ints.
            Buffer.BlockCopy(data, off, _fat, i * _sectorSize, _sectorSize);
        }

        // Passing -1 reads the directory chain to its end. Every 128 bytes form one entry, and a
        // trailing partial record is ignored.
        var dir = ReadChain(dirStart, -1);
        for (int o = 0; o + 128 <= dir.Length; o += 128)
        {
            // The name length at offset 64 counts bytes including the terminating UTF-16 null,
            // hence the minus 2. Lengths outside 2..64 give an empty name.
            ushort nameLen = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(o + 64));
            string name = nameLen >= 2 && nameLen <= 64
                ? System.Text.Encoding.Unicode.GetString(dir, o, nameLen - 2)
                : "";
            // Type is at offset 66, the left, right and child IDs at 68, 72 and 76, the start
            // sector at 116 and the 32-bit size at 120. Id is the position in the directory, which
            // is what those links refer to.
            Entries.Add(new Entry
            {
                Id = Entries.Count,
                Name = name,
                Type = dir[o + 66],
                Left = I32(dir, o + 68),
                Right = I32(dir, o + 72),
                Child = I32(dir, o + 76),
                Start = I32(dir, o + 116),
                Size = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(o + 120)),
            });
        }
        if (Entries.Count == 0) throw new InvalidDataException("OLE-Datei ohne Verzeichnis.");

        // The root entry's start and size describe the mini stream, which is stored in regular
        // sectors.
        _mini = ReadChain(Root.Start, Root.Size);

        var miniFatRaw = ReadChain(miniStart, -1);
        _miniFat = new int[miniFatRaw.Length / 4];
        // Up to three trailing bytes that do not fill a whole int are dropped.
        Buffer.BlockCopy(miniFatRaw, 0, _miniFat, 0, _miniFat.Length * 4);
    }

    private static int I32(byte[] b, int off) =>
        BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(off));

    /// <summary>
    /// Sector 0 begins after the header slot, so sector n starts at (n+1) * sectorSize; with
    /// 512-byte sectors, sector 3 starts at 2048. Negative sectors give -1, and large products are
    /// clamped to int.MaxValue so that callers' bounds checks reject them.
    /// </summary>
    private int SectorOffset(int sector) =>
        sector < 0 ? -1 : (int)Math.Min(int.MaxValue, ((long)sector + 1) * _sectorSize);

    /// <summary>Liest eine Sektor-Kette vollständig; size &gt;= 0 kürzt auf die Nutzdatenlänge.</summary>
    private byte[] ReadChain(int start, long size)
    {
        var ms = new MemoryStream();
        int s = start;
        var seen = new HashSet<int>();
        // Stops at a negative link, at an index beyond the FAT, or at a sector already visited.
        for (; s >= 0 && s < _fat.Length && seen.Add(s); s = _fat[s])
        {
            int off = SectorOffset(s);
            if (off < 0 || off >= _data.Length) break;
            // A final sector cut short by the end of the file contributes only the bytes that are
            // present.
            ms.Write(_data, off, Math.Min(_sectorSize, _data.Length - off));
            if (size >= 0 && ms.Length >= size) break;
        }
        var data = ms.ToArray();
        // With a known size, the surplus is cut off. Size 700 with 512-byte sectors reads two
        // sectors (1024 bytes) and returns the first 700.
        return size >= 0 && data.Length > size ? data[..(int)size] : data;
    }

    public byte[] Read(Entry e)
    {
        // Storages have no content of their own.
        if (e.IsStorage) return [];
        if (e.Size >= _cutoff) return ReadChain(e.Start, e.Size);
        var ms = new MemoryStream();
        var seen = new HashSet<int>();
        // The mini chain follows _miniFat and stops once Size bytes are gathered, or at a
        // negative, out-of-range or repeated link.
        for (int s = e.Start;
             s >= 0 && s < _miniFat.Length && ms.Length < e.Size && seen.Add(s);
             s = _miniFat[s])
        {
            long off = (long)s * _miniSectorSize;
            if (off >= _mini.Length) break;
            ms.Write(_mini, (int)off, (int)Math.Min(_miniSectorSize, _mini.Length - off));
        }
        var data = ms.ToArray();
        return data.Length > e.Size ? data[..(int)e.Size] : data;
    }

    /// <summary>
    /// Verzeichniseinträge eines Storage als Name→Eintrag. Outlook-MSGs sind
    /// klein (selten hunderte Einträge), Namen sind im Format eindeutig.
    /// </summary>
    public Dictionary<string, Entry> Children(Entry storage)
    {
        // Names compare case-insensitively; with duplicate names, TryAdd keeps the first entry
        // reached.
        var result = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<int>();
        var seen = new HashSet<int>();
        // A storage's Child is the root of a tree of its children linked by Left and Right. An
        // explicit stack with a visited set walks that tree without recursion and skips cycles and
        // invalid indexes.
        if (storage.Child >= 0) stack.Push(storage.Child);
        while (stack.Count > 0)
        {
            int id = stack.Pop();
            if (id < 0 || id >= Entries.Count || !seen.Add(id)) continue;
            var e = Entries[id];
            result.TryAdd(e.Name, e);
            if (e.Left >= 0) stack.Push(e.Left);
            if (e.Right >= 0) stack.Push(e.Right);
        }
        return result;
    }
}
