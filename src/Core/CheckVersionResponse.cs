using System.Collections.Generic;
using Newtonsoft.Json;

namespace FSAutoUpdate.Core
{
    /// <summary>
    /// Kết quả kiểm tra phiên bản trả về từ máy chủ cập nhật.
    /// </summary>
    public class CheckVersionResponse
    {
        // Máy chủ trả lời thành công hay không
        [JsonProperty("success")]
        public bool Success { get; set; }

        // Phiên bản mới nhất trên máy chủ
        [JsonProperty("version")]
        public string Version { get; set; }

        // Phiên bản cục bộ đã là bản mới nhất
        [JsonProperty("up_to_date")]
        public bool UpToDate { get; set; }

        // Danh sách tệp cần kiểm tra
        [JsonProperty("check_list")]
        public List<FileUpdateInfo> CheckList { get; set; }
    }
}
