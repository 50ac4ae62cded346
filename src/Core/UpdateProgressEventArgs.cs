using System;

namespace FSAutoUpdate.Core
{
    /// <summary>
    /// Thông tin tiến trình tải bản cập nhật gửi về giao diện.
    /// </summary>
    public class UpdateProgressEventArgs : EventArgs
    {
        public string StatusMessage { get; set; }

        public string DownloadUrl { get; set; }

        public string CurrentFileName { get; set; }

        // Phần trăm của tệp đang tải
        public double CurrentFilePercent { get; set; }

        // Phần trăm trên tổng dung lượng cần tải
        public double TotalPercent { get; set; }

        // Tốc độ tải (bytes/giây)
        public double BytesPerSecond { get; set; }

        // Số bytes đã tải và tổng số bytes của mọi tệp cần tải
        public long BytesReceived { get; set; }

        public long TotalBytes { get; set; }
    }
}
