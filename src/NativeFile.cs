/*
 * Validates a described file (name, size, SHA-256, upload path), downloads it from a given origin,
 * checks its contents and stores it in a per-hash cache folder, writing a Zone.Identifier stream
 * on each stored file. Fetch runs in order: name and field checks, reuse of a matching cached
 * copy, an HTTP read of exactly size bytes, Check, then a marked temporary file renamed into
 * place. Prune separately deletes week-old cached files whose bytes still hash to their folder
 * name.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ScreenNotice {
    sealed class NativeFile {
        /// <summary>
        /// Each subfolder is named by the lowercase SHA-256 of the files it holds.
        /// </summary>
        static readonly string Cache = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ScreenNotice", "ReceivedFiles");
        /// <summary>
        /// Opens path:Zone.Identifier, an NTFS alternate data stream of the file, for Mark.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);
        /// <summary>
        /// Description of the expected file; Fetch validates every field before any network or disk
        /// work.
        /// </summary>
        public string name { get; set; }
        public string sha256 { get; set; }
        public string url { get; set; }
        public int size { get; set; }
        /// <summary>
        /// Lowercase hex without dashes, 64 characters, the form of folder names and sha256.
        /// </summary>
        static string Hash(byte[] bytes) {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "")
                    .ToLowerInvariant();
        }
        /// <summary>
        /// Folders not named as a hash and reparse points are skipped, files over 50 MiB are never
        /// read, and any error ends the pass with a log line only.
        /// </summary>
        internal static void Prune() {
            try {
                if (!Directory.Exists(Cache)) return;
                foreach (string folder in Directory.EnumerateDirectories(Cache)) {
                    string id = Path.GetFileName(folder);
                    if (!Regex.IsMatch(id, "^[a-f0-9]{64}$") ||
                        (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                        continue;
                    foreach (string file in Directory.EnumerateFiles(folder)) {
                        FileInfo info = new FileInfo(file);
                        if (info.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-7) || info.Length > 50L << 20 ||
                            (info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if (Hash(File.ReadAllBytes(file)) == id) File.Delete(file);
                    }
                    if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
                }
            } catch (Exception ex) { Log.Info("附件缓存清理 " + ex.GetType().Name); }
        }
        /// <summary>
        /// Only .mp4 is accepted for video, otherwise pdf, doc(x), ppt(x) or xls(x). The stem gets
        /// control, format and path-invalid characters replaced by '_', outer spaces and dots
        /// trimmed, a 96-character limit and a '_' prefix when empty or a device name; e.g.
        /// 'con.pdf' becomes '_con.pdf' and 'a/b..docx' becomes 'a_b.docx'.
        /// </summary>
        string SafeName(bool video) {
            string value = name ?? "";
            if (!Regex.IsMatch(value, video ? @"(?i)\.mp4\z" :
                @"(?i)\.(pdf|docx?|pptx?|xlsx?)\z")) throw new InvalidDataException();
            string extension = Path.GetExtension(value);
            string stem = Regex.Replace(value.Substring(0, value.Length - extension.Length),
                @"[\p{Cc}\p{Cf}\\/:*?""<>|]", "_").Trim(' ', '.');
            if (stem.Length > 96) stem = stem.Substring(0, 96);
            if (stem == "" || Regex.IsMatch(stem, @"(?i)^(con|prn|aux|nul|com\d|lpt\d)(\.|$)")) stem = "_" + stem;
            return stem + extension;
        }
        /// <summary>
        /// Requires exact length and hash, then a signature by extension: 'ftyp' at offset 4 for
        /// mp4, '%PDF-' for pdf, a zip with its main part and [Content_Types].xml and no
        /// vbaProject.bin for x formats, and a fixed 8-byte header for .doc, .ppt and .xls. size ≥
        /// 8 keeps these reads in range.
        /// </summary>
        void Check(byte[] bytes, string ext) {
            if (bytes.Length != size || size < 8 || Hash(bytes) != sha256)
                throw new InvalidDataException();
            if (ext == ".mp4") { if (Encoding.ASCII.GetString(bytes, 4, 4) != "ftyp") throw new InvalidDataException(); }
            else if (ext == ".pdf") { if (Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-") throw new InvalidDataException(); }
            else if (ext.EndsWith("x")) {
                using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) {
                    // Given SafeName's list, any other x extension here is .pptx.
                    string required = ext == ".docx" ? "word/document.xml" : ext == ".xlsx" ?
                        "xl/workbook.xml" : "ppt/presentation.xml";
                    if (zip.GetEntry(required) == null || zip.GetEntry("[Content_Types].xml") == null ||
                        zip.Entries.Any(x => x.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException();
                }
            } else if (BitConverter.ToUInt64(bytes, 0) != 0xE11AB1A1E011CFD0)
                throw new InvalidDataException();
        }
        /// <summary>
        /// 0x40000000 is GENERIC_WRITE and disposition 2 is CREATE_ALWAYS, so an existing stream is
        /// replaced; share mode 0 holds it exclusively while writing.
        /// </summary>
        static void Mark(string path) {
            using (SafeFileHandle handle = CreateFile(path + ":Zone.Identifier", 0x40000000u, 0, IntPtr.Zero, 2, 0, IntPtr.Zero)) {
                if (handle.IsInvalid) throw new IOException("无法设置文件来源");
                using (FileStream stream = new FileStream(handle, FileAccess.Write)) {
                    byte[] data = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                    stream.Write(data, 0, data.Length);
                }
            }
        }
        internal string Fetch(string origin, bool video, CancellationToken cancel) {
            string name = SafeName(video);
            // Size limits are 20 MiB (20 << 20 = 20,971,520 bytes) for documents and 50 MiB for
            // video; the URL must be a relative /uploads path with expiry and signature, so only
            // origin sets the host.
            if (!Regex.IsMatch(sha256 ?? "", @"^[a-f0-9]{64}\z") || size < 8 ||
                size > (video ? 50 : 20) << 20 || !Regex.IsMatch(url ?? "", @"^/uploads/\d+-[a-f0-9]{24}\." +
                (video ? "mp4" : "bin") + @"\?exp=\d+&sig=[a-f0-9]{24}\z")) throw new InvalidDataException();
            string folder = Path.Combine(Cache, sha256);
            Directory.CreateDirectory(folder);
            // Neither the folder nor the cache root may be a reparse point.
            if (((File.GetAttributes(folder) | File.GetAttributes(Cache)) &
                FileAttributes.ReparsePoint) != 0) throw new IOException();
            string target = Path.Combine(folder, name), ext = Path.GetExtension(name).ToLowerInvariant();
            if (File.Exists(target)) {
                FileInfo existing = new FileInfo(target);
                if ((existing.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException();
                // A matching copy is checked, marked again and returned; otherwise the download
                // gets a random 8-character prefix instead of replacing the existing file.
                if (existing.Length == size) {
                    byte[] kept = File.ReadAllBytes(target);
                    if (Hash(kept) == sha256) { Check(kept, ext); Mark(target); return target; }
                }
                target = Path.Combine(folder, Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name);
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin.TrimEnd('/') + url);
            // Redirects are refused and both timeouts are 30 s; cancellation aborts the request so
            // a blocked read fails.
            request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 30000;
            byte[] bytes = new byte[size];
            using (cancel.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream()) {
                // The response length must equal size and the loop reads exactly size bytes; a
                // short stream ends in EndOfStreamException.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength != size)
                    throw new InvalidDataException();
                for (int got = 0; got < size;) {
                    cancel.ThrowIfCancellationRequested();
                    int read = stream.Read(bytes, got, size - got);
                    if (read == 0) throw new EndOfStreamException();
                    got += read;
                }
            }
            Check(bytes, ext);
            // The temporary file is marked before the rename, so the final name never appears
            // unmarked; File.Move throws if target exists, and finally then deletes the temporary
            // file.
            string temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (FileStream output = new FileStream(temp,
                    FileMode.CreateNew, FileAccess.Write)) output.Write(bytes, 0, size);
                Mark(temp);
                File.Move(temp, target);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
            return target;
        }
    }
}
