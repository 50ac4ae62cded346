using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace FSAutoUpdate.Core
{
    /// <summary>
    /// Cấu hình trung tâm của Auto Update.
    /// </summary>
    public static class AppConfig
    {
        // ====================================================================
        // THÔNG TIN API CẬP NHẬT
        // ====================================================================
        //
        // 1. Tên trò chơi và máy chủ cập nhật
        public const string GameTitle = "Trò Chơi Mẫu";
        /// <summary>
        /// Used only when the override file is absent, blank or unreadable. See GetBaseUrl.
        /// </summary>
        public const string DefaultBaseUrl = "https://update.game-server.example";
        /// <summary>
        /// Looked up in the application base directory, not the working directory.
        /// </summary>
        public const string UrlOverrideFile = "autoupdate.url";

        // 2. ID sản phẩm: ProductID (Ví dụ với game FS: "fs")
        public const string ProductId = "fs";

        // 3. Mã ứng dụng: ClientId
        public const string ClientId = "YOUR_CLIENT_ID";

        // 4. Cấu hình tệp thực thi & phiên bản
        public const string GameExecutable = "game.exe";        // Tệp thực thi chính của game mặc định
        /// <summary>
        /// Relative to the application base directory. FileUtils.ReadVersion creates it with
        /// DefaultVersion when it is missing.
        /// </summary>
        public const string VersionConfigFile = "iupdate.cfg";  // Tệp lưu phiên bản cục bộ
        public const string DefaultVersion = "0";               // Phiên bản cục bộ khi cài mới

        // 5. URL website chính thức
        public const string WebsiteUrl = "https://game-server.example";

        // 6. Link tải game / Pack
        public const string DownloadUrl = "https://drive.google.com/file/d/YOUR_FILE_ID/view";

        // 7. Link Fanpage và Facebook Group
        public const string FanpageUrl = "https://facebook.com";
        public const string GroupUrl = "https://facebook.com";

        // 8. Tự động cập nhật (Auto Update)
        public const bool EnableSelfUpdate = true;

        /// <summary>
        /// Khởi tạo thiết lập bảo mật và kết nối tối ưu (TLS 1.0 - 1.2, kiểm tra chứng chỉ SSL).
        /// </summary>
        public static void ConfigureSecurityProtocols()
        {
            // ServicePointManager settings are process-wide, so call this before the first web
            // request.
            try
            {
                // Bật TLS 1.0, TLS 1.1 và TLS 1.2 để giao tiếp an toàn
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;

                // Tăng số lượng kết nối song song tối đa để tăng tốc độ tải phiên bản
                ServicePointManager.DefaultConnectionLimit = 64;
                // Without Expect: 100-continue, POST requests send their body at once instead of
                // waiting for an interim reply.
                ServicePointManager.Expect100Continue = false;

                // Chỉ chấp nhận chứng chỉ SSL hợp lệ
                ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None;
            }
            catch (Exception ex)
            {
                // A failure is only logged, which leaves the runtime defaults in place.
                Console.WriteLine($"Lỗi thiết lập giao thức bảo mật: {ex.Message}");
            }
        }

        public static string GetBaseUrl()
        {
            try
            {
                string overridePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UrlOverrideFile);
                if (File.Exists(overridePath))
                {
                    string val = File.ReadAllText(overridePath).Trim();
                    if (!string.IsNullOrEmpty(val)) return val.TrimEnd('/');
                }
            }
            catch { }
            return DefaultBaseUrl.TrimEnd('/');
        }
    }
}
