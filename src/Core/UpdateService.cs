using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FSAutoUpdate.Core
{
    /// <summary>
    /// Dịch vụ cập nhật: hỏi phiên bản trên máy chủ, kiểm tra tệp trò chơi, tải và ghi đè các tệp thay đổi.
    /// </summary>
    public class UpdateService
    {
        // Thư mục tạm (trong thư mục trình khởi chạy) chứa các tệp đang tải
        private const string TempFolderName = "update_temp";

        private readonly HttpClient _httpClient;

        public UpdateService()
        {
            AppConfig.ConfigureSecurityProtocols();
            _httpClient = new HttpClient();
        }

        private static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        // Tệp của chính trình khởi chạy đang chạy
        private static string LauncherPath
        {
            get { return Path.Combine(BaseDirectory, AppDomain.CurrentDomain.FriendlyName); }
        }

        private static string GetLocalPath(FileUpdateInfo file)
        {
            return Path.Combine(BaseDirectory, file.Name);
        }

        private static string GetTempPath(FileUpdateInfo file)
        {
            return Path.Combine(BaseDirectory, TempFolderName, file.Name);
        }

        /// <summary>
        /// Hỏi máy chủ phiên bản mới nhất và danh sách tệp. Mọi lỗi đều trả về Success = false.
        /// </summary>
        public async Task<CheckVersionResponse> CheckVersionAsync(string currentVersion)
        {
            try
            {
                string url = $"{AppConfig.GetBaseUrl()}/api/check" +
                    $"?product={Uri.EscapeDataString(AppConfig.ProductId)}" +
                    $"&client={Uri.EscapeDataString(AppConfig.ClientId)}" +
                    $"&version={Uri.EscapeDataString(currentVersion ?? string.Empty)}";

                using (HttpResponseMessage response = await _httpClient.GetAsync(url))
                {
                    response.EnsureSuccessStatusCode();
                    string json = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<CheckVersionResponse>(json) ?? new CheckVersionResponse();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Lỗi kiểm tra phiên bản: {ex.Message}");
                return new CheckVersionResponse();
            }
        }

        /// <summary>
        /// Trả về các tệp cần tải: kiểm tra nhanh so kích thước, kiểm tra đầy đủ so mã MD5.
        /// </summary>
        public List<FileUpdateInfo> VerifyClientFiles(List<FileUpdateInfo> files, Action<string, int> onProgress, bool quickCheck)
        {
            var pendingFiles = new List<FileUpdateInfo>();
            for (int i = 0; i < files.Count; i++)
            {
                FileUpdateInfo file = files[i];
                string localPath = GetLocalPath(file);
                onProgress?.Invoke($"Đang kiểm tra tệp tin: {file.Name}", i * 100 / files.Count);

                bool changed = quickCheck
                    ? !File.Exists(localPath) || new FileInfo(localPath).Length != file.Size
                    : !string.Equals(FileUtils.GetMD5HashFromFile(localPath), file.Checksum, StringComparison.OrdinalIgnoreCase);
                if (changed)
                {
                    pendingFiles.Add(file);
                }
            }
            onProgress?.Invoke("Đã kiểm tra xong tệp tin.", 100);
            return pendingFiles;
        }

        /// <summary>
        /// Tải lần lượt các tệp vào thư mục tạm. Tệp lỗi được phép bỏ qua (CanSkip) thì bỏ qua, không thì ném lỗi.
        /// Trả về false khi người dùng hủy.
        /// </summary>
        public async Task<bool> DownloadUpdatesAsync(List<FileUpdateInfo> files, IProgress<UpdateProgressEventArgs> progress, CancellationToken token)
        {
            long totalBytes = files.Sum(f => f.Size);
            long bytesReceived = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            byte[] buffer = new byte[65536];

            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    FileUpdateInfo file = files[i];
                    string tempPath = GetTempPath(file);
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(tempPath));
                        using (HttpResponseMessage response = await _httpClient.GetAsync(file.DownloadLink, HttpCompletionOption.ResponseHeadersRead, token))
                        {
                            response.EnsureSuccessStatusCode();
                            long fileSize = response.Content.Headers.ContentLength ?? file.Size;
                            long fileReceived = 0;

                            using (Stream input = await response.Content.ReadAsStreamAsync())
                            using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                            {
                                int read;
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                                {
                                    await output.WriteAsync(buffer, 0, read, token);
                                    fileReceived += read;
                                    bytesReceived += read;

                                    progress?.Report(new UpdateProgressEventArgs
                                    {
                                        StatusMessage = $"Đang tải tệp tin ({i + 1}/{files.Count}): {file.Name}",
                                        DownloadUrl = file.DownloadLink,
                                        CurrentFileName = file.Name,
                                        CurrentFilePercent = fileSize > 0 ? fileReceived * 100.0 / fileSize : 100,
                                        TotalPercent = totalBytes > 0 ? Math.Min(100, bytesReceived * 100.0 / totalBytes) : 100,
                                        BytesPerSecond = bytesReceived / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001),
                                        BytesReceived = bytesReceived,
                                        TotalBytes = totalBytes
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        // Quá thời gian chờ của HttpClient cũng là lỗi tải, không phải hủy
                        if (!file.CanSkip)
                        {
                            throw new Exception($"Không thể tải tệp tin {file.Name}: {ex.Message}", ex);
                        }
                        Console.WriteLine($"Bỏ qua tệp tin {file.Name}: {ex.Message}");
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                    }
                }
                return true;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return false;
            }
        }

        /// <summary>
        /// Ghi đè các tệp đã tải vào thư mục trò chơi; ghi phiên bản mới khi mọi tệp đều thành công.
        /// </summary>
        public bool ApplyUpdates(List<FileUpdateInfo> files, string targetVersion)
        {
            bool allMoved = true;
            foreach (FileUpdateInfo file in files)
            {
                string tempPath = GetTempPath(file);
                if (file.CanSkip && !File.Exists(tempPath))
                {
                    // Tệp đã bị bỏ qua khi tải
                    continue;
                }

                string localPath = GetLocalPath(file);
                if (AppConfig.EnableSelfUpdate && File.Exists(localPath) &&
                    string.Equals(Path.GetFullPath(localPath), LauncherPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Windows không cho ghi đè tệp exe đang chạy nhưng cho đổi tên: dời nó sang .old, bản mới chạy ở lần mở sau
                    FileUtils.MoveWithReplace(localPath, localPath + ".old");
                }

                if (!FileUtils.MoveWithReplace(tempPath, localPath))
                {
                    allMoved = false;
                }
            }

            if (allMoved)
            {
                FileUtils.WriteVersion(AppConfig.VersionConfigFile, targetVersion);
            }
            return allMoved;
        }

        /// <summary>
        /// Xóa các tệp tạm và tệp trình khởi chạy cũ (.old) còn sót lại từ lần chạy trước.
        /// </summary>
        public void CleanUpTempFiles()
        {
            try
            {
                File.Delete(LauncherPath + ".old");
                string tempDir = Path.Combine(BaseDirectory, TempFolderName);
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Lỗi xóa tệp tạm: {ex.Message}");
            }
        }
    }
}
