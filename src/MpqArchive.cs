/*
 * Parses a whole MPQ archive held in memory. Open finds the header and decrypts the hash and block
 * tables. Read maps a name to a block through Find and unpacks it with Unpack. Unpack handles
 * single-unit, uncompressed and per-sector zlib data, decrypting with a key derived from the file
 * name, and reports problems through an err string. When Unpack fails, Read passes the archive
 * path and the name to the static StormFallback delegate, if one is set.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace War3MapCheck
{
    /// <summary>
    /// 自己读 MPQ（War3 地图包）：哈希表 + 块表；文件可为明文 / zlib、分扇区 / 单块、加密（含 FIX_KEY）。
    /// 整个包读进内存；自己读不了的文件交给 StormFallback 再试一次。
    /// </summary>
    internal sealed class MpqArchive : IDisposable
    {
        /// <summary>
        /// Static and shared by every instance. It is set by Open and by the Table helper that Open
        /// calls.
        /// </summary>
        public static string LastError = "";
        /// <summary>
        /// Takes the archive path and the file name, and returns bytes or null.
        /// </summary>
        public static Func<string, string, byte[]> StormFallback;

        internal const uint IMPLODE = 0x100, COMPRESS = 0x200, ENCRYPTED = 0x10000, FIX_KEY = 0x20000, SINGLE_UNIT = 0x1000000, EXISTS = 0x80000000;
        /// <summary>
        /// Built once when the type loads; Hash and Decrypt both index into it.
        /// </summary>
        static readonly uint[] Crypt = BuildCrypt();

        byte[] _d;
        string _path;
        long _base;         // MPQ 头在文件里的位置，表和文件的偏移都从这里算
        /// <summary>
        /// The sector size in bytes is 512 &lt;&lt; shift, so shift 3 gives 4096.
        /// </summary>
        int _sector;
        /// <summary>
        /// Hash entries hold name check a at [0], name check b at [1] and the block index at [3].
        /// Block entries hold the position, stored size, unpacked size and flags at [0] to [3].
        /// </summary>
        uint[] _hash, _block;   // 每项 4 个 u32

        public static MpqArchive Open(string path)
        {
            LastError = "";
            byte[] d;
            try { d = File.ReadAllBytes(path); }
            catch (Exception e) { LastError = "读文件失败：" + e.Message; return null; }
            // 头在 0 或 512 的整数倍处（前面是地图自己的 HM3W 头）
            long b = 0;
            while (b + 32 <= d.Length && !(d[b] == 'M' && d[b + 1] == 'P' && d[b + 2] == 'Q' && d[b + 3] == 0x1A)) b += 512;
            // The scan steps 512 bytes at a time and needs 32 header bytes, so the archive is
            // rejected if no 512-byte step holds the signature with 32 bytes after it.
            if (b + 32 > d.Length) { LastError = "没找到 MPQ 文件头，不是地图包或文件已损坏"; return null; }
            // 版本号与头长度不看：War3 自己也一律按 v0 的 32 字节头读
            int shift = BitConverter.ToUInt16(d, (int)b + 14);
            // Capping the shift at 15 limits sectors to 512 << 15 = 16 MiB.
            if (shift > 15) { LastError = "扇区大小不对（" + shift + "）"; return null; }
            MpqArchive m = new MpqArchive { _d = d, _path = path, _base = b, _sector = 512 << shift };
            // Each table is decrypted in one run, using the type-3 hash of a fixed name as the
            // key.
            m._hash = m.Table(BitConverter.ToUInt32(d, (int)b + 16), BitConverter.ToUInt32(d, (int)b + 24), "(hash table)", "哈希表");
            if (m._hash == null) return null;
            m._block = m.Table(BitConverter.ToUInt32(d, (int)b + 20), BitConverter.ToUInt32(d, (int)b + 28), "(block table)", "块表");
            return m._block == null ? null : m;
        }

        uint[] Table(uint off, uint n, string keyName, string what)
        {
            long p = _base + off;
            // Positions are relative to _base, and the bound is checked in long arithmetic.
            if (p + (long)n * 16 > _d.Length) { LastError = what + "位置越界，文件不完整或已损坏"; return null; }
            byte[] raw = new byte[n * 16];
            Buffer.BlockCopy(_d, (int)p, raw, 0, raw.Length);
            Decrypt(raw, 0, raw.Length, Hash(keyName, 3));
            uint[] t = new uint[n * 4];
            // The decrypted bytes are copied into a uint array, four values per entry.
            Buffer.BlockCopy(raw, 0, t, 0, raw.Length);
            return t;
        }

        public int BlockCount { get { return _block.Length / 4; } }

        public bool Has(string name)
        {
            long b = Find(name);
            // A hash hit is not enough: the block index must be in range and the block's EXISTS
            // flag must be set.
            return b >= 0 && b < BlockCount && (_block[b * 4 + 3] & EXISTS) != 0;
        }

        /// <summary>没有这个文件 → null、bad = ""；读不了 → null、bad = 原因</summary>
        public byte[] Read(string name, out string bad)
        {
            bad = "";
            long b = Find(name);
            // A name missing from the hash table returns null with bad empty, and the fallback is
            // not tried.
            if (b < 0) return null;
            byte[] r = Unpack(b, name, int.MaxValue, out bad);
            if (r != null) return r;
            Func<string, string, byte[]> f = StormFallback;
            // The delegate is read once into a local, so it cannot change between the null check
            // and the call.
            byte[] s = f != null ? f(_path, name) : null;
            // A fallback success clears Unpack's reason; a fallback failure keeps it.
            if (s != null) bad = "";
            return s;
        }

        public bool BlockInfo(int i, out long size, out uint flags)
        {
            size = 0; flags = 0;
            if (i < 0 || i >= BlockCount) return false;
            size = _block[i * 4 + 2]; flags = _block[i * 4 + 3];
            // size is the unpacked size. size and flags are filled in even for a deleted block,
            // which returns false.
            return (flags & EXISTS) != 0;
        }

        /// <summary>按块号读解包后的前 max 字节（不知道文件名，加密块读不了）</summary>
        public byte[] ReadBlockHead(int i, int max)
        {
            string err;
            // Without a name, encrypted blocks fail inside Unpack, and the reason is dropped.
            return Unpack(i, null, max, out err);
        }

        public byte[] ReadBlock(int i, out string err) { return Unpack(i, null, int.MaxValue, out err); }

        public void Dispose() { _d = null; }

        // 按名字查哈希表，返回块号；-1 = 没有
        long Find(string name)
        {
            long n = _hash.Length / 4;
            if (n == 0) return -1;
            uint a = Hash(name, 1), b = Hash(name, 2);
            // Probing starts at the type-0 hash modulo the table size, steps by one with
            // wrap-around, and visits at most n slots. A match needs both name checks (types 1 and
            // 2) to agree. Slots holding 0xFFFFFFFE are passed over and probing continues.
            for (long k = 0, i = Hash(name, 0) % n; k < n; k++, i = (i + 1) % n)
            {
                uint blk = _hash[i * 4 + 3];
                if (blk == 0xFFFFFFFF) break;                 // 空位：链到头了
                if (blk != 0xFFFFFFFE && _hash[i * 4] == a && _hash[i * 4 + 1] == b) return blk;
            }
            return -1;
        }

        // 解出块 bi 的前 max 字节；name 为 null 时算不出加密密钥
        byte[] Unpack(long bi, string name, int max, out string err)
        {
            err = "";
            if (bi < 0 || bi >= BlockCount) { err = "块号越界（" + bi + "）"; return null; }
            uint fpos = _block[bi * 4], csize = _block[bi * 4 + 1], fsize = _block[bi * 4 + 2], fl = _block[bi * 4 + 3];
            // Block positions are relative to the header, like the table positions.
            long pos = _base + fpos;
            if ((fl & EXISTS) == 0) { err = "块已删除"; return null; }
            if (pos + csize > _d.Length) { err = "数据位置越界，文件不完整或已损坏"; return null; }
            if ((fl & IMPLODE) != 0) { err = "PKWARE（implode）压缩，不支持"; return null; }
            uint key = 0;
            bool enc = (fl & ENCRYPTED) != 0;
            if (enc)
            {
                if (name == null) { err = "文件已加密，没有文件名算不出密钥"; return null; }
                string n = name.Replace('/', '\\');
                // Only the part after the last backslash is hashed, so "scripts\war3map.j" and
                // "war3map.j" share a key. With FIX_KEY the key is then shifted by the block
                // position and the unpacked size.
                key = Hash(n.Substring(n.LastIndexOf('\\') + 1), 3);
                if ((fl & FIX_KEY) != 0) key = (key + fpos) ^ fsize;
            }
            // max caps the output. For example, ReadBlockHead(i, 64) on a 10,000-byte file
            // produces 64 bytes.
            int want = (int)Math.Min(fsize, (long)max);
            try
            {
                if ((fl & SINGLE_UNIT) != 0 || (fl & COMPRESS) == 0)
                {
                    // 单块，或不压缩（不压缩的文件也按扇区加密）
                    byte[] buf = Copy(pos, (fl & SINGLE_UNIT) != 0 ? csize : Math.Min(fsize, csize));
                    if (enc)
                    {
                        // A single unit is decrypted in one run. Otherwise each sector runs
                        // separately with key + sector index, so the third sector uses key + 2.
                        if ((fl & SINGLE_UNIT) != 0) Decrypt(buf, 0, buf.Length, key);
                        else for (int s = 0; s * _sector < buf.Length; s++) Decrypt(buf, s * _sector, Math.Min(_sector, buf.Length - s * _sector), key + (uint)s);
                    }
                    // Data is inflated only when stored smaller than the file. csize >= fsize
                    // means it is stored raw.
                    if ((fl & COMPRESS) != 0 && csize < fsize) return Inflate(buf, want, ref err);
                    if (buf.Length < want) { err = "数据比文件长度短，已损坏"; return null; }
                    if (buf.Length > want) Array.Resize(ref buf, want);
                    return buf;
                }
                // 分扇区压缩：开头是 (扇区数 + 1) 个 u32 的扇区偏移表（有 SECTOR_CRC 时后面还多一项，用不到）
                long ns = (fsize + (long)_sector - 1) / _sector;
                if ((ns + 1) * 4 > csize) { err = "扇区表越界，已损坏"; return null; }
                byte[] tb = Copy(pos, (uint)(ns + 1) * 4);
                // The offset table uses key - 1, one less than the first sector's key.
                if (enc) Decrypt(tb, 0, tb.Length, key - 1);
                MemoryStream o = new MemoryStream();
                for (int s = 0; s < ns && o.Length < want; s++)
                {
                    // Entries s and s + 1 bound sector s, counted from the start of the block.
                    uint a = BitConverter.ToUInt32(tb, s * 4), e = BitConverter.ToUInt32(tb, s * 4 + 4);
                    if (a > e || e > csize) { err = "扇区表损坏（第 " + s + " 扇区）"; return null; }
                    byte[] sec = Copy(pos + a, e - a);
                    if (enc) Decrypt(sec, 0, sec.Length, key + (uint)s);
                    // Every sector is _sector bytes except the last. With the numbers above, the
                    // last sector is 10000 - 2 * 4096 = 1808 bytes.
                    int full = (int)Math.Min(_sector, fsize - (long)s * _sector);
                    int need = (int)Math.Min(full, want - o.Length);
                    // 存的长度不小于解包长度 = 这一扇区没压缩
                    byte[] u = sec.Length < full ? Inflate(sec, need, ref err) : sec;
                    if (u == null) return null;
                    // Only need bytes are written, so a small max still yields exactly want bytes.
                    o.Write(u, 0, need);
                }
                return o.ToArray();
            }
            catch (Exception e) { err = "数据损坏（" + e.Message + "）"; return null; }
        }

        byte[] Copy(long pos, uint len)
        {
            byte[] r = new byte[len];
            // An out-of-range copy throws, and Unpack's catch turns that into a "数据损坏" error.
            Buffer.BlockCopy(_d, (int)pos, r, 0, (int)len);
            return r;
        }

        // 多重压缩：首字节是压缩方式掩码，War3 编辑器只用 0x02 = zlib
        static byte[] Inflate(byte[] b, int want, ref string err)
        {
            if (b.Length < 3) { err = "压缩数据太短，已损坏"; return null; }
            // Any other mask is rejected and shown in hex, for example "0x0A".
            if (b[0] != 2) { err = "不支持的压缩方式 0x" + b[0].ToString("X2"); return null; }
            byte[] r = new byte[want];
            int got = 0;
            // 跳过掩码和 2 字节 zlib 头
            using (DeflateStream z = new DeflateStream(new MemoryStream(b, 3, b.Length - 3), CompressionMode.Decompress))
                while (got < want) { int k = z.Read(r, got, want - got); if (k <= 0) break; got += k; }
            if (got < want) { err = "解压后长度不足，已损坏"; return null; }
            return r;
        }

        static uint[] BuildCrypt()
        {
            // Fills 0x500 entries in five groups of 0x100. Entry i + 0x100 * k is built from two
            // generator steps that supply its high and low 16 bits. Hash uses group "type", and
            // Decrypt uses group 4.
            uint[] t = new uint[0x500];
            uint seed = 0x00100001;
            for (int i = 0; i < 0x100; i++)
                for (int j = i, k = 0; k < 5; k++, j += 0x100)
                {
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    uint hi = (seed & 0xFFFF) << 16;
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    t[j] = hi | (seed & 0xFFFF);
                }
            return t;
        }

        // 名字不分大小写、/ 当 \；type 0 = 表位置，1/2 = 名字校验，3 = 密钥
        static uint Hash(string s, int type)
        {
            uint s1 = 0x7FED7FED, s2 = 0xEEEEEEEE;
            foreach (byte c0 in Encoding.UTF8.GetBytes(s.Replace('/', '\\')))
            {
                // Only ASCII a–z is upper-cased. Other bytes, including multi-byte UTF-8, are used
                // as they are.
                uint c = c0 >= 'a' && c0 <= 'z' ? (uint)c0 - 32 : c0;
                // type picks the group, so types 0 to 3 index entries 0x000 to 0x3FF.
                s1 = Crypt[type * 0x100 + c] ^ (s1 + s2);
                s2 = c + s1 + s2 + (s2 << 5) + 3;
            }
            return s1;
        }

        // 就地解密，只动整 4 字节，尾巴不加密
        static void Decrypt(byte[] b, int off, int len, uint key)
        {
            uint s = 0xEEEEEEEE;
            // A length of 10 decrypts 8 bytes and leaves the last 2 unchanged.
            for (int i = off; i + 4 <= off + len; i += 4)
            {
                s += Crypt[0x400 + (key & 0xFF)];
                // Each word is XORed with key + s. Then key advances and s is updated from the
                // decrypted value, so a run has to be decrypted in order from its first word.
                uint c = BitConverter.ToUInt32(b, i) ^ (key + s);
                key = ((~key << 0x15) + 0x11111111) | (key >> 0x0B);
                s = c + s + (s << 5) + 3;
                b[i] = (byte)c; b[i + 1] = (byte)(c >> 8); b[i + 2] = (byte)(c >> 16); b[i + 3] = (byte)(c >> 24);
            }
        }
    }
}
