// Máy chủ cập nhật thay thế (stand-in) cho FSAutoUpdate: máy chủ thật không có ở đây.
// Chương trình console nhỏ trên HttpListener, chỉ nghe trên 127.0.0.1, phục vụ các tệp của một thư mục:
//   /api/check   phiên bản và danh sách tệp (tên, MD5, kích thước, liên kết tải) tính lại ở mỗi yêu cầu
//   /files/<tên> nội dung tệp, 404 khi không có
// Chạy: dotnet run --project stubs/UpdateServer -- <thư mục> <phiên bản> <cổng>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FSAutoUpdate.Stubs
{
    /// <summary>
    /// Máy chủ cập nhật thay thế, chạy trong tiến trình (cho kiểm thử) hoặc qua Main.
    /// </summary>
    public class UpdateServer : IDisposable
    {
        private readonly string _folder;
        private readonly string _version;
        private readonly HttpListener _listener = new HttpListener();

        public string BaseUrl { get; }

        public UpdateServer(string folder, string version, int port)
        {
            _folder = Path.GetFullPath(folder);
            _version = version;
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public static void Main(string[] args)
        {
            using (var server = new UpdateServer(args[0], args[1], int.Parse(args[2])))
            {
                server.Start();
                Console.WriteLine($"Máy chủ cập nhật đang chạy tại {server.BaseUrl}/ (Ctrl+C để dừng)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/api/check")
                {
                    var checkList = Directory.GetFiles(_folder, "*", SearchOption.AllDirectories).Select(file =>
                    {
                        string name = Path.GetRelativePath(_folder, file).Replace('\\', '/');
                        using (FileStream stream = File.OpenRead(file))
                        {
                            return new
                            {
                                name,
                                checksum = Convert.ToHexStringLower(MD5.HashData(stream)),
                                size = stream.Length,
                                download_link = $"{BaseUrl}/files/{string.Join("/", name.Split('/').Select(Uri.EscapeDataString))}"
                            };
                        }
                    }).ToList();
                    byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                    {
                        success = true,
                        version = _version,
                        up_to_date = context.Request.QueryString["version"] == _version,
                        check_list = checkList
                    }));
                    response.ContentType = "application/json";
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                    return;
                }

                string filePath = path.StartsWith("/files/") ? Path.Combine(_folder, Uri.UnescapeDataString(path.Substring(7))) : null;
                if (filePath == null || !File.Exists(filePath))
                {
                    response.StatusCode = 404;
                    return;
                }
                using (FileStream stream = File.OpenRead(filePath))
                {
                    response.ContentLength64 = stream.Length;
                    stream.CopyTo(response.OutputStream);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Lỗi xử lý yêu cầu {context.Request.Url}: {ex.Message}");
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
