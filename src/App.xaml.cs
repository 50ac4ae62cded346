using System;
using System.Windows;

namespace FSAutoUpdate
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static App()
        {
            // A static constructor runs before the App instance exists, so the hook is in place
            // before MainWindow or any type it loads asks for System.Net.Http.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var name = new System.Reflection.AssemblyName(args.Name);
                if (string.Equals(name.Name, "System.Net.Http", StringComparison.OrdinalIgnoreCase) &&
                    name.Version != new Version(4, 0, 0, 0))
                {
                    try
                    {
                        return System.Reflection.Assembly.Load("System.Net.Http, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
                    }
                    catch
                    {
                        // Returning null lets the runtime raise its normal load failure for the
                        // original request.
                        return null;
                    }
                }
                return null;
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Đăng ký bắt tất cả ngoại lệ chưa xử lý từ luồng UI
            this.DispatcherUnhandledException += (s, args) =>
            {
                string details = BuildExceptionMessage(args.Exception);
                MessageBox.Show(
                    $"Đã xảy ra lỗi không mong muốn:\n\n{details}",
                    "Lỗi Hệ Thống",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Marking the exception handled keeps the application running after the dialog
                // closes instead of letting the dispatcher end the process.
                args.Handled = true;
            };

            // This handler catches exceptions from threads other than the UI thread, but it cannot
            // prevent the process from ending. If the thrown object is not an Exception, no dialog
            // is shown.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                Exception ex = args.ExceptionObject as Exception;
                if (ex != null)
                {
                    string details = BuildExceptionMessage(ex);
                    MessageBox.Show(
                        $"Lỗi nghiêm trọng:\n\n{details}",
                        "Lỗi Hệ Thống",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            };

            try
            {
                var mainWindow = new MainWindow();
                mainWindow.Show();
            }
            catch (Exception ex)
            {
                string details = BuildExceptionMessage(ex);
                MessageBox.Show(
                    $"Không thể khởi động giao diện cập nhật:\n\n{details}",
                    "Lỗi Khởi Động",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // No window is open at this point, so the app is shut down explicitly, with -1 as
                // the exit code to mark the failure.
                Shutdown(-1);
            }
        }

        private static string BuildExceptionMessage(Exception ex)
        {
            if (ex == null) return "Không có thông tin chi tiết.";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Exception current = ex;
            int depth = 1;

            // Walks the InnerException chain from outermost to innermost. A numbered header goes
            // only between entries: an exception with two inner levels gets headers "Cấp 1" and
            // then "Cấp 2", because depth starts at 1 and is post-incremented.
            while (current != null)
            {
                sb.AppendLine($"[{current.GetType().Name}]: {current.Message}");
                if (!string.IsNullOrWhiteSpace(current.StackTrace))
                {
                    sb.AppendLine($"Vị trí: {current.StackTrace.Trim()}");
                }

                current = current.InnerException;
                if (current != null)
                {
                    sb.AppendLine($"\n--- Lỗi nguyên nhân (Cấp {depth++}) ---");
                }
            }

            return sb.ToString();
        }
    }

}
