/*
 * Checks a remote installer for a newer version, downloads it, verifies it and offers to run it.
 * CheckUpdate gets the remote version and hash from GetCloudInfo, which reads them from the
 * response headers of a HEAD request. It compares them with the local app version and with any
 * installer already saved under local application data. If the version is newer and the saved file
 * already matches the hash, the run prompt comes straight away. Otherwise a toast offers a
 * download through DownloadUpdate, followed by an MD5 check and the prompt. Progress and failures
 * go out as toasts through Mediator, and shutdown is left to the caller's delegate.
 */
using CalvaVo.Utilities.Controls;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;

namespace CalvaVo.Utilities
{
    public static class Updater
    {
        /// <summary>
        /// Returns the file's MD5 as uppercase hex, 32 characters for the 16-byte digest. Callers
        /// compare it case-insensitively with the header hash.
        /// </summary>
        private static string MD5(string filepath)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            using var stream = File.OpenRead(filepath);
            byte[] hash = md5.ComputeHash(stream);
            return Convert.ToHexString(hash);
        }

        public static async Task DownloadUpdate(string url, string path)
        {
            using HttpClient client = new();
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed into
            // the file below instead of being buffered in memory first.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // On a failed status only an error toast is shown, and no file is written or changed.
            if (!response.IsSuccessStatusCode)
            {
                ToastNotificationData toast_data = new()
                {
                    Title = "Update",
                    Message = "Failed to download updates. Please try again later.",
                    Duration = 5,
                    ToastType = ToastType.Error,
                    IconSource = "Alert",
                };
                Mediator.Instance.Notify("ShowToastNotification", toast_data);
                return;
            }

            ToastNotificationData notification = new()
            {
                Title = "Update",
                Message = "Downloading updates in the background...",
                Duration = 5,
                ToastType = ToastType.Info,
                IconSource = "Update",
            };
            Mediator.Instance.Notify("ShowToastNotification", notification);
            // Creates the target folder if needed. FileMode.Create then overwrites any earlier
            // installer at that path.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            await response.Content.CopyToAsync(fs);

            notification = new()
            {
                Title = "Update",
                Message = "Update downloaded",
                Duration = 5,
                ToastType = ToastType.Info,
                IconSource = "CheckCircle",
            };
            Mediator.Instance.Notify("ShowToastNotification", notification);
            return;
        }

        // Returns true if we should shut down the app
        public static bool RequestRunUpdate(string path)
        {
            // Asks modally, owned by the main window. On Yes it launches the installer through the
            // shell and returns true; any other answer returns false.
            NeoMessageBox msg_box = new("Do you want to close CalvaVo and run update now?", "Update available",
                    MessageBoxButton.YesNo, MessageBoxImage.Question)
            {
                Owner = Application.Current.MainWindow,
            };
            msg_box.ShowDialog();
            if (msg_box.Result == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            }
            return false;
        }

        public static async Task<(Version? version, string? hash)> GetCloudInfo(string url)
        {
            try
            {
                using HttpClient client = new();
                // A HEAD request fetches only the headers, so the installer is not downloaded just
                // to learn its version.
                using var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                if (!response.IsSuccessStatusCode)
                {
                    ToastNotificationData toast_data = new()
                    {
                        Title = "Update",
                        Message = "Failed to check for updates. Please try again later.",
                        Duration = 5,
                        ToastType = ToastType.Warning,
                        IconSource = "Alert",
                    };
                    Mediator.Instance.Notify("ShowToastNotification", toast_data);
                    return (null, null);
                }

                // Version and hash come from metadata headers. A missing header leaves its value
                // null, and when a header has several values only the first is used.
                response.Headers.TryGetValues("x-amz-meta-version", out IEnumerable<string>? versions);
                response.Headers.TryGetValues("x-amz-meta-hash", out IEnumerable<string>? hashes);
                string? version = versions?.First();
                string? hash = hashes?.First();
                if (version == null)
                {
                    return (null, hash);
                }
                else
                {
                    // Version.Parse throws on a malformed string; the catch below turns that into
                    // the failed-check toast and (null, null).
                    return (Version.Parse(version), hash);
                }
            }
            catch (Exception)
            {
                ToastNotificationData toast_data = new()
                {
                    Title = "Update",
                    Message = "Failed to check for updates. Please check your internet and try again later.",
                    Duration = 5,
                    ToastType = ToastType.Warning,
                    IconSource = "Alert",
                };
                Mediator.Instance.Notify("ShowToastNotification", toast_data);
                return (null, null);
            }
        }

        public static async Task CheckUpdate(bool is_startup_check, System.Action shutdown)
        {
            string url = "https://updates.example/install/CalvaVoSetup.exe";
            string path = $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}/CalvaVo/Installs/CalvaVoSetup.exe";
            Version local_version = Version.Parse(Utilities.GetAppVersion());
            (Version? version, string? hash) = await GetCloudInfo(url);
            // Both values are null when the check failed, and GetCloudInfo has already shown its
            // toast then. They are also both null when the server sent neither header, and then no
            // toast is shown.
            if (version == null && hash == null)
            {
                return;
            }
            // Only a newer version with the same major number is offered. Local 2.3.0 against
            // remote 2.4.1 qualifies, remote 3.0.0 does not, and a null remote version fails the
            // Major comparison.
            if (local_version.Major == version?.Major && local_version < version)
            {
                // A saved installer whose MD5 matches the reported hash is reused without
                // downloading. A missing file, a different hash or a null hash leads to the
                // download offer.
                if (!File.Exists(path) || !string.Equals(MD5(path), hash, StringComparison.OrdinalIgnoreCase))
                {
                    ToastNotificationData notification = new()
                    {
                        Title = "Update",
                        Message = $"New version available: {version}. Do you want to download it?",
                        Duration = 10,
                        ToastType = ToastType.Warning,
                        IconSource = "Update",
                        ActionButton = async () =>
                        {
                            await DownloadUpdate(url, path);
                            // After the download, a missing file, a missing hash or a mismatch
                            // deletes the file and stops, so an unverified installer is not kept
                            // at the path.
                            if (!File.Exists(path) || hash == null
                                || !string.Equals(MD5(path), hash, StringComparison.OrdinalIgnoreCase))
                            {
                                if (File.Exists(path))
                                {
                                    File.Delete(path);
                                }
                                ToastNotificationData toast_data = new()
                                {
                                    Title = "Update",
                                    Message = "The downloaded update could not be verified. Please try again later.",
                                    Duration = 5,
                                    ToastType = ToastType.Error,
                                    IconSource = "Alert",
                                };
                                Mediator.Instance.Notify("ShowToastNotification", toast_data);
                                return;
                            }
                            if (RequestRunUpdate(path))
                            {
                                shutdown();
                            }
                        },
                    };
                    Mediator.Instance.Notify("ShowToastNotification", notification);
                } else
                {
                    // The saved installer already matches the hash, so the run prompt is shown at
                    // once.
                    if (RequestRunUpdate(path))
                    {
                        shutdown();
                    }
                }
            } else
            {
                // The up-to-date toast is skipped on startup checks. This branch is also reached
                // when the remote version is not newer or has a different major number.
                if (!is_startup_check)
                {
                    ToastNotificationData notification = new()
                    {
                        Title = "Update",
                        Message = "CalvaVo is up-to-date",
                        Duration = 5,
                        ToastType = ToastType.Info,
                        IconSource = "Update",
                    };
                    Mediator.Instance.Notify("ShowToastNotification", notification);
                }
            }
            return;
        }
    }
}
