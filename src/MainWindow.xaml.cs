/*
 * Drives the launcher window through one update pass: it reads the local version, asks
 * UpdateService for the server's version and file list, verifies local files off the UI thread,
 * downloads and applies what differs, then enables the play button. The window fields carry state
 * between these steps. _currentVersion comes from the version file, _targetVersion from the server
 * response, and _pendingFiles is the verification result that both the download and apply steps
 * consume. Every way out of the pass, including offline, up to date, failure or success, ends by
 * enabling play, except when the download reports false. The remaining handlers launch the game or
 * the config tool, open links and move or close the borderless window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using FSAutoUpdate.Core;

namespace FSAutoUpdate
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in the constructor; if that throws, Window_Loaded tries again before first use.
        /// </summary>
        private UpdateService _updateService;
        /// <summary>
        /// Replaced at the start of each update pass. BtnClose_Click cancels the most recent one.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _currentVersion;
        /// <summary>
        /// The version the current pass is moving to, which is the server's version or, if the
        /// server sent none, the current one.
        /// </summary>
        private string _targetVersion;
        /// <summary>
        /// Files that failed verification. The same list is handed to both DownloadUpdatesAsync and
        /// ApplyUpdates.
        /// </summary>
        private List<FileUpdateInfo> _pendingFiles;

        public MainWindow()
        {
            InitializeComponent();
            try
            {
                // An exception here is swallowed so the window can still appear. Window_Loaded
                // repeats the construction, and a second failure there goes to its catch block.
                _updateService = new UpdateService();
            }
            catch (Exception)
            {
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_updateService == null)
                {
                    _updateService = new UpdateService();
                }
                // Temporary files are cleared before any check starts, so leftovers from an
                // interrupted run are removed.
                _updateService.CleanUpTempFiles();

                _currentVersion = FileUtils.ReadVersion(AppConfig.VersionConfigFile, AppConfig.DefaultVersion);
                // The stored version is shown with a fixed "v2." prefix: a stored "15" displays as
                // v2.15.
                lblVersion.Text = $"Phiên bản: v2.{_currentVersion}";
                lblDownloadLink.Text = $"Máy chủ: {AppConfig.GetBaseUrl()}";

                // Only warns the user. The update pass continues whether or not the game is
                // running.
                CheckGameRunning();

                await StartUpdateProcessAsync();
            }
            catch (Exception ex)
            {
                lblStatus.Text = $"Lỗi khởi động: {ex.Message}";
                EnablePlayButton();
            }
        }

        /// <summary>
        /// The forceRecheck flag is set only by the verify button. It stops the server's up-to-date
        /// flag from allowing the quick file check.
        /// </summary>
        private async Task StartUpdateProcessAsync(bool forceRecheck = false)
        {
            _cts = new CancellationTokenSource();
            btnPlayGame.IsEnabled = false;
            ProgressBarCurrent.Value = 0;
            ProgressBarTotal.Value = 0;
            lblPercentage.Text = "0%";
            lblDownloadSpeed.Text = "Tốc độ: 0.00 KB/s";
            lblDownloadSize.Text = "Đang kiểm tra...";

            // 1. Kiểm tra Bản vá từ API Update Server
            lblStatus.Text = "Đang kiểm tra phiên bản trên máy chủ...";
            var checkResponse = await _updateService.CheckVersionAsync(_currentVersion);

            // An unreachable or unconfigured server still leaves the game playable, and the local
            // version is left unchanged.
            if (!checkResponse.Success)
            {
                lblStatus.Text = $"Không thể kết nối đến máy chủ cập nhật. Bạn vẫn có thể vào game.";
                lblDownloadLink.Text = $"Máy chủ: {AppConfig.GetBaseUrl()} (Ngoại tuyến / Chưa cấu hình cập nhật)";
                lblDownloadSize.Text = "Ngoại tuyến";
                EnablePlayButton();
                return;
            }

            // Lưu lại version mới nhất từ server nếu có
            _targetVersion = !string.IsNullOrEmpty(checkResponse.Version) ? checkResponse.Version : _currentVersion;

            // A null CheckList is treated as an empty one, meaning there is nothing to verify.
            var remoteFiles = checkResponse.CheckList ?? new List<FileUpdateInfo>();

            // 2. Nếu khóa cập nhật (CheckList == null hoặc rỗng) -> Đã là bản mới nhất
            if (remoteFiles.Count == 0)
            {
                // With no file list, the server's version is still written locally so the
                // displayed version follows the server.
                if (!string.IsNullOrEmpty(_targetVersion) && _currentVersion != _targetVersion)
                {
                    FileUtils.WriteVersion(AppConfig.VersionConfigFile, _targetVersion);
                    _currentVersion = _targetVersion;
                    lblVersion.Text = $"Phiên bản: v2.{_currentVersion}";
                }

                lblStatus.Text = $"Đã là phiên bản mới nhất (v2.{_currentVersion})!";
                lblDownloadLink.Text = $"Máy chủ: {AppConfig.GetBaseUrl()} (Phiên bản mới nhất)";
                
                ProgressBarCurrent.Value = 100;
                ProgressBarTotal.Value = 100;
                lblPercentage.Text = "100%";
                lblDownloadSpeed.Text = "";
                lblDownloadSize.Text = "Hoàn tất";

                EnablePlayButton();
                return;
            }

            // 3. Check tính toàn vẹn từng tệp tin so sánh MD5 Checksum (chạy nền tránh treo UI)
            bool isQuickCheck = checkResponse.UpToDate && !forceRecheck;
            // The quick check is used only when the server reports the client up to date and the
            // user did not ask for a full scan. The isQuickCheck flag is passed on to
            // VerifyClientFiles.
            lblStatus.Text = forceRecheck ? "Đang quét và sửa lỗi toàn bộ tệp tin..." : (isQuickCheck ? "Đang kiểm tra tính toàn vẹn của tệp tin trò chơi..." : $"Đang kiểm tra danh sách tệp tin phiên bản v2.{_targetVersion}...");
            // Verification runs on a pool thread, so its progress callback must marshal label and
            // bar updates to the UI thread through Dispatcher.Invoke.
            _pendingFiles = await Task.Run(() => _updateService.VerifyClientFiles(remoteFiles, (msg, percent) =>
            {
                Dispatcher.Invoke(() =>
                {
                    lblStatus.Text = msg;
                    ProgressBarCurrent.Value = percent;
                });
            }, isQuickCheck));

            // All files matched, so only the version file needs updating. The code writes it here
            // because no download or apply step will run.
            if (_pendingFiles.Count == 0)
            {
                if (!string.IsNullOrEmpty(_targetVersion) && _currentVersion != _targetVersion)
                {
                    FileUtils.WriteVersion(AppConfig.VersionConfigFile, _targetVersion);
                    _currentVersion = _targetVersion;
                    lblVersion.Text = $"Phiên bản: v2.{_currentVersion}";
                }

                lblStatus.Text = "Tệp tin đã đồng bộ hoàn chỉnh!";
                lblDownloadLink.Text = $"Máy chủ: {AppConfig.GetBaseUrl()} (Phiên bản mới nhất)";
                
                ProgressBarCurrent.Value = 100;
                ProgressBarTotal.Value = 100;
                lblPercentage.Text = "100%";
                lblDownloadSpeed.Text = "";
                lblDownloadSize.Text = "Hoàn tất";

                EnablePlayButton();
                return;
            }

            // 4. Tiến hành tải các tệp thay đổi
            lblStatus.Text = $"Tìm thấy {_pendingFiles.Count} tệp tin cần cập nhật...";
            ProgressBarCurrent.Value = 0;
            ProgressBarTotal.Value = 0;
            lblPercentage.Text = "0%";

            // The total is the sum of the Size values in the pending file entries as declared by
            // the server, not sizes measured on disk.
            long totalBytesToDownload = _pendingFiles.Sum(f => f.Size);
            lblDownloadSize.Text = $"0 B / {FileUtils.FormatBytes(totalBytesToDownload)}";

            // Progress<T> is created on the UI thread and captures its context, so this callback
            // runs on the UI thread without Dispatcher calls.
            var progress = new Progress<UpdateProgressEventArgs>(args =>
            {
                lblStatus.Text = args.StatusMessage;

                lblDownloadLink.Text = !string.IsNullOrEmpty(args.DownloadUrl)
                    ? $"Nguồn tải: {args.DownloadUrl}"
                    : $"Đang tải: {args.CurrentFileName}";

                ProgressBarCurrent.Value = args.CurrentFilePercent;
                ProgressBarTotal.Value = args.TotalPercent;
                // The cast truncates, so 99.7 percent shows as "99%" until the value reaches 100.
                lblPercentage.Text = $"{(int)args.TotalPercent}%";
                lblDownloadSpeed.Text = $"Tốc độ: {FileUtils.FormatSpeed(args.BytesPerSecond)}";
                lblDownloadSize.Text = $"{FileUtils.FormatBytes(args.BytesReceived)} / {FileUtils.FormatBytes(args.TotalBytes)}";
            });

            try
            {
                // The token lets BtnClose_Click cancel a download in progress.
                bool downloaded = await _updateService.DownloadUpdatesAsync(_pendingFiles, progress, _cts.Token);

                if (downloaded)
                {
                    // 5. Ghi đè tệp thực tế (Overwrite) đồng bộ hóa nền để tránh treo UI
                    lblStatus.Text = "Đang áp dụng bản cập nhật vào trò chơi...";
                    // Overwriting the game files runs on a pool thread so that large replacements
                    // do not freeze the window.
                    bool success = await Task.Run(() => _updateService.ApplyUpdates(_pendingFiles, _targetVersion));

                    if (success)
                    {
                        // Lưu tên phiên bản mới nhất từ response hoặc từ danh sách update
                        _currentVersion = _targetVersion;
                        // Only the in-memory version and label are updated here. ApplyUpdates
                        // already received _targetVersion.
                        lblVersion.Text = $"Phiên bản: v2.{_currentVersion}";

                        lblStatus.Text = "Cập nhật thành công! Chúc bạn chơi game vui vẻ.";
                        lblDownloadLink.Text = $"Máy chủ: {AppConfig.GetBaseUrl()} (Hoàn tất)";
                        
                        ProgressBarCurrent.Value = 100;
                        ProgressBarTotal.Value = 100;
                        lblPercentage.Text = "100%";
                        lblDownloadSpeed.Text = "";
                        lblDownloadSize.Text = "Sẵn sàng";

                        EnablePlayButton();
                    }
                    else
                    {
                        // Failure here means some files could not be replaced, so the message
                        // points at a running game or missing permissions.
                        lblStatus.Text = "Không thể ghi đè một số tệp tin. Vui lòng đóng game hoặc chạy với quyền Administrator.";
                        EnablePlayButton();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from both the download and the apply step, so one message
                // covers both.
                lblStatus.Text = $"Lỗi khi tải cập nhật: {ex.Message}";
                EnablePlayButton();
            }
        }

        private void EnablePlayButton()
        {
            btnPlayGame.IsEnabled = true;
        }

        private void CheckGameRunning()
        {
            try
            {
                string gameExe = AppConfig.GameExecutable;
                // The file name is stripped to "game" because process names have no extension, as
                // in AppConfig.GameExecutable "game.exe".
                if (Path.HasExtension(gameExe))
                    gameExe = Path.GetFileNameWithoutExtension(gameExe);

                var processes = Process.GetProcessesByName(gameExe.ToLower());
                if (processes.Length > 0)
                {
                    MessageBox.Show("Trò chơi đang chạy. Bạn nên đóng game trước khi cập nhật để tránh lỗi tệp tin đang bị khóa.",
                        "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch { }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The pressed check matters because DragMove throws when the left button is not
                // down.
                DragMove();
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Any running download is cancelled before the window closes. The null-conditional
            // handles a close before any update pass has started.
            _cts?.Cancel();
            this.Close();
        }

        private void BtnPlayGame_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // The game is expected next to the launcher, not in the current working directory.
                string gameExePath = Path.Combine(baseDir, AppConfig.GameExecutable);

                if (!File.Exists(gameExePath))
                {
                    MessageBox.Show(
                        $"Không tìm thấy tệp tin {AppConfig.GameExecutable} trong thư mục game!",
                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    FileName = gameExePath,
                    WorkingDirectory = baseDir,
                    UseShellExecute = true
                };
                // The working directory is the launcher folder so the game resolves its relative
                // files from there. The launcher then shuts itself down.
                Process.Start(psi);

                // Đóng trình khởi chạy sau khi mở game
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể khởi động game: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnWebsite_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(AppConfig.WebsiteUrl);
        }

        private void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(AppConfig.DownloadUrl);
        }

        private void BtnFanpage_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(AppConfig.FanpageUrl);
        }

        private void BtnConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The display configuration tool is looked up by a fixed name in the launcher
                // folder.
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.exe");
                if (File.Exists(configPath))
                {
                    ProcessStartInfo psi = new ProcessStartInfo()
                    {
                        FileName = configPath,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                else
                {
                    MessageBox.Show("Không tìm thấy file config.exe để cấu hình hiển thị.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi mở cấu hình: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts a fresh update pass that scans every listed file instead of taking the quick
        /// path.
        /// </summary>
        private async void BtnVerify_Click(object sender, RoutedEventArgs e)
        {
            // Force full scan verification of all files, skipping the quick check
            await StartUpdateProcessAsync(forceRecheck: true);
        }

        private void OpenUrl(string url)
        {
            try
            {
                // Empty or null URLs are ignored. UseShellExecute hands the address to the default
                // handler, normally the browser.
                if (!string.IsNullOrEmpty(url))
                {
                    ProcessStartInfo psi = new ProcessStartInfo()
                    {
                        FileName = url,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi mở liên kết: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
