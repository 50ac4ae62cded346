using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FSAutoUpdate.Core
{
    /// <summary>
    /// Tiện ích xử lý tệp tin, mã hash, bộ đếm tốc độ tải và phiên bản.
    /// Tối ưu hóa tốc độ đọc (buffer lớn), tính MD5 và ghi đè trực tiếp tệp tin.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Tính mã MD5 hash của tệp tin (đọc buffer 64KB để tối ưu tốc độ I/O).
        /// </summary>
        public static string GetMD5HashFromFile(string filePath)
        {
            // A missing file and a read failure both give an empty string, which never equals a
            // real checksum.
            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            try
            {
                // FileShare.ReadWrite lets the hash be taken while another process still has the
                // file open for writing. Reads use a 64 KB buffer.
                using (var md5 = MD5.Create())
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                {
                    byte[] hashBytes = md5.ComputeHash(fileStream);
                    StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                    foreach (byte b in hashBytes)
                    {
                        // Output is 32 lowercase hex characters, two per byte.
                        sb.Append(b.ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Lỗi tính MD5 cho {filePath}: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Ghi đè tệp tin đích bằng tệp nguồn (xóa tệp cũ rồi di chuyển tệp mới vào).
        /// </summary>
        public static bool MoveWithReplace(string sourceFileName, string destFileName)
        {
            // Returns false without touching the destination when the source is missing.
            if (!File.Exists(sourceFileName))
            {
                return false;
            }

            try
            {
                var dirName = Path.GetDirectoryName(destFileName);
                if (!string.IsNullOrEmpty(dirName) && !Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }

                // Bỏ thuộc tính chỉ đọc và xóa tệp đích cũ
                if (File.Exists(destFileName))
                {
                    // Clears ReadOnly first, because File.Delete throws on a read-only file.
                    File.SetAttributes(destFileName, FileAttributes.Normal);
                    // Delete-then-move is not atomic. If the move fails, the old destination is
                    // already gone and only the fallback copy can put a file there.
                    File.Delete(destFileName);
                }

                File.Move(sourceFileName, destFileName);
                return File.Exists(destFileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Lỗi ghi đè tệp tin {destFileName}: {ex.Message}");
                // Thử copy & xóa nếu File.Move lỗi
                try
                {
                    // The source is deleted only after the copy has succeeded.
                    File.Copy(sourceFileName, destFileName, true);
                    if (File.Exists(sourceFileName)) File.Delete(sourceFileName);
                    return File.Exists(destFileName);
                }
                catch (Exception ex2)
                {
                    Console.WriteLine($"Lỗi sao chép tệp tin {destFileName}: {ex2.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Đọc phiên bản hiện tại từ tệp iupdate.cfg.
        /// </summary>
        public static string ReadVersion(string versionFile, string defaultVersion)
        {
            // A missing or blank file gets defaultVersion written to it, so later reads find a
            // value. Any exception returns defaultVersion without writing.
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, versionFile);
                if (File.Exists(p))
                {
                    string v = File.ReadAllText(p).Trim();
                    if (!string.IsNullOrEmpty(v)) return v;
                }
                // Ghi mặc định nếu chưa có
                WriteVersion(versionFile, defaultVersion);
                return defaultVersion;
            }
            catch
            {
                return defaultVersion;
            }
        }

        /// <summary>
        /// Ghi phiên bản mới vào tệp iupdate.cfg.
        /// </summary>
        public static void WriteVersion(string versionFile, string version)
        {
            try
            {
                // Stored trimmed, matching the trim in ReadVersion. Encoding.UTF8 writes a
                // byte-order mark, which File.ReadAllText strips on read.
                File.WriteAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, versionFile),
                    version.Trim(),
                    Encoding.UTF8
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Lỗi lưu phiên bản: {ex.Message}");
            }
        }

        /// <summary>
        /// Định dạng dung lượng bytes sang chuỗi KB/MB/GB.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            // Divides by 1024 until the value is under 1024 or the unit reaches TB. For example,
            // 1536 gives "1.5 KB" and 0 gives "0 B". Negative values stay in bytes.
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Định dạng tốc độ tải bytes/sec sang KB/s hoặc MB/s.
        /// </summary>
        public static string FormatSpeed(double bytesPerSec)
        {
            if (bytesPerSec <= 0) return "0.00 KB/s";
            double kbPerSec = bytesPerSec / 1024.0;
            // The switch to MB/s is at 1000 KB/s, not 1024. So 1,024,000 B/s shows as "0.98 MB/s"
            // and 1,048,576 B/s as "1.00 MB/s".
            if (kbPerSec < 1000)
            {
                return $"{kbPerSec:0.00} KB/s";
            }
            else
            {
                double mbPerSec = kbPerSec / 1024.0;
                return $"{mbPerSec:0.00} MB/s";
            }
        }
    }
}
