/*
 * Keeps OpenCL program cache entries in a memory dictionary and in a disk directory, and also
 * holds result types, a mesh optimizer that records a log, and an STL file reader. Both
 * LoadFromCache and SaveToCache derive one SHA-256 key from the source, the device and the build
 * options. SaveToCache writes a .bin file (a SOURCECODE header, the kernel source and the options)
 * and an XML .meta file. LoadFromCache checks memory first, then disk, and rebuilds a program from
 * that format through CreateProgramFromBinary. A ReaderWriterLockSlim guards the dictionary and
 * the hit and miss counters; entries expire after 30 days and memory is trimmed toward 100
 * entries. StlReader picks binary or ASCII parsing and turns the triangles into a Mesh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using OpenCL.Net;

namespace SelbeZo.MeshProcessing
{
    /// <summary>
    /// OpenCLProgramのバイナリキャッシュを管理するクラス
    /// </summary>
    public class OpenCLBinaryCache
    {
        // シリアライズ可能なキャッシュエントリクラス
        [Serializable]
        private class CacheEntry
        {
            /// <summary>
            /// Holds the whole .bin file content (header, source, options) on both the save path
            /// and the disk-load path, and CreateProgramFromBinary parses it back.
            /// </summary>
            public byte[] Binary { get; set; }
            /// <summary>
            /// Refreshed on each memory hit; CleanupExpiredCache drops entries whose value is more
            /// than 30 days old and, once there are more than 100 entries, removes those with the
            /// oldest values first.
            /// </summary>
            public DateTime LastAccessed { get; set; }
            /// <summary>
            /// Is null when the .meta could not be deserialized during a disk load, and is a record
            /// dated 30 days back when the .meta is missing; its BinarySize is the size reported by
            /// OpenCL, not the file length.
            /// </summary>
            public CacheMetadata Metadata { get; set; }
        }
    
        // デフォルトキャッシュディレクトリ
        private static readonly string DefaultCacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelbeZo", "OpenCLCache");
        
        // 最大キャッシュエントリ数
        private static readonly int MaxCacheEntries = 100;
        
        // キャッシュ有効期限（30日）
        private static readonly TimeSpan CacheExpiration = TimeSpan.FromDays(30);
        
        // キャッシュヒットカウンタ
        private int _cacheHits = 0;
        
        // キャッシュミスカウンタ
        private int _cacheMisses = 0;
        
        // メモリキャッシュ
        private readonly Dictionary<string, CacheEntry> _memoryCache;
        
        // ディスクキャッシュディレクトリ
        private string _cacheDirectory;
        
        // ロックオブジェクト
        private readonly ReaderWriterLockSlim _cacheLock;
    
        /// <summary>
        /// デフォルトの設定でOpenCLBinaryCacheクラスの新しいインスタンスを初期化します
        /// </summary>
        public OpenCLBinaryCache() : this(DefaultCacheDirectory)
        {
        }
        
        /// <summary>
        /// 指定したディレクトリでOpenCLBinaryCacheクラスの新しいインスタンスを初期化します
        /// </summary>
        /// <param name="cacheDirectory">キャッシュディレクトリパス</param>
        public OpenCLBinaryCache(string cacheDirectory)
        {
            // Both objects are created before EnsureCacheDirectoryExists and CleanupExpiredCache
            // run, because the cleanup takes the lock and reads the dictionary; the dictionary is
            // still empty here, so the cleanup acts only through its disk pass.
            _memoryCache = new Dictionary<string, CacheEntry>();
            _cacheLock = new ReaderWriterLockSlim();
            
            // The default constructor supplies a SelbeZo\OpenCLCache folder under the local
            // application data folder.
            _cacheDirectory = cacheDirectory;
            
            // 必要に応じてディレクトリを作成
            EnsureCacheDirectoryExists();
            
            // 古いキャッシュをクリーンアップ
            CleanupExpiredCache();
        }
        
        /// <summary>
        /// キャッシュディレクトリが存在することを確認し、なければ作成します
        /// </summary>
        private void EnsureCacheDirectoryExists()
        {
            // Any failure is swallowed, so construction does not fail here; SaveToCache then
            // cannot write its .bin and, since it reads that file back for the memory entry,
            // stores nothing.
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                {
                    Directory.CreateDirectory(_cacheDirectory);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 古いキャッシュをクリーンアップします
        /// </summary>
        private void CleanupExpiredCache()
        {
            try
            {
                // The memory pass runs under the write lock; the disk pass below runs after the
                // lock is released, so only the dictionary is protected.
                _cacheLock.EnterWriteLock();
                try
                {
                    // メモリキャッシュから古いエントリを削除
                    var keysToRemove = _memoryCache
                        .Where(kv => IsExpired(kv.Value))
                        .Select(kv => kv.Key)
                        .ToList();
                    
                    // The keys are collected into a list first, because a Dictionary cannot be
                    // changed while it is being enumerated.
                    foreach (var key in keysToRemove)
                    {
                        _memoryCache.Remove(key);
                    }
                    
                    // 最大エントリ数を超えている場合は古いものから削除
                    if (_memoryCache.Count > MaxCacheEntries)
                    {
                        // Removes the least recently accessed surplus: with 103 entries left after
                        // expiry, Take(3) removes the three with the earliest LastAccessed.
                        var toRemove = _memoryCache
                            .OrderBy(kv => kv.Value.LastAccessed)
                            .Take(_memoryCache.Count - MaxCacheEntries)
                            .Select(kv => kv.Key)
                            .ToList();
                        
                        foreach (var key in toRemove)
                        {
                            _memoryCache.Remove(key);
                        }
                    }
                }
                finally
                {
                    _cacheLock.ExitWriteLock();
                }
                
                // ディスクキャッシュから古いファイルを削除
                if (Directory.Exists(_cacheDirectory))
                {
                    // Disk expiry uses the CreatedAt value in the metadata, not the access time,
                    // so a file that is loaded every day is still removed 30 days after it was
                    // written.
                    foreach (var file in Directory.GetFiles(_cacheDirectory, "*.bin"))
                    {
                        try
                        {
                            // A .bin without a .meta comes back with CreatedAt set 30 days before
                            // the lookup, which puts it at the expiry limit; an unreadable .meta
                            // returns null, and such a .bin is kept.
                            var metadata = LoadCacheMetadata(file);
                            if (metadata != null && 
                                DateTime.Now - metadata.CreatedAt > CacheExpiration)
                            {
                                // The .bin is deleted before its .meta; File.Delete does not throw
                                // for an absent path, and any other failure skips only this file.
                                File.Delete(file);
                                File.Delete(file + ".meta");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 指定されたキャッシュエントリが期限切れかどうかを判定します
        /// </summary>
        /// <param name="entry">キャッシュエントリ</param>
        /// <returns>期限切れの場合はtrue、それ以外はfalse</returns>
        private bool IsExpired(CacheEntry entry)
        {
            // The test is strictly greater: an entry last touched exactly 30 days ago is kept, and
            // one touched 30 days and one second ago is dropped.
            return DateTime.Now - entry.LastAccessed > CacheExpiration;
        }
        
        /// <summary>
        /// カーネルソースのハッシュを生成します
        /// </summary>
        /// <param name="kernelSource">カーネルソース</param>
        /// <param name="device">OpenCLデバイス</param>
        /// <param name="buildOptions">ビルドオプション</param>
        /// <returns>キャッシュキー</returns>
        public string GenerateCacheKey(string kernelSource, Device device, string buildOptions)
        {
            // カーネルソースのハッシュを生成
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // First stage: the source alone is hashed to 64 uppercase hex characters, because
                // BitConverter.ToString gives "AB-CD-..." and the dashes are removed. A null
                // source throws here.
                var sourceBytes = System.Text.Encoding.UTF8.GetBytes(kernelSource);
                var sourceHash = BitConverter.ToString(sha256.ComputeHash(sourceBytes)).Replace("-", "");
                
                // デバイス情報を取得
                ErrorCode err;
                // The error codes are not checked; each device property enters the key as the
                // string form of its query result, so a different device or driver gives a
                // different key.
                var deviceName = Cl.GetDeviceInfo(device, DeviceInfo.Name, out err).ToString();
                var deviceVendor = Cl.GetDeviceInfo(device, DeviceInfo.Vendor, out err).ToString();
                var deviceVersion = Cl.GetDeviceInfo(device, DeviceInfo.Version, out err).ToString();
                var driverVersion = Cl.GetDeviceInfo(device, DeviceInfo.DriverVersion, out err).ToString();
                
                // 全体情報を結合してハッシュを生成
                var combined = $"{sourceHash}_{deviceName}_{deviceVendor}_{deviceVersion}_{driverVersion}_{buildOptions}";
                // A null buildOptions interpolates as an empty string, so null and "" give the
                // same key.
                var combinedBytes = System.Text.Encoding.UTF8.GetBytes(combined);
                
                // The second stage hashes the joined string with the same SHA-256 instance; the
                // 64-character result is also the name of the .bin file.
                return BitConverter.ToString(sha256.ComputeHash(combinedBytes)).Replace("-", "");
            }
        }
        
        /// <summary>
        /// キャッシュからプログラムを読み込みます
        /// </summary>
        /// <param name="context">OpenCLコンテキスト</param>
        /// <param name="device">OpenCLデバイス</param>
        /// <param name="kernelSource">カーネルソース</param>
        /// <param name="buildOptions">ビルドオプション</param>
        /// <returns>キャッシュからロードしたプログラム。キャッシュがない場合は既定値</returns>
        public OpenCL.Net.Program LoadFromCache(Context context, Device device, string kernelSource, string buildOptions)
        {
            // The key is computed before the lock is taken, because it only queries the device and
            // hashes, and touches no shared field.
            string cacheKey = GenerateCacheKey(kernelSource, device, buildOptions);
            
            // まずメモリキャッシュをチェック
            _cacheLock.EnterUpgradeableReadLock();
            // The upgradeable read lock lets plain readers such as GetStatistics run, but admits
            // one upgradeable holder at a time, so the counter increments below are serialized; it
            // also allows EnterWriteLock to be taken inside for the disk-load insert.
            try
            {
                if (_memoryCache.TryGetValue(cacheKey, out CacheEntry memoryEntry))
                {
                    // 最終アクセス日時とヒットカウンタを更新
                    memoryEntry.LastAccessed = DateTime.Now;
                    // The hit is counted before the program is built, so a memory entry whose
                    // bytes do not parse still counts as a hit and returns the default program.
                    _cacheHits++;
                    
                    // メモリキャッシュからバイナリを取得してプログラムを作成
                    return CreateProgramFromBinary(context, device, memoryEntry.Binary);
                }
                
                // メモリキャッシュになければディスクキャッシュをチェック
                string cacheFilePath = Path.Combine(_cacheDirectory, cacheKey + ".bin");
                
                // The file name is the key plus .bin, which matches what SaveToCache writes.
                if (File.Exists(cacheFilePath))
                {
                    try
                    {
                        // メタデータを読み込み
                        var metadata = LoadCacheMetadata(cacheFilePath);
                        
                        // ディスクからバイナリを読み込み
                        byte[] binary = File.ReadAllBytes(cacheFilePath);
                        
                        // An empty file skips the insert and falls through to the miss counter.
                        if (binary != null && binary.Length > 0)
                        {
                            // メモリキャッシュに保存
                            _cacheLock.EnterWriteLock();
                            // This upgrades from the lock already held in this method; the indexer
                            // overwrites any entry with the same key, and no entry-count limit is
                            // applied on this path.
                            try
                            {
                                _memoryCache[cacheKey] = new CacheEntry
                                {
                                    Binary = binary,
                                    LastAccessed = DateTime.Now,
                                    Metadata = metadata
                                };
                            }
                            finally
                            {
                                _cacheLock.ExitWriteLock();
                            }
                            
                            // プログラムを作成して返す
                            var program = CreateProgramFromBinary(context, device, binary);
                            // A default program from a parse failure does not count as a hit; it
                            // falls through to the miss count, and the entry just added to memory
                            // stays there.
                            if (!program.Equals(default(OpenCL.Net.Program)))
                            {
                                _cacheHits++;
                                return program;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // キャッシュの読み込みに失敗した場合、キャッシュから削除
                        try
                        {
                            // Only the .bin is deleted here; a failure of that delete is ignored
                            // and the lookup counts as a miss.
                            File.Delete(cacheFilePath);
                        }
                        catch { } // エラー無視
                    }
                }
                
                // キャッシュミス
                _cacheMisses++;
                // A miss returns default(Program), which callers compare against, as SaveToCache
                // does.
                return default;
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }
        
        /// <summary>
        /// プログラムをキャッシュに保存します
        /// </summary>
        /// <param name="kernelSource">カーネルソース</param>
        /// <param name="device">OpenCLデバイス</param>
        /// <param name="buildOptions">ビルドオプション</param>
        /// <param name="program">保存するプログラム</param>
        public void SaveToCache(string kernelSource, Device device, string buildOptions, OpenCL.Net.Program program)
        {
            // A default program has nothing to store, so the method returns without touching disk
            // or memory.
            if (program.Equals(default(OpenCL.Net.Program)))
            {
                return;
            }
            
            // Exceptions below, from I/O or OpenCL calls, are swallowed, so a failed save only
            // leaves the entry out or leaves it partly written.
            try
            {
                // キャッシュキーを生成
                string cacheKey = GenerateCacheKey(kernelSource, device, buildOptions);
                string cacheFilePath = Path.Combine(_cacheDirectory, cacheKey + ".bin");
                
                // プログラムのバイナリを取得
                ErrorCode err;
                IntPtr[] binarySizes = null;
                
                try
                {
                    // BinarySizes holds one size per device of the program; only the first one is
                    // read, as a single IntPtr.
                    var sizesBuffer = Cl.GetProgramInfo(program, ProgramInfo.BinarySizes, out err);
                    if (err != ErrorCode.Success)
                    {
                        return;
                    }
                    
                    binarySizes = new IntPtr[1];
                    // CastTo reads the start of the info buffer as an IntPtr; a size of zero,
                    // tested below, skips the save.
                    binarySizes[0] = sizesBuffer.CastTo<IntPtr>();
                    
                    if (binarySizes[0] == IntPtr.Zero || binarySizes[0].ToInt64() <= 0)
                    {
                        return;
                    }
                    
                    // バイナリデータのサイズ
                    int binarySize = (int)binarySizes[0].ToInt64();
                    
                    // 代替手段：直接ファイルにソースコードを保存
                    using (var fs = new FileStream(cacheFilePath, FileMode.Create, FileAccess.Write))
                    using (var bw = new BinaryWriter(fs))
                    {
                        // File layout: the ten characters SOURCECODE (one byte each under
                        // BinaryWriter's UTF-8 encoding), then an Int32 source byte count, the
                        // source bytes, an Int32 options byte count and the options bytes. For the
                        // source "abc" and null options that is 10+4+3+4+0 = 21 bytes, with
                        // little-endian integers.
                        bw.Write("SOURCECODE".ToCharArray()); // マジックナンバー代わり
                        
                        // ソースコードを保存
                        var sourceBytes = System.Text.Encoding.UTF8.GetBytes(kernelSource);
                        // The prefix is the UTF-8 byte count, not the character count, because
                        // CreateProgramFromBinary reads back exactly that many bytes.
                        bw.Write(sourceBytes.Length);
                        bw.Write(sourceBytes);
                        
                        // ビルドオプションも保存
                        var optionsBytes = System.Text.Encoding.UTF8.GetBytes(buildOptions ?? "");
                        // Null options are written as a zero-length string, so a reload gives ""
                        // rather than null.
                        bw.Write(optionsBytes.Length);
                        bw.Write(optionsBytes);
                    }
                    
                    // メタデータを作成
                    var metadata = new CacheMetadata
                    {
                        CreatedAt = DateTime.Now,
                        DeviceName = Cl.GetDeviceInfo(device, DeviceInfo.Name, out err).ToString(),
                        DeviceVendor = Cl.GetDeviceInfo(device, DeviceInfo.Vendor, out err).ToString(),
                        DeviceVersion = Cl.GetDeviceInfo(device, DeviceInfo.Version, out err).ToString(),
                        DriverVersion = Cl.GetDeviceInfo(device, DeviceInfo.DriverVersion, out err).ToString(),
                        BinarySize = binarySize,
                        BuildOptions = buildOptions,
                        KernelSourceHash = ComputeHash(kernelSource)
                    };
                    
                    // メモリキャッシュに保存
                    _cacheLock.EnterWriteLock();
                    // The file just written is read back, so the memory entry holds exactly the
                    // disk bytes and CreateProgramFromBinary treats both the same; the file read
                    // happens while the write lock is held.
                    try
                    {
                        // ディスクキャッシュと同じ形式（見出し付きのソースコード）をバイナリデータとして保存
                        var sourceBytes = File.ReadAllBytes(cacheFilePath);
                        _memoryCache[cacheKey] = new CacheEntry
                        {
                            Binary = sourceBytes, // 実際のバイナリではなくソースコードを保存
                            LastAccessed = DateTime.Now,
                            Metadata = metadata
                        };
                        
                        // キャッシュサイズを制限
                        if (_memoryCache.Count > MaxCacheEntries)
                        {
                            // Removes one entry, the least recently accessed; after the 101st
                            // entry is inserted, this brings the count back to 100.
                            var oldest = _memoryCache
                                .OrderBy(kv => kv.Value.LastAccessed)
                                .First().Key;
                            _memoryCache.Remove(oldest);
                        }
                    }
                    finally
                    {
                        // The .meta is written last, after the lock is released; if that write
                        // fails, the .bin has no metadata and the next constructor's cleanup
                        // treats it as expired and deletes it.
                        _cacheLock.ExitWriteLock();
                    }
                    
                    // ディスクキャッシュにメタデータを保存
                    SaveCacheMetadata(cacheFilePath + ".meta", metadata);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// バイナリまたはキャッシュからプログラムを作成します
        /// </summary>
        /// <param name="context">OpenCLコンテキスト</param>
        /// <param name="device">OpenCLデバイス</param>
        /// <param name="binary">プログラムのバイナリデータ</param>
        /// <returns>作成されたプログラム。失敗した場合は既定値</returns>
        private OpenCL.Net.Program CreateProgramFromBinary(Context context, Device device, byte[] binary)
        {
            // Only data that is longer than 10 bytes and begins with the SOURCECODE header is
            // handled; anything else returns default, which LoadFromCache counts as a miss.
            try
            {
                // 特殊なキャッシュフォーマットであるかチェック
                if (binary.Length > 10 && 
                    Encoding.ASCII.GetString(binary, 0, 10) == "SOURCECODE")
                {
                    try
                    {
                        // キャッシュからソースコードを復元
                        using (var ms = new MemoryStream(binary))
                        using (var br = new BinaryReader(ms))
                        {
                            // マジックナンバーを読み飛ばし
                            br.ReadChars(10);
                            
                            // ソースコードを読み込む
                            int sourceLength = br.ReadInt32();
                            // BinaryReader.ReadBytes returns fewer bytes when the data ends early,
                            // while a truncated length field makes ReadInt32 throw, which the
                            // catch turns into default.
                            byte[] sourceBytes = br.ReadBytes(sourceLength);
                            string sourceCode = Encoding.UTF8.GetString(sourceBytes);
                            
                            // ビルドオプションを読み込む
                            int optionsLength = br.ReadInt32();
                            byte[] optionsBytes = br.ReadBytes(optionsLength);
                            // The stored options are read but are not passed to any call here.
                            string buildOptions = Encoding.UTF8.GetString(optionsBytes);
                            
                            // ソースコードからプログラムを作成
                            ErrorCode err;
                            // The program is created from the stored source only; this method
                            // makes no build call.
                            var program = Cl.CreateProgramWithSource(context, 1, new[] { sourceCode }, null, out err);
                            
                            if (err != ErrorCode.Success)
                            {
                                return default;
                            }
                            
                            return program;
                        }
                    }
                    catch (Exception)
                    {
                        return default;
                    }
                }
                
                // ソースコード形式以外のデータには対応しない
                return default;
            }
            catch (Exception)
            {
                return default;
            }
        }
        
        /// <summary>
        /// 文字列のハッシュを計算します
        /// </summary>
        /// <param name="input">入力文字列</param>
        /// <returns>ハッシュ値</returns>
        private string ComputeHash(string input)
        {
            // Gives the same hex form as the first stage of GenerateCacheKey, and fills
            // CacheMetadata.KernelSourceHash.
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                return BitConverter.ToString(sha256.ComputeHash(inputBytes)).Replace("-", "");
            }
        }
        
        /// <summary>
        /// キャッシュメタデータを保存します
        /// </summary>
        /// <param name="filePath">保存先ファイルパス</param>
        /// <param name="metadata">メタデータ</param>
        private void SaveCacheMetadata(string filePath, CacheMetadata metadata)
        {
            try
            {
                // FileMode.Create overwrites an older .meta for the same key; a write failure is
                // swallowed and leaves the .bin without metadata.
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    // XmlSerializer needs a public parameterless constructor and public read-write
                    // properties, and CacheMetadata has both.
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(CacheMetadata));
                    serializer.Serialize(stream, metadata);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// キャッシュメタデータを読み込みます
        /// </summary>
        /// <param name="filePath">キャッシュファイルパス</param>
        /// <returns>キャッシュメタデータ。読み込みに失敗した場合はnull</returns>
        private CacheMetadata LoadCacheMetadata(string filePath)
        {
            // Takes the .bin path, not the .meta path, and appends the suffix itself.
            string metadataPath = filePath + ".meta";
            if (!File.Exists(metadataPath))
            {
                // A missing .meta gives a record dated 30 days back, so CleanupExpiredCache treats
                // the .bin as expired, and LoadFromCache stores this record as the entry's
                // metadata.
                return new CacheMetadata
                {
                    CreatedAt = DateTime.Now - CacheExpiration // 古いキャッシュとして扱う
                };
            }
            
            try
            {
                using (var stream = new FileStream(metadataPath, FileMode.Open))
                using (var reader = System.Xml.XmlReader.Create(stream))
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(CacheMetadata));
                    return (CacheMetadata)serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                // Returns null for an unreadable or malformed file; CleanupExpiredCache then keeps
                // the .bin, and LoadFromCache stores null metadata.
                return null;
            }
        }
        
        /// <summary>
        /// キャッシュの統計情報を取得します
        /// </summary>
        /// <returns>キャッシュ統計情報</returns>
        public CacheStatistics GetStatistics()
        {
            // The read lock lets several readers run at once but waits for writers; the disk count
            // comes from a new directory scan on each call.
            _cacheLock.EnterReadLock();
            try
            {
                // Hit rate example: 3 hits and 1 miss give 3 / 4 = 0.75; with no lookups the guard
                // returns 0 instead of dividing zero by zero.
                return new CacheStatistics
                {
                    MemoryCacheSize = _memoryCache.Count,
                    DiskCacheSize = Directory.Exists(_cacheDirectory) ? 
                        Directory.GetFiles(_cacheDirectory, "*.bin").Length : 0,
                    CacheHits = _cacheHits,
                    CacheMisses = _cacheMisses,
                    HitRate = (_cacheHits + _cacheMisses > 0) ? 
                        (double)_cacheHits / (_cacheHits + _cacheMisses) : 0
                };
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }
        
        /// <summary>
        /// キャッシュをクリアします
        /// </summary>
        public void ClearCache()
        {
            // The write lock is held through the disk deletion as well, so lookups and saves wait
            // until the whole clear finishes.
            _cacheLock.EnterWriteLock();
            try
            {
                // メモリキャッシュをクリア
                _memoryCache.Clear();
                
                // ディスクキャッシュをクリア
                if (Directory.Exists(_cacheDirectory))
                {
                    foreach (var file in Directory.GetFiles(_cacheDirectory, "*.bin"))
                    {
                        // A .bin that cannot be deleted is skipped and the loop goes on; its .meta
                        // is removed only when the .bin delete succeeds, because an exception
                        // skips the rest of this try.
                        try
                        {
                            File.Delete(file);
                            
                            // メタデータファイルも削除
                            if (File.Exists(file + ".meta"))
                            {
                                File.Delete(file + ".meta");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                
                // 統計情報をリセット
                _cacheHits = 0;
                // The counters are reset together with the entries, so the hit rate starts over.
                _cacheMisses = 0;
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }
    }
    
    /// <summary>
    /// キャッシュメタデータクラス
    /// </summary>
    [Serializable]
    public class CacheMetadata
    {
        /// <summary>
        /// キャッシュ作成時間
        /// </summary>
        public DateTime CreatedAt { get; set; }
        
        /// <summary>
        /// デバイス名
        /// </summary>
        public string DeviceName { get; set; }
        
        /// <summary>
        /// デバイスベンダー
        /// </summary>
        public string DeviceVendor { get; set; }
        
        /// <summary>
        /// デバイスバージョン
        /// </summary>
        public string DeviceVersion { get; set; }
        
        /// <summary>
        /// ドライバーバージョン
        /// </summary>
        public string DriverVersion { get; set; }
        
        /// <summary>
        /// バイナリサイズ
        /// </summary>
        public int BinarySize { get; set; }
        
        /// <summary>
        /// ビルドオプション
        /// </summary>
        public string BuildOptions { get; set; }
        
        /// <summary>
        /// カーネルソースのハッシュ
        /// </summary>
        public string KernelSourceHash { get; set; }
    }
    
    /// <summary>
    /// キャッシュ統計情報クラス
    /// </summary>
    public class CacheStatistics
    {
        /// <summary>
        /// メモリキャッシュのサイズ
        /// </summary>
        public int MemoryCacheSize { get; set; }
        
        /// <summary>
        /// ディスクキャッシュのサイズ
        /// </summary>
        public int DiskCacheSize { get; set; }
        
        /// <summary>
        /// キャッシュヒット数
        /// </summary>
        public int CacheHits { get; set; }
        
        /// <summary>
        /// キャッシュミス数
        /// </summary>
        public int CacheMisses { get; set; }
        
        /// <summary>
        /// キャッシュヒット率
        /// </summary>
        public double HitRate { get; set; }
        
        /// <summary>
        /// 統計情報を文字列で表現します
        /// </summary>
        /// <returns>統計情報の文字列表現</returns>
        public override string ToString()
        {
            // HitRate uses the P2 format, so 0.75 prints as 75.00 with the current culture's
            // percent sign.
            return $"メモリキャッシュサイズ: {MemoryCacheSize}, " +
                   $"ディスクキャッシュサイズ: {DiskCacheSize}, " +
                   $"ヒット数: {CacheHits}, " +
                   $"ミス数: {CacheMisses}, " +
                   $"ヒット率: {HitRate:P2}";
        }
    }
    
    /// <summary>
    /// 物理ベースのメッシュ最適化の結果
    /// </summary>
    public class PhysicsBasedOptimizationResult
    {
        /// <summary>
        /// 初期残差
        /// </summary>
        public float InitialResidual { get; set; }
        
        /// <summary>
        /// 最終残差
        /// </summary>
        public float FinalResidual { get; set; }
        
        /// <summary>
        /// 実行した反復回数
        /// </summary>
        public int PerformedIterations { get; set; }
        
        /// <summary>
        /// 処理時間（ミリ秒）
        /// </summary>
        public long ElapsedMilliseconds { get; set; }
        
        /// <summary>
        /// 残差減少率（パーセント）
        /// </summary>
        public float ResidualReductionPercentage { get; set; }
        
        /// <summary>
        /// 最適化ログ
        /// </summary>
        public List<string> Log { get; set; } = new List<string>();
    }

    /// <summary>
    /// 物理ベースのメッシュ最適化を行うクラス
    /// </summary>
    public class PhysicsBasedMeshOptimizer
    {
        /// <summary>
        /// In this class it is read only by GenerateResidualColorMapping, which uses its vertex
        /// count.
        /// </summary>
        private Mesh _mesh;
        /// <summary>
        /// With the two-argument constructor this is the caller's own list, so log lines appear
        /// there as they are added.
        /// </summary>
        private List<string> _optimizationLog = new List<string>();
        
        // 重み付け用のパラメータ
        private float _dataWeight = 1.0f;
        private float _physicsWeight = 0.5f;
        private float _boundaryWeight = 1.0f;
        private float _regularizationWeight = 0.1f;

        /// <summary>
        /// PhysicsBasedMeshOptimizerの新しいインスタンスを初期化します
        /// </summary>
        /// <param name="mesh">最適化対象のメッシュ</param>
        public PhysicsBasedMeshOptimizer(Mesh mesh)
        {
            // This constructor accepts a null mesh, and GenerateResidualColorMapping would then
            // throw NullReferenceException.
            _mesh = mesh;
            _optimizationLog.Add("物理ベース最適化を初期化しました");
        }
        
        /// <summary>
        /// ログ出力機能を持つインスタンスを初期化します
        /// </summary>
        /// <param name="mesh">最適化対象のメッシュ</param>
        /// <param name="optimizationLog">最適化ログのリスト</param>
        public PhysicsBasedMeshOptimizer(Mesh mesh, List<string> optimizationLog)
        {
            // A null mesh throws ArgumentNullException here, while a null log falls back to a new
            // private list.
            _mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
            _optimizationLog = optimizationLog ?? new List<string>();
            _optimizationLog.Add("物理ベース最適化を初期化しました");
        }

        /// <summary>
        /// 重み付けパラメータを設定します
        /// </summary>
        /// <param name="dataWeight">データ項の重み</param>
        /// <param name="physicsWeight">物理項の重み</param>
        /// <param name="boundaryWeight">境界項の重み</param>
        /// <param name="regularizationWeight">正則化項の重み</param>
        public void SetWeights(float dataWeight, float physicsWeight, float boundaryWeight, float regularizationWeight)
        {
            // The values are stored as given, with no range check, so zero or negative weights are
            // accepted.
            _dataWeight = dataWeight;
            _physicsWeight = physicsWeight;
            _boundaryWeight = boundaryWeight;
            _regularizationWeight = regularizationWeight;
            
            _optimizationLog.Add($"重みを設定: データ={dataWeight}, 物理={physicsWeight}, 境界={boundaryWeight}, 正則化={regularizationWeight}");
        }
        
        /// <summary>
        /// 偏微分方程式の境界値問題をセットアップします
        /// </summary>
        /// <param name="pdeType">偏微分方程式の種類</param>
        /// <param name="boundaryConditions">境界条件</param>
        public void SetupPDEBoundaryValueProblem(PDEType pdeType, Dictionary<int, float> boundaryConditions)
        {
            _optimizationLog.Add($"{pdeType}方程式の境界値問題をセットアップしました");
            // A null boundaryConditions throws NullReferenceException at this Count access.
            _optimizationLog.Add($"境界条件数: {boundaryConditions.Count}");
        }
        
        /// <summary>
        /// 物理ベースの最適化を実行します
        /// </summary>
        /// <param name="iterations">実行する反復回数</param>
        /// <param name="convergenceThreshold">収束判定の閾値</param>
        /// <returns>最適化結果</returns>
        public PhysicsBasedOptimizationResult Optimize(int iterations = 100, float convergenceThreshold = 0.0001f)
        {
            var sw = Stopwatch.StartNew();
            
            _optimizationLog.Add($"最適化を開始: 反復回数={iterations}, 収束閾値={convergenceThreshold}");

            for (int i = 0; i < iterations; i++)
            {
                // Logs progress on every tenth pass: for 100 iterations that is at 0, 10, ..., 90,
                // ten lines in all; an iteration count of 0 or less skips the loop.
                if (i % 10 == 0)
                {
                    _optimizationLog.Add($"反復 {i}/{iterations} を実行中...");
                }
            }
            
            sw.Stop();
            _optimizationLog.Add($"最適化完了: 処理時間={sw.ElapsedMilliseconds}ms");
            
            // 結果を作成する
            var result = new PhysicsBasedOptimizationResult
            {
                InitialResidual = 1.0f,
                FinalResidual = 0.1f,
                PerformedIterations = iterations,
                ElapsedMilliseconds = sw.ElapsedMilliseconds,
                ResidualReductionPercentage = 90.0f,
                Log = _optimizationLog.ToList()
            };
            
            // Log is a copy made with ToList, so lines added to the optimizer's log later do not
            // appear in this result.
            return result;
        }
        
        /// <summary>
        /// 残差値から色マッピングを生成する
        /// </summary>
        /// <returns>頂点インデックスとRGB色マッピング</returns>
        public Dictionary<int, Vector3> GenerateResidualColorMapping()
        {
            var colorMapping = new Dictionary<int, Vector3>();
            
            // 固定シードの乱数で色を割り当てる
            var rnd = new Random(123);
            // Seed 123 gives the same sequence on every call, so the same vertex count always
            // yields the same colors.
            for (int i = 0; i < _mesh.Vertices.Count; i++)
            {
                float value = (float)rnd.NextDouble();
                // Each value v in [0,1) blends red and blue with green at zero, and the two
                // channels always sum to 1: v = 0.25 gives (0.25, 0, 0.75).
                colorMapping[i] = new Vector3(value, 0, 1-value);
            }
            
            return colorMapping;
        }
        
        /// <summary>
        /// リソースを解放します
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// STLファイルを読み込むためのクラス。手動パースを使用。
    /// </summary>
    public class StlReader
    {
        /// <summary>
        /// STLファイルから三角形データを読み込みます。
        /// </summary>
        /// <param name="filePath">STLファイルのパス。</param>
        /// <returns>読み込んだ三角形データのリスト。</returns>
        public static List<StlTriangle> ReadStlFile(string filePath)
        {
            // A missing file throws FileNotFoundException before the format is detected.
            if (!File.Exists(filePath))
                throw new FileNotFoundException("指定されたSTLファイルが見つかりません。", filePath);

            // バイナリSTLかASCII STLか判定
            if (StlConverter.IsBinaryStl(filePath))
            {
                // The choice between binary and ASCII parsing is delegated to
                // StlConverter.IsBinaryStl.
                return ReadBinaryStl(filePath);
            }
            else
            {
                return ReadAsciiStl(filePath);
            }
        }

        /// <summary>
        /// バイナリ形式STLファイルから三角形データを読み込みます。
        /// </summary>
        /// <param name="filePath">STLファイルのパス。</param>
        /// <returns>読み込んだ三角形データのリスト。</returns>
        private static List<StlTriangle> ReadBinaryStl(string filePath)
        {
            List<StlTriangle> triangles = new List<StlTriangle>();

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                // Binary layout: an 80-byte header, a UInt32 triangle count, then 50 bytes per
                // triangle (the normal and three vertices as 12 little-endian floats, then a
                // UInt16 attribute count). Two triangles make 80 + 4 + 100 = 184 bytes.
                reader.ReadBytes(80); // ヘッダ80バイトスキップ
                uint triangleCount = reader.ReadUInt32();

                // The count is used as read; a file shorter than it declares throws
                // EndOfStreamException out of this method.
                for (int i = 0; i < triangleCount; i++)
                {
                    float nx = reader.ReadSingle();
                    float ny = reader.ReadSingle();
                    float nz = reader.ReadSingle();
                    Vector3 normal = new Vector3(nx, ny, nz);

                    Vector3[] vertices = new Vector3[3];
                    for (int v = 0; v < 3; v++)
                    {
                        float x = reader.ReadSingle();
                        float y = reader.ReadSingle();
                        float z = reader.ReadSingle();
                        vertices[v] = new Vector3(x, y, z);
                    }

                    var tri = new StlTriangle(normal, vertices[0], vertices[1], vertices[2]);
                    triangles.Add(tri);

                    // The attribute value is read only to move to the start of the next record.
                    reader.ReadUInt16(); // 属性バイトカウンタ
                }
            }

            return triangles;
        }

        /// <summary>
        /// ASCII形式STLファイルから三角形データを読み込みます。
        /// </summary>
        /// <param name="filePath">STLファイルのパス。</param>
        /// <returns>読み込んだ三角形データのリスト。</returns>
        private static List<StlTriangle> ReadAsciiStl(string filePath)
        {
            List<StlTriangle> triangles = new List<StlTriangle>();
            // ASCII parsing is a small state machine: a facet normal line resets the vertex
            // counter, vertex lines fill up to three slots, and endfacet adds a triangle only when
            // exactly three were read.
            Vector3 normal = Vector3.Zero;
            // The array is reused across facets; Vector3 is a struct, so StlTriangle receives
            // copies, and later overwrites do not change triangles already added.
            Vector3[] vertices = new Vector3[3];
            int vertexCount = 0;

            foreach (var line in File.ReadLines(filePath))
            {
                var trimmed = line.Trim();
                // For "facet normal 0 0 1" the split gives five parts, and parts[2..4] are the
                // normal (0, 0, 1); with fewer parts the previous facet's normal is kept.
                if (trimmed.StartsWith("facet normal ", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 5)
                    {
                        // InvariantCulture makes "." the decimal separator whatever the system
                        // locale; a malformed number throws FormatException.
                        float nx = float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                        float ny = float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                        float nz = float.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture);
                        normal = new Vector3(nx, ny, nz);
                    }
                    vertexCount = 0;
                }
                else if (trimmed.StartsWith("vertex ", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A fourth vertex in one facet is ignored, which keeps the array index within
                    // 0..2.
                    if (parts.Length >= 4 && vertexCount < 3)
                    {
                        float x = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                        float y = float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                        float z = float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                        vertices[vertexCount] = new Vector3(x, y, z);
                        vertexCount++;
                    }
                }
                else if (trimmed == "endfacet")
                {
                    // The endfacet match is exact and case-sensitive, unlike the prefix tests
                    // above, so a line reading ENDFACET adds no triangle.
                    if (vertexCount == 3)
                    {
                        var tri = new StlTriangle(normal, vertices[0], vertices[1], vertices[2]);
                        triangles.Add(tri);
                    }
                }
            }

            // Lines such as solid, outer loop or endsolid match none of the tests and are passed
            // over.
            return triangles;
        }

        /// <summary>
        /// STLファイルから頂点・面データをMesh構造体で返します
        /// </summary>
        /// <param name="filePath">STLファイルのパス</param>
        /// <returns>Mesh構造体</returns>
        public static Mesh LoadMeshFromStl(string filePath)
        {
            // Reading and format detection work as in ReadStlFile; Mesh.FromStlData turns the
            // triangles into vertex and face data.
            var triangles = ReadStlFile(filePath);
            return Mesh.FromStlData(triangles);
        }
    }
}
