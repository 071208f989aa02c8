/*
 * Pulls the attachments out of an Outlook drag and returns each one as a name and its bytes. Read
 * first parses the FileGroupDescriptorW blob into a list of names. For each name it asks the COM
 * data object for FileContents at that index, accepting HGLOBAL, IStream or IStorage. It converts
 * whichever medium comes back into a byte array and releases the medium. Entries returned in any
 * other medium are skipped, so the result can be shorter than the name list. HasVirtualFiles is
 * the cheap test to run before calling Read.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace DALSARIO.M365Checker;

/// <summary>
/// Reads the attachments out of a message dragged straight from Outlook.
/// </summary>
/// <remarks>
/// A mail attachment is not a file, so an Outlook drag does not deliver one.
/// The drop is read through IDataObject::GetData directly, one item of
/// <c>FileContents</c> per entry in <c>FileGroupDescriptorW</c>.
/// </remarks>
internal static class OutlookDrop
{
    /// <summary>
    /// Frees the medium GetData hands back; Read calls it in a finally for every index, whether or
    /// not the bytes were taken.
    /// </summary>
    [DllImport("ole32.dll")] private static extern void ReleaseStgMedium(
        ref System.Runtime.InteropServices.ComTypes.STGMEDIUM pmedium);
    [DllImport("ole32.dll")] private static extern int CreateILockBytesOnHGlobal(
        IntPtr hGlobal, bool fDeleteOnRelease, out ILockBytes ppLkbyt);
    [DllImport("ole32.dll")] private static extern int StgCreateDocfileOnILockBytes(
        ILockBytes plkbyt, uint grfMode, uint reserved, out IStorage ppstgOpen);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr hMem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr hMem);
    [DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr hMem);

    /// <summary>True when the drop carries at least one embedded attachment.</summary>
    public static bool HasVirtualFiles(System.Windows.IDataObject d) =>
        d.GetDataPresent("FileGroupDescriptorW") && d.GetDataPresent("FileContents");

    /// <summary>The attachments as name and bytes, in descriptor order.</summary>
    public static List<(string Name, byte[] Bytes)> Read(System.Windows.IDataObject data)
    {
        var files = new List<(string, byte[])>();

        // Without a descriptor there are no names to pair with contents, so an empty list is
        // returned rather than an error.
        if (data.GetData("FileGroupDescriptorW") is not MemoryStream descriptor)
            return files;
        var names = ReadDescriptor(descriptor.ToArray());

        // The WPF IDataObject cannot ask for one item by index, so the COM interface is used to
        // set lindex.
        var raw = (System.Runtime.InteropServices.ComTypes.IDataObject)data;
        // FORMATETC.cfFormat is a short, hence the narrowing of the registered format id.
        var contentsFormat = (short)DataFormats.GetDataFormat("FileContents").Id;

        for (int i = 0; i < names.Count; i++)
        {
            var fmt = new System.Runtime.InteropServices.ComTypes.FORMATETC
            {
                cfFormat = contentsFormat,
                dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT,
                lindex   = i,
                ptd      = IntPtr.Zero,
                tymed    = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL
                         | System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTREAM
                         | System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTORAGE,
            };
            raw.GetData(ref fmt, out var medium);
            try
            {
                // The sender picks one of the offered media, so the branch follows the tymed
                // actually returned, not the one requested.
                byte[]? bytes = medium.tymed switch
                {
                    System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTREAM  => FromStream(medium.unionmember),
                    System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL  => FromHGlobal(medium.unionmember),
                    System.Runtime.InteropServices.ComTypes.TYMED.TYMED_ISTORAGE => FromStorage(medium.unionmember),
                    _ => null,
                };
                if (bytes != null)
                    files.Add((names[i], bytes));
            }
            finally
            {
                ReleaseStgMedium(ref medium);
            }
        }
        return files;
    }

    /// <summary>
    /// The blob is a 4-byte count followed by 592-byte records, each holding the name at offset 72
    /// in 520 bytes (260 UTF-16 chars). For example, record 1's name starts at 4 + 592 + 72 = 668.
    /// The loop stops early when a whole record would run past the blob, so a short blob yields
    /// fewer names than count. Each name is cut at its first NUL.
    /// </summary>
    private static List<string> ReadDescriptor(byte[] d)
    {
        var names = new List<string>();
        if (d.Length < 4) return names;
        int count = BitConverter.ToInt32(d, 0);
        for (int i = 0; i < count && 4 + (i + 1) * 592 <= d.Length; i++)
        {
            var s = System.Text.Encoding.Unicode.GetString(d, 4 + i * 592 + 72, 520);
            int z = s.IndexOf('\0');
            names.Add(z >= 0 ? s[..z] : s);
        }
        return names;
    }

    /// <summary>An IStorage is a compound file, not raw bytes; Outlook hands an
    /// .msg attachment (itself a compound file) over this way. Rehome it onto an
    /// HGLOBAL-backed ILockBytes so the bytes can be read like any other.</summary>
    private static byte[]? FromStorage(IntPtr punk)
    {
        var src = (IStorage)Marshal.GetObjectForIUnknown(punk);
        ILockBytes? lkb = null;
        IStorage?   dst = null;
        try
        {
            // delete-on-release so the allocation is freed with the object; the
            // compound file is committed before it is read back out.
            Marshal.ThrowExceptionForHR(
                CreateILockBytesOnHGlobal(IntPtr.Zero, true, out lkb));
            Marshal.ThrowExceptionForHR(
                StgCreateDocfileOnILockBytes(lkb, 0x00001012 /*READWRITE|SHARE_EXCL|CREATE*/, 0, out dst));
            // With no exclusions, the whole storage tree is copied into dst. Commit then writes it
            // into the lock bytes, which must happen before its size is read.
            src.CopyTo(0, IntPtr.Zero, IntPtr.Zero, dst);
            dst.Commit(0);

            lkb.Stat(out var st, 1);
            var bytes = new byte[st.cbSize];
            lkb.ReadAt(0, bytes, bytes.Length, out _);
            return bytes;
        }
        finally
        {
            // Released in reverse order of creation; src is released even when creating lkb or dst
            // throws.
            if (dst != null) Marshal.ReleaseComObject(dst);
            if (lkb != null) Marshal.ReleaseComObject(lkb);
            Marshal.ReleaseComObject(src);
        }
    }

    /// <summary>An IStream is a live stream with no fixed length of its own; read it to the end.</summary>
    private static byte[]? FromStream(IntPtr punk)
    {
        var s = (System.Runtime.InteropServices.ComTypes.IStream)Marshal.GetObjectForIUnknown(punk);
        try
        {
            s.Stat(out var st, 1);
            // cbSize is a 64-bit hint, so the initial capacity is capped to fit an int; the stream
            // is still read until it reports no more bytes.
            using var ms = new MemoryStream((int)Math.Min(st.cbSize, int.MaxValue));
            var chunk = new byte[64 * 1024];
            // Read writes its bytes-read count into this 4-byte unmanaged slot; a count of zero
            // ends the loop.
            IntPtr got = Marshal.AllocCoTaskMem(4);
            try
            {
                for (;;)
                {
                    s.Read(chunk, chunk.Length, got);
                    int n = Marshal.ReadInt32(got);
                    if (n <= 0) break;
                    ms.Write(chunk, 0, n);
                }
            }
            finally { Marshal.FreeCoTaskMem(got); }
            return ms.ToArray();
        }
        finally { Marshal.ReleaseComObject(s); }
    }

    private static byte[] FromHGlobal(IntPtr h)
    {
        // The whole block, as sized by GlobalSize, is copied while locked.
        int len = (int)GlobalSize(h);
        var p = GlobalLock(h);
        try
        {
            var bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            return bytes;
        }
        finally { GlobalUnlock(h); }
    }

    /// <summary>
    /// Members must keep this order because COM calls go by vtable slot; only ReadAt and Stat are
    /// used here.
    /// </summary>
    [ComImport, Guid("0000000a-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ILockBytes
    {
        void ReadAt(long ulOffset,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv, int cb, out int pcbRead);
        void WriteAt(long ulOffset, IntPtr pv, int cb, out int pcbWritten);
        void Flush();
        void SetSize(long cb);
        void LockRegion(long libOffset, long cb, int dwLockType);
        void UnlockRegion(long libOffset, long cb, int dwLockType);
        void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag);
    }

    /// <summary>
    /// The parameterless members only reserve vtable slots so that CopyTo and Commit map to the
    /// right entries; calling them would not match the native signatures.
    /// </summary>
    [ComImport, Guid("0000000b-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IStorage
    {
        void CreateStream();
        void OpenStream();
        void CreateStorage();
        void OpenStorage();
        void CopyTo(int ciidExclude, IntPtr rgiidExclude, IntPtr snbExclude, IStorage pstgDest);
        void MoveElementTo();
        void Commit(int grfCommitFlags);
        void Revert();
        void EnumElements();
        void DestroyElement();
        void RenameElement();
        void SetElementTimes();
        void SetClass();
        void SetStateBits();
        void Stat();
    }
}
