/*
 * Wraps the Win32 and NT calls the rest of the program needs: the current session's sign-in time,
 * signature checks of a file with a catalog fallback, shortcut and indirect-string reading,
 * service start settings and service process ids, and a snapshot of every process with its image
 * path and command line. Signature runs Verify on the file first and hands unsigned answers to
 * FromCatalog, which runs Verify again against the catalog that lists the file's hash. Both build
 * their WinVerifyTrust inputs in a Mem that frees every unmanaged block on Dispose. The struct
 * layouts below must match the native ones field for field, since several calls read output by
 * hand at fixed offsets.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using IPersistFile = System.Runtime.InteropServices.ComTypes.IPersistFile;

namespace Kickoff.Core;

/// <summary>
/// The Win32 calls Kickoff makes itself: sign-in time, signatures, shortcuts, services and processes.
/// Every struct here is declared with IntPtr/UIntPtr for pointer-sized fields, so the marshaller lays it
/// out for 32-bit and 64-bit alike; offsets read by hand are commented where they are used.
/// </summary>
public static class Native
{
    /// <summary>
    /// One row of the process snapshot. Created is the kernel CreateTime, CpuTicks is kernel plus
    /// user time (both in the kernel's 100-nanosecond units), and ReadBytes/WriteBytes are the I/O
    /// transfer counts.
    /// </summary>
    public readonly record struct Proc(int Pid, int ParentPid, long Created, string Name, long CpuTicks, long ReadBytes, long WriteBytes);

    /// <summary>
    /// Evaluated on the first read of IsAdmin only, then cached for every later read.
    /// </summary>
    static readonly Lazy<bool> _isAdmin = new(() =>
    {
        // The identity holds a token handle, so it is disposed once the role check is done.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    });

    /// <summary>Whether this process runs elevated (a filtered UAC token says no).</summary>
    public static bool IsAdmin => _isAdmin.Value;

    // --- Sign-in time ------------------------------------------------------------

    const long UnixEpochFileTime = 116444736000000000;

    /// <summary>
    /// Returns the current session's logon as Unix seconds, or 0 when the session query fails, the
    /// buffer is too short or the time lies at or before 1970.
    /// </summary>
    public static long LogonTime()
    {
        // WTS_CURRENT_SERVER_HANDLE = 0, WTS_CURRENT_SESSION = -1, WTSSessionInfo = 24
        if (!WTSQuerySessionInformation(IntPtr.Zero, -1, 24, out var info, out var bytes)) return 0;
        // The buffer belongs to WTS and is freed in finally on every path that got this far.
        try
        {
            // WTSINFOW: 8 DWORDs (32), WCHAR[32] (64), WCHAR[17] (34), WCHAR[21] (42) = 172, padded to 176
            // for the LARGE_INTEGERs: ConnectTime 176, DisconnectTime 184, LastInputTime 192, LogonTime 200.
            if (info == IntPtr.Zero || bytes < 208) return 0;
            // LogonTime sits at offset 200 and is 8 bytes long, hence the 208-byte minimum above.
            var fileTime = Marshal.ReadInt64(info, 200);
            // FILETIME counts 100-ns ticks since 1601. Subtracting the 1970 offset and dividing by
            // 10,000,000 gives Unix seconds: UnixEpochFileTime + 36,000,000,000 gives 3600.
            return fileTime <= UnixEpochFileTime ? 0 : (fileTime - UnixEpochFileTime) / 10_000_000;
        }
        finally { WTSFreeMemory(info); }
    }

    // --- Signatures --------------------------------------------------------------

    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// Passed as the subsystem when FromCatalog acquires its catalog admin context.
    /// </summary>
    static readonly Guid DriverActionVerify = new("F750E6C3-38EE-11d1-85E5-00C04FC295EE");
    static readonly IntPtr NoWindow = new(-1);   // INVALID_HANDLE_VALUE: no interactive user, never any UI
    /// <summary>
    /// Results that Signature sorts on: the first three send the file on to the catalog lookup, and
    /// CRYPT_E_FILE_ERROR marks a file that could not be read.
    /// </summary>
    const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
    const int CRYPT_E_FILE_ERROR = unchecked((int)0x80092003);
    /// <summary>
    /// Values for dwUnionChoice, telling WinVerifyTrust whether pInfo points at file info or at
    /// catalog member info.
    /// </summary>
    const int WTD_CHOICE_FILE = 1, WTD_CHOICE_CATALOG = 2;

    /// <summary>
    /// Maps a file to a SignState and the signer's display name. The result is Missing when the
    /// file is absent, Signed for a valid embedded signature, and the catalog verdict when there is
    /// no embedded signature. It is Unknown when the file could not be read or anything throws, and
    /// Invalid otherwise.
    /// </summary>
    public static (SignState sign, string signer) Signature(string path)
    {
        try
        {
            if (!File.Exists(path)) return (SignState.Missing, "");
            // Made absolute so that the file info and a catalog member path both name the same
            // file whatever the current directory is.
            path = Path.GetFullPath(path);
            // Every unmanaged string and struct allocated through mem is freed at the end of the
            // method, after Verify has already closed its state.
            using var mem = new Mem();
            // Copied to unmanaged memory so that its address can go in WinTrustData.pInfo; only
            // the size and the path are set.
            var file = mem.Struct(new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = mem.Str(path) });
            var (result, signer) = Verify(WTD_CHOICE_FILE, file);
            if (result == 0) return (SignState.Signed, signer);
            // No embedded signature, or a form or provider WinVerifyTrust does not handle, so the
            // file may still be listed in a catalog. Any other failure is Invalid unless the upper
            // 16 bits are 0x8007, a Win32 error wrapped as an HRESULT: 0x80070002 shifted right by
            // 16 gives 0x8007.
            if (result is TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_PROVIDER_UNKNOWN)
                return FromCatalog(path);
            // A file that could not be read (a Win32 error, or the crypto layer's file error) says nothing about its signature.
            return (uint)result >> 16 == 0x8007 || result == CRYPT_E_FILE_ERROR
                ? (SignState.Unknown, "")
                : (SignState.Invalid, signer);
        }
        catch (Exception) { return (SignState.Unknown, ""); }
    }

    // Most OS files are signed only through a catalog. Newer catalogs list SHA256 hashes, older ones SHA1.
    static (SignState, string) FromCatalog(string path)
    {
        // SHA256 is tried first. A round that cannot get a context, a hash, a catalog or its info
        // moves on to the next algorithm, and a continue inside the try still runs the finally, so
        // each context is released.
        foreach (var algorithm in new[] { "SHA256", "SHA1" })
        {
            // a fresh handle each round, so the hash never starts from where the last one stopped reading
            using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Copied to a local because the import takes the GUID by ref.
            var subsystem = DriverActionVerify;
            // On failure no context exists, so continue skips the try and its release.
            if (!CryptCATAdminAcquireContext2(out var admin, ref subsystem, algorithm, IntPtr.Zero, 0)) continue;
            // Stays zero until a catalog is found, so the finally releases a catalog context only
            // when one was taken.
            var catalog = IntPtr.Zero;
            try
            {
                var size = 0;
                CryptCATAdminCalcHashFromFileHandle2(admin, file, ref size, null, 0);   // asks for the size
                // A size still at zero means the sizing call gave nothing, so this algorithm is
                // skipped.
                if (size <= 0) continue;
                var hash = new byte[size];
                // The second call fills the hash, and size keeps the byte count it wrote.
                if (!CryptCATAdminCalcHashFromFileHandle2(admin, file, ref size, hash, 0)) continue;
                // Takes the first catalog that lists this hash (previous is zero); only that one
                // is checked.
                catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, size, 0, IntPtr.Zero);
                if (catalog == IntPtr.Zero) continue;
                // cbStruct is set before the call so the API knows which version of the struct it
                // is given.
                var info = new CatalogInfo { cbStruct = Marshal.SizeOf<CatalogInfo>() };
                if (!CryptCATCatalogInfoFromContext(catalog, ref info, 0)) continue;

                // A second Mem, disposed when this round returns, holds the catalog member's
                // strings and hash.
                using var mem = new Mem();
                var member = mem.Struct(new WinTrustCatalogInfo
                {
                    cbStruct = Marshal.SizeOf<WinTrustCatalogInfo>(),
                    pcwszCatalogFilePath = mem.Str(info.wszCatalogFile),
                    pcwszMemberTag = mem.Str(Convert.ToHexString(hash)),   // the tag is the hash in uppercase hex
                    pcwszMemberFilePath = mem.Str(path),
                    pbCalculatedFileHash = mem.Bytes(hash),
                    cbCalculatedFileHash = size,
                    hCatAdmin = admin,   // tells WinVerifyTrust which hash algorithm the tag uses
                });
                // A valid catalog signature gives Catalog, and one that fails verification gives
                // Invalid. Either way the method returns here, so no further algorithm is tried
                // once a catalog was found.
                var (result, signer) = Verify(WTD_CHOICE_CATALOG, member);
                return (result == 0 ? SignState.Catalog : SignState.Invalid, signer);
            }
            finally
            {
                // The catalog context is released before the admin context it came from.
                if (catalog != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
                CryptCATAdminReleaseContext(admin, 0);
            }
        }
        // Neither algorithm led to a catalog listing the file.
        return (SignState.Unsigned, "");
    }

    // One WinVerifyTrust round: verify, read the signer from the state, and always close the state.
    static (int result, string signer) Verify(int choice, IntPtr info)
    {
        // Copied to a local because WinVerifyTrust takes the action GUID by ref.
        var action = GenericVerifyV2;
        var data = new WinTrustData
        {
            cbStruct = Marshal.SizeOf<WinTrustData>(),
            dwUIChoice = 2,                // WTD_UI_NONE
            fdwRevocationChecks = 0,       // WTD_REVOKE_NONE
            dwUnionChoice = choice,
            pInfo = info,
            dwStateAction = 1,             // WTD_STATEACTION_VERIFY
            dwProvFlags = 0x10 | 0x1000,   // WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL: a scan never waits on the network
        };
        try
        {
            // The verify call leaves the provider state in hWVTStateData, and SignerOf reads it
            // here, before the close below frees it.
            var result = WinVerifyTrust(NoWindow, ref action, ref data);
            return (result, SignerOf(data.hWVTStateData));
        }
        finally
        {
            // The same data with the close action frees that state. Without this second call each
            // check would leave the state allocated.
            data.dwStateAction = 2;        // WTD_STATEACTION_CLOSE
            WinVerifyTrust(NoWindow, ref action, ref data);
        }
    }

    /// <summary>
    /// Walks from the state to the provider data, the first signer and the first certificate of its
    /// chain, returning "" at any missing step. It then asks for the certificate's simple display
    /// name.
    /// </summary>
    static string SignerOf(IntPtr state)
    {
        if (state == IntPtr.Zero) return "";
        var provider = WTHelperProvDataFromStateData(state);
        if (provider == IntPtr.Zero) return "";
        var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        if (signer == IntPtr.Zero) return "";
        // CRYPT_PROVIDER_SGNR: DWORD cbStruct (0), FILETIME sftVerifyAsOf (4), DWORD csCertChain (12),
        // then CRYPT_PROVIDER_CERT* pasCertChain at 16 on both pointer sizes.
        if (Marshal.ReadInt32(signer, 12) < 1) return "";
        // The first element of the chain array is the signer's own certificate.
        var chain = Marshal.ReadIntPtr(signer, 16);
        if (chain == IntPtr.Zero) return "";
        // CRYPT_PROVIDER_CERT: DWORD cbStruct, then PCCERT_CONTEXT pCert aligned to the pointer size.
        var cert = Marshal.ReadIntPtr(chain, IntPtr.Size);
        if (cert == IntPtr.Zero) return "";
        const int CERT_NAME_SIMPLE_DISPLAY_TYPE = 4;
        // A first call with no buffer returns the length needed in characters, including the
        // terminating null, so a result of 1 means the name is empty.
        var length = CertGetNameString(cert, CERT_NAME_SIMPLE_DISPLAY_TYPE, 0, IntPtr.Zero, null, 0);
        if (length <= 1) return "";
        // Sized to the length the first call reported, so the second call fills the whole name.
        var name = new StringBuilder(length);
        CertGetNameString(cert, CERT_NAME_SIMPLE_DISPLAY_TYPE, 0, IntPtr.Zero, name, length);
        return name.ToString();
    }

    // --- Shortcuts and indirect strings ------------------------------------------

    public static (string target, string arguments, string workDir) ReadShortcut(string lnk)
    {
        // Declared outside the try so that the finally can release the COM object even when Load
        // or a getter throws.
        object? link = null;
        try
        {
            // Creates the COM class from its CLSID. The object is used through IPersistFile to
            // load the .lnk file and through IShellLinkW to read it.
            link = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"), true)!)!;
            ((IPersistFile)link).Load(lnk, 0);   // STGM_READ
            var shell = (IShellLinkW)link;
            const int Size = 32768;               // arguments may run well past MAX_PATH
            var target = new StringBuilder(Size);
            var arguments = new StringBuilder(Size);
            var workDir = new StringBuilder(Size);
            shell.GetPath(target, Size, IntPtr.Zero, 4);   // SLGP_RAWPATH: Scanner expands the variables
            shell.GetArguments(arguments, Size);
            shell.GetWorkingDirectory(workDir, Size);
            return (target.ToString(), arguments.ToString(), workDir.ToString());
        }
        catch (Exception) { return ("", "", ""); }
        finally
        {
            // FinalReleaseComObject drops all of the runtime wrapper's references at once instead
            // of waiting for the garbage collector.
            if (link != null) Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// Text starting with '@' is a resource reference, which SHLoadIndirectString resolves into a
    /// 4096-character buffer. On failure the original text comes back unchanged, as does any text
    /// without '@'.
    /// </summary>
    public static string Indirect(string text)
    {
        if (!text.StartsWith('@')) return text;
        var resolved = new StringBuilder(4096);
        return SHLoadIndirectString(text, resolved, resolved.Capacity, IntPtr.Zero) == 0 ? resolved.ToString() : text;
    }

    // --- Services ------------------------------------------------------------------

    const int SC_MANAGER_CONNECT = 0x0001, SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
    /// <summary>
    /// Returned while more entries are waiting, so ServicePids keeps reading after a partial
    /// result.
    /// </summary>
    const int ERROR_MORE_DATA = 234;

    /// <summary>
    /// Sets a service's start type and its delayed-auto-start flag. Each failing step throws a
    /// Win32Exception built from the last error, and the handles are closed in finally.
    /// </summary>
    public static void SetServiceStart(string name, int start, bool delayed)
    {
        const int SERVICE_QUERY_CONFIG = 0x0001, SERVICE_CHANGE_CONFIG = 0x0002;
        const int SERVICE_NO_CHANGE = -1;   // 0xFFFFFFFF
        const int SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;
        var manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) throw new Win32Exception();
        var service = IntPtr.Zero;
        try
        {
            service = OpenService(manager, name, SERVICE_CHANGE_CONFIG | SERVICE_QUERY_CONFIG);
            if (service == IntPtr.Zero) throw new Win32Exception();
            // Only the start type changes; every other argument is "no change" or null, which
            // leaves that setting as it is.
            if (!ChangeServiceConfig(service, SERVICE_NO_CHANGE, start, SERVICE_NO_CHANGE,
                    null, null, IntPtr.Zero, null, null, null, null))
                throw new Win32Exception();
            // The delayed flag is written on every call, so passing false clears a delay the
            // service had.
            var info = new DelayedAutoStartInfo { fDelayedAutostart = delayed ? 1 : 0 };
            if (!ChangeServiceConfig2(service, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ref info))
                throw new Win32Exception();
        }
        finally
        {
            // The service handle is closed only if it was opened; the manager handle is always
            // open by this point.
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Maps each running Win32 service's name, case-insensitively, to its process id. The map is
    /// empty when the manager cannot be opened, and entries with a process id of 0 are left out.
    /// </summary>
    public static Dictionary<string, int> ServicePids()
    {
        const int SC_ENUM_PROCESS_INFO = 0, SERVICE_WIN32 = 0x30, SERVICE_ACTIVE = 1;
        var pids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var manager = OpenSCManager(null, null, SC_MANAGER_CONNECT | SC_MANAGER_ENUMERATE_SERVICE);
        if (manager == IntPtr.Zero) return pids;
        var buffer = IntPtr.Zero;
        try
        {
            // The sizing call gets a resume handle of its own, so it does not move the enumeration
            // that follows, which starts at resume 0.
            var probe = 0;
            EnumServicesStatusEx(manager, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE,
                IntPtr.Zero, 0, out var needed, out _, ref probe, null);
            // At least 4096 bytes, so a small or zero answer from the sizing call still gives a
            // usable buffer.
            var size = Math.Max(needed, 4096);
            buffer = Marshal.AllocHGlobal(size);
            // Entries are packed at this struct size from the start of the buffer, and their name
            // strings sit further on in the same buffer.
            var stride = Marshal.SizeOf<EnumServiceStatusProcess>();
            var resume = 0;
            while (true)
            {
                var done = EnumServicesStatusEx(manager, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE,
                    buffer, size, out needed, out var count, ref resume, null);
                // Stops on any error other than ERROR_MORE_DATA. With more data, count entries are
                // valid and resume marks where the next call continues.
                if (!done && Marshal.GetLastPInvokeError() != ERROR_MORE_DATA) break;
                for (var i = 0; i < count; i++)
                {
                    // the names point into this buffer, so they are read before the next call
                    var entry = Marshal.PtrToStructure<EnumServiceStatusProcess>(buffer + i * stride);
                    if (entry.dwProcessId != 0 && Marshal.PtrToStringUni(entry.lpServiceName) is { } name)
                        pids[name] = entry.dwProcessId;
                }
                if (done) break;
                // A partial call that returned no entries means not even one fits, so the buffer
                // grows to needed. If needed already fits, growing would loop forever, so the loop
                // stops instead.
                if (count == 0)
                {
                    // services appeared since the size was asked for
                    if (needed <= size) break;
                    buffer = Marshal.ReAllocHGlobal(buffer, size = needed);
                }
            }
        }
        finally
        {
            // Frees the buffer, which may be the reallocated one, and then closes the manager.
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            CloseServiceHandle(manager);
        }
        return pids;
    }

    // --- Processes -------------------------------------------------------------------

    const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);
    /// <summary>
    /// Statuses that mean the buffer was too small. CommandLineOf retries on any of the three,
    /// Processes on the length mismatch only.
    /// </summary>
    const int STATUS_BUFFER_OVERFLOW = unchecked((int)0x80000005);
    const int STATUS_BUFFER_TOO_SMALL = unchecked((int)0xC0000023);

    /// <summary>
    /// Starts a command line with CreateProcess, passing no application name so the first token
    /// names the program. It returns the new process id, or 0 when the process cannot start, and
    /// closes both returned handles at once, so the caller gets only the id.
    /// </summary>
    public static int StartCommand(string commandLine)
    {
        // Only cb is set, and every other STARTUPINFO field stays zero.
        var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
        // CreateProcessW may write to the command line, so it goes in a writable buffer.
        var buffer = new StringBuilder(commandLine, commandLine.Length + 1);
        if (!CreateProcess(null, buffer, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startup, out var info))
            return 0;
        CloseHandle(info.hThread);
        CloseHandle(info.hProcess);
        return info.dwProcessId;
    }

    /// <summary>Every process on the machine, from one system snapshot: needs no rights over them.</summary>
    public static List<Proc> Processes()
    {
        const int SystemProcessInformation = 5;
        // Starts at 1 MiB. Each round allocates afresh and frees in finally, including rounds that
        // retry.
        var size = 1 << 20;
        while (true)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var status = NtQuerySystemInformation(SystemProcessInformation, buffer, size, out var needed);
                if (status == STATUS_INFO_LENGTH_MISMATCH)
                {
                    // Grows to the larger of double the size and the reported need plus 64 KB.
                    // With a size of 1,048,576 and a need of 1,200,000, max(2,097,152, 1,265,536)
                    // gives 2,097,152.
                    size = Math.Max(size * 2, needed + (64 << 10));   // room for processes started meanwhile
                    continue;
                }
                // A negative NTSTATUS other than the size mismatch is a failure and throws with
                // the status in hex.
                if (status < 0) throw new InvalidOperationException($"NtQuerySystemInformation failed: 0x{status:X8}");
                var list = new List<Proc>();
                // Entries are chained by NextEntryOffset, a byte offset from the current entry,
                // and the last one has 0. Each entry's thread records lie between entries, and the
                // offset steps over them.
                for (var offset = 0; ; )
                {
                    var p = Marshal.PtrToStructure<SystemProcessInformation>(buffer + offset);
                    // Length is in bytes, so halving it gives UTF-16 characters. An entry without
                    // a name buffer gets empty text.
                    var name = p.ImageName.Buffer == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p.ImageName.Buffer, p.ImageName.Length / 2);
                    // The ids are pointer-sized in the struct and narrowed to int, and CPU is
                    // kernel time plus user time.
                    list.Add(new Proc((int)p.UniqueProcessId, (int)p.InheritedFromUniqueProcessId, p.CreateTime, name,
                        p.KernelTime + p.UserTime, p.ReadTransferCount, p.WriteTransferCount));
                    if (p.NextEntryOffset == 0) break;
                    offset += (int)p.NextEntryOffset;
                }
                return list;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    /// <summary>
    /// Opens the process with limited query rights and returns its image path and command line, or
    /// two nulls when it cannot be opened. Either part alone may also be null.
    /// </summary>
    public static (string? path, string? commandLine) ProcessInfo(int pid)
    {
        const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return (null, null);
        try
        {
            string? path = null;
            // Tries a 1024-character buffer, then a 32768-character one; if both fail, path stays
            // null.
            foreach (var capacity in new[] { 1024, 32768 })
            {
                var image = new StringBuilder(capacity);
                // Used in and out: the capacity going in, the characters written coming back.
                var length = capacity;
                if (QueryFullProcessImageName(process, 0, image, ref length)) { path = image.ToString(); break; }
            }
            return (path, CommandLineOf(process));
        }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// Returns the command line, empty text when the process reports none, or null on failure. It
    /// makes up to four tries, each with the size the previous one asked for.
    /// </summary>
    static string? CommandLineOf(IntPtr process)
    {
        const int ProcessCommandLineInformation = 60;
        var size = 1024;
        for (var tries = 0; tries < 4; tries++)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var status = NtQueryInformationProcess(process, ProcessCommandLineInformation, buffer, size, out var needed);
                if (status == 0)
                {
                    // UNICODE_STRING at the start: USHORT Length (bytes), USHORT MaximumLength, then PWSTR Buffer
                    // aligned to the pointer size; the text itself follows in the same buffer.
                    var length = (ushort)Marshal.ReadInt16(buffer, 0);
                    // The pointer aims into this same buffer, so the text is copied out before
                    // finally frees the buffer.
                    var text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
                    // Length is in bytes, so 40 bytes give 20 characters.
                    return text == IntPtr.Zero ? "" : Marshal.PtrToStringUni(text, length / 2);
                }
                // A status other than the three size errors, or a need no larger than the size
                // already given, cannot be helped by a bigger buffer, so null is returned.
                if (status is not (STATUS_INFO_LENGTH_MISMATCH or STATUS_BUFFER_OVERFLOW or STATUS_BUFFER_TOO_SMALL) || needed <= size)
                    return null;
                size = needed;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // Four rounds without success also give null.
        return null;
    }

    // --- Unmanaged copies for structs that hold pointers, freed together -----------------

    sealed class Mem : IDisposable
    {
        /// <summary>
        /// Every block handed out, freed together on Dispose. Structs that hold pointers from Str
        /// or Bytes stay valid until then.
        /// </summary>
        readonly List<IntPtr> _blocks = [];

        /// <summary>
        /// Records each block before returning it, so every allocation is freed by Dispose.
        /// </summary>
        IntPtr Keep(IntPtr block) { _blocks.Add(block); return block; }
        public IntPtr Str(string text) => Keep(Marshal.StringToHGlobalUni(text));

        public IntPtr Bytes(byte[] bytes)
        {
            var block = Keep(Marshal.AllocHGlobal(bytes.Length));
            Marshal.Copy(bytes, 0, block, bytes.Length);
            return block;
        }

        // only for blittable structs, which need no DestroyStructure
        public IntPtr Struct<T>(T value) where T : struct
        {
            var block = Keep(Marshal.AllocHGlobal(Marshal.SizeOf<T>()));
            // fDeleteOld is false because the block is fresh and holds nothing to free.
            Marshal.StructureToPtr(value, block, false);
            return block;
        }

        /// <summary>
        /// Frees every block kept by Str, Bytes and Struct.
        /// </summary>
        public void Dispose() { foreach (var block in _blocks) Marshal.FreeHGlobal(block); }
    }

    // --- Structs ---------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustData
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pInfo;                  // the union: WINTRUST_FILE_INFO* or WINTRUST_CATALOG_INFO*
        public int dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public int dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;     // Windows 8 on; cbStruct says it is there
    }

    /// <summary>
    /// Copied to unmanaged memory by Mem.Struct and passed through WinTrustData.pInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustFileInfo
    {
        public int cbStruct;
        public IntPtr pcwszFilePath, hFile, pgKnownSubject;
    }

    /// <summary>
    /// The catalog member that FromCatalog passes: the catalog file path, the member tag, the
    /// member path and the hash already computed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustCatalogInfo
    {
        public int cbStruct, dwCatalogVersion;
        public IntPtr pcwszCatalogFilePath, pcwszMemberTag, pcwszMemberFilePath, hMemberFile, pbCalculatedFileHash;
        public int cbCalculatedFileHash;
        public IntPtr pcCatalogContext, hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CatalogInfo
    {
        public int cbStruct;
        /// <summary>
        /// A fixed inline buffer of 260 UTF-16 characters, read as a string after
        /// CryptCATCatalogInfoFromContext fills it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct DelayedAutoStartInfo { public int fDelayedAutostart; }   // one Win32 BOOL

    /// <summary>
    /// Two string pointers, then the status fields; dwProcessId is the field ServicePids reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct EnumServiceStatusProcess
    {
        public IntPtr lpServiceName, lpDisplayName;
        // SERVICE_STATUS_PROCESS: 9 DWORDs
        public int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode,
            dwCheckPoint, dwWaitHint, dwProcessId, dwServiceFlags;
    }

    /// <summary>
    /// The STARTUPINFOW layout; StartCommand fills only cb.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct StartupInfo
    {
        public int cb;
        public IntPtr lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// Filled by CreateProcess; StartCommand closes both handles and keeps only the id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    /// <summary>
    /// The text need not end in a null, which is why readers pass Length/2 to PtrToStringUni.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct UnicodeString
    {
        public ushort Length, MaximumLength;  // in bytes
        public IntPtr Buffer;
    }

    // The full (Windows 7 on) layout: 256 bytes on 64-bit, 184 on 32-bit; SYSTEM_THREAD_INFORMATION entries follow.
    [StructLayout(LayoutKind.Sequential)]
    struct SystemProcessInformation
    {
        /// <summary>
        /// Processes reads NextEntryOffset, CreateTime, UserTime, KernelTime, ImageName, the two
        /// ids and the transfer counts. The other fields keep the later offsets right.
        /// </summary>
        public uint NextEntryOffset, NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount, NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        public long CreateTime, UserTime, KernelTime;
        public UnicodeString ImageName;
        public int BasePriority;
        public IntPtr UniqueProcessId, InheritedFromUniqueProcessId;
        public uint HandleCount, SessionId;
        public UIntPtr UniqueProcessKey, PeakVirtualSize, VirtualSize;
        public uint PageFaultCount;
        public UIntPtr PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
            QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage, PrivatePageCount;
        public long ReadOperationCount, WriteOperationCount, OtherOperationCount,
            ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    // IShellLinkW, every method in vtable order so that the three we call land in the right slots.
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        /// <summary>
        /// GetPath, GetWorkingDirectory and GetArguments are the methods ReadShortcut calls; cch
        /// counts characters.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr findData, int flags);
        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(IntPtr hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    // --- Imports -----------------------------------------------------------------------

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "WTSQuerySessionInformationW")]
    static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, int signer, bool counterSigner, int counterSignerIndex);
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, ref Guid subsystem, string hashAlgorithm, IntPtr strongHashPolicy, int flags);
    /// <summary>
    /// hash is nullable because the sizing call passes null to learn the size.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin, SafeFileHandle file, ref int size, byte[]? hash, int flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, byte[] hash, int size, int flags, IntPtr previous);
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptCATCatalogInfoFromContext(IntPtr catalog, ref CatalogInfo info, int flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr catalog, int flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminReleaseContext(IntPtr admin, int flags);

    /// <summary>
    /// Returns the character count including the null; a null buffer with a size of 0 asks for the
    /// length only.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, EntryPoint = "CertGetNameStringW")]
    static extern int CertGetNameString(IntPtr cert, int type, int flags, IntPtr typePara, StringBuilder? name, int size);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int SHLoadIndirectString(string source, StringBuilder output, int size, IntPtr reserved);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenSCManagerW")]
    static extern IntPtr OpenSCManager(string? machine, string? database, int access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenServiceW")]
    static extern IntPtr OpenService(IntPtr manager, string name, int access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ChangeServiceConfigW")]
    static extern bool ChangeServiceConfig(IntPtr service, int type, int start, int errorControl, string? binaryPath,
        string? loadOrderGroup, IntPtr tagId, string? dependencies, string? startName, string? password, string? displayName);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ChangeServiceConfig2W")]
    static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref DelayedAutoStartInfo info);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumServicesStatusExW")]
    static extern bool EnumServicesStatusEx(IntPtr manager, int infoLevel, int type, int state, IntPtr services,
        int size, out int needed, out int returned, ref int resume, string? group);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// commandLine is a StringBuilder so that CreateProcessW receives a writable buffer.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateProcessW")]
    static extern bool CreateProcess(string? application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, int flags, IntPtr environment, string? directory, ref StartupInfo startup, out ProcessInformation info);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "QueryFullProcessImageNameW")]
    static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// These NT calls return an NTSTATUS, negative on failure, which the callers check directly.
    /// </summary>
    [DllImport("ntdll.dll")]
    static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int size, out int needed);
    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationProcess(IntPtr process, int infoClass, IntPtr buffer, int size, out int needed);
}
