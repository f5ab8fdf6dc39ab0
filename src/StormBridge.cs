/*
 * Reads files out of MPQ archives through the native StormLib library and returns null instead of
 * throwing. Native.Ensure first writes an embedded stormlib.dll into the program directory if none
 * is there. The StormLib constructor then probes the DLL, and StormBridge keeps one lazily created
 * StormLib whose Try method Install assigns to MpqArchive.StormFallback. Archive handles are
 * opened once per path and stay open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace War3MapCheck
{
    /// <summary>
    /// 调用 StormLib 的 SFile API 直接读 MPQ 文件。
    /// </summary>
    internal sealed class StormLib : IDisposable
    {
        private const uint OPEN_READ_ONLY = 0x00000100;
        private readonly bool _available;

        [DllImport("stormlib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SFileOpenArchive(string name, uint priority, uint flags, out IntPtr hMpq);
        [DllImport("stormlib.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool SFileOpenFileEx(IntPtr hMpq, string name, uint searchScope, out IntPtr hFile);
        [DllImport("stormlib.dll", SetLastError = true)]
        private static extern uint SFileGetFileSize(IntPtr hFile, IntPtr hi);
        [DllImport("stormlib.dll", SetLastError = true)]
        private static extern bool SFileReadFile(IntPtr hFile, byte[] buffer, uint toRead, out uint read, IntPtr ovl);
        [DllImport("stormlib.dll", SetLastError = true)]
        private static extern bool SFileCloseFile(IntPtr hFile);
        [DllImport("stormlib.dll", SetLastError = true)]
        private static extern bool SFileCloseArchive(IntPtr hMpq);

        public bool Available { get { return _available; } }

        /// <summary>
        /// Ensure must run before the first P/Invoke so the DLL file exists when it is loaded; a
        /// load failure during the probe is caught and its message kept in LastError.
        /// </summary>
        public StormLib()
        {
            Native.Ensure();
            try { _available = IsAvailable(); }
            catch (Exception e) { _available = false; LastError = e.Message; }
        }

        private static bool IsAvailable()
        {
            IntPtr h;
            // Calling into the DLL with a name that is not an archive forces stormlib.dll to load
            // and the export to bind; a missing DLL or entry point throws here instead of
            // returning false.
            bool ok = SFileOpenArchive("__mapcleaner_probe__", 0, OPEN_READ_ONLY, out h) && h != IntPtr.Zero;
            if (ok) SFileCloseArchive(h);
            return true; // StormLib 的 DllImport 能解析就表明导出表正常
        }

        /// <summary>
        /// Open archive handles keyed by path with case ignored, so "A.w3x" and "a.w3x" share one
        /// handle.
        /// </summary>
        private readonly Dictionary<string, IntPtr> _archives = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);
        public string LastError = "";

        /// <summary>
        /// Returns the cached handle or opens and caches a new one; a missing file or failed open
        /// returns IntPtr.Zero and is not cached, so the next call tries again.
        /// </summary>
        private IntPtr Archive(string mpqPath)
        {
            IntPtr h;
            if (_archives.TryGetValue(mpqPath, out h)) return h;
            h = IntPtr.Zero;
            if (!File.Exists(mpqPath)) return IntPtr.Zero;
            if (!SFileOpenArchive(mpqPath, 0, OPEN_READ_ONLY, out h) || h == IntPtr.Zero)
            { LastError = "stormlib 打不开 " + Path.GetFileName(mpqPath) + "（Win32 错误 " + Marshal.GetLastWin32Error() + "）"; return IntPtr.Zero; }
            _archives[mpqPath] = h;
            return h;
        }

        public byte[] Extract(string mpqPath, string internalPath)
        {
            if (!_available || string.IsNullOrEmpty(internalPath)) return null;
            var hArchive = Archive(mpqPath);
            if (hArchive == IntPtr.Zero) return null;
            IntPtr hFile;
            if (!SFileOpenFileEx(hArchive, internalPath, 0, out hFile) || hFile == IntPtr.Zero)
            { LastError = "stormlib 里找不到 " + internalPath + "（Win32 错误 " + Marshal.GetLastWin32Error() + "）"; return null; }
            try
            {
                uint size = SFileGetFileSize(hFile, IntPtr.Zero);
                // 0xFFFFFFFF is the failure return of SFileGetFileSize; an empty file also yields
                // null.
                if (size == 0xFFFFFFFF || size == 0) return null;
                var buf = new byte[(int)size];
                uint rd;
                if (!SFileReadFile(hFile, buf, size, out rd, IntPtr.Zero)) return null;
                // A short read keeps only the bytes actually read, e.g. size 1000 with rd 900
                // returns 900 bytes.
                if (rd != size) Array.Resize(ref buf, (int)rd);
                return buf;
            }
            finally { SFileCloseFile(hFile); }
        }

        /// <summary>供 <see cref="StormBridge.TryHead"/> 使用：打开 MPQ 里的文件后只读最前 <paramref name="max"/> 字节，
        /// 省掉整文件读取。</summary>
        public byte[] Head(string mpqPath, string internalPath, int max)
        {
            if (!_available || string.IsNullOrEmpty(internalPath) || max <= 0) return null;
            var hArchive = Archive(mpqPath);
            if (hArchive == IntPtr.Zero) return null;
            IntPtr hFile;
            if (!SFileOpenFileEx(hArchive, internalPath, 0, out hFile) || hFile == IntPtr.Zero) return null;
            try
            {
                uint size = SFileGetFileSize(hFile, IntPtr.Zero);
                if (size == 0xFFFFFFFF || size == 0) return null;
                // Reads at most max bytes: with max 512, a 100-byte file gives 100 bytes and a
                // 4000-byte file gives 512.
                int n = (int)Math.Min((uint)max, size);
                var buf = new byte[n];
                uint rd;
                if (!SFileReadFile(hFile, buf, (uint)n, out rd, IntPtr.Zero)) return null;
                if (rd != n) Array.Resize(ref buf, (int)rd);
                return buf;
            }
            finally { SFileCloseFile(hFile); }
        }

        public void Dispose()
        {
            // Each close is wrapped so one failing handle does not stop the rest from closing.
            foreach (var h in _archives.Values) { try { SFileCloseArchive(h); } catch {} }
            _archives.Clear();
        }
    }

    /// <summary>
    /// 在 MpqArchive 上挂的钩子：MPQ 查不到时降级到 StormLib 读取。
    /// 任何一处出问题（DLL 缺失等），钩子返回 null，永不抛异常。
    /// </summary>
    internal static class StormBridge
    {
        /// <summary>
        /// _tried limits creation to one attempt per process; if the constructor throws, _s stays
        /// null and later calls return null without retrying.
        /// </summary>
        private static StormLib _s;
        private static bool _tried;
        private static StormLib Instance()
        {
            if (!_tried) { _tried = true; try { _s = new StormLib(); } catch {} }
            return _s;
        }
        public static byte[] Try(string mpqPath, string name)
        {
            var s = Instance(); if (s == null || !s.Available) return null;
            try { return s.Extract(mpqPath, name); } catch { return null; }
        }
        /// <summary>只读前 max 字节</summary>
        public static byte[] TryHead(string mpqPath, string name, int max)
        {
            var s = Instance(); if (s == null || !s.Available) return null;
            try { return s.Head(mpqPath, name, max); } catch { return null; }
        }
        /// <summary>供自检/工具判断驱动是否真可用</summary>
        public static bool Available { get { var s = Instance(); return s != null && s.Available; } }
        /// <summary>程序启动时装上钩子</summary>
        public static void Install()
        {
            // Only the delegate is assigned here; the StormLib instance is created on the first
            // Try call.
            MpqArchive.StormFallback = Try;
        }
    }

    /// <summary>
    /// 让 stormlib.dll 可被加载：程序集里内嵌了它、而程序目录下没有时，先写出来。每个进程只做一次，从不抛异常。
    /// </summary>
    internal static class Native
    {
        private static bool _done;
        public static void Ensure()
        {
            // _done is set before the work, so a failed write is not retried in the same process.
            if (_done) return; _done = true;
            try
            {
                string dst = Path.Combine(Program.BaseDir, "stormlib.dll");
                if (File.Exists(dst)) return;
                var asm = typeof(Native).Assembly;
                // Writes the first resource whose name ends in stormlib.dll and stops; with no
                // such resource nothing is written.
                foreach (string n in asm.GetManifestResourceNames())
                {
                    if (!n.EndsWith("stormlib.dll", StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream s = asm.GetManifestResourceStream(n))
                    using (FileStream f = File.Create(dst)) s.CopyTo(f);
                    return;
                }
            }
            catch { }
        }
    }
}
