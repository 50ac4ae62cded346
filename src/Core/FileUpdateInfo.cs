using Newtonsoft.Json;

namespace FSAutoUpdate.Core
{
    /// <summary>
    /// Thông tin tệp cần kiểm tra/tải trong danh sách bản vá. Tự động map cả field tên cũ/mới.
    /// </summary>
    public class FileUpdateInfo
    {
        // Liên kết tải tệp
        [JsonProperty("download_link")]
        public string DownloadLink { get; set; }

        /// <summary>
        /// Write-only alias for an older field name. It fills DownloadLink only while that is
        /// empty, so a non-empty "download_link" wins in either JSON order.
        /// </summary>
        [JsonProperty("link")]
        public string LegacyLink { set { if (string.IsNullOrEmpty(DownloadLink)) DownloadLink = value; } }

        // Tên tệp hiển thị hoặc đường dẫn local lưu
        [JsonProperty("name")]
        public string Name { get; set; }

        // Mã kiểm tra MD5 Checksum
        [JsonProperty("checksum")]
        public string Checksum { get; set; }

        /// <summary>
        /// Same rule for the older "hash" name against "checksum".
        /// </summary>
        [JsonProperty("hash")]
        public string LegacyHash { set { if (string.IsNullOrEmpty(Checksum)) Checksum = value; } }

        // Dung lượng tệp tính bằng bytes
        [JsonProperty("size")]
        public long Size { get; set; }

        // Cho phép bỏ qua nếu gặp lỗi tải
        [JsonProperty("can_skip")]
        public bool CanSkip { get; set; }

        [JsonProperty("timestamp")]
        public long Timestamp { get; set; }
    }
}
