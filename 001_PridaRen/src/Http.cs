using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;

namespace PridaRen
{
    /// <summary>
    /// Calls to the company web API (protocol: POST url/post, GET url/ping) and FTP uploads.
    /// Timeouts are in milliseconds.
    /// </summary>
    public static class Http
    {
        // One client for the process; each call sets its own timeout through a token.
        static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>True when the API answers GET url/ping within 5 seconds.</summary>
        public static async Task<bool> ApiIsConnected(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                using var cts = new CancellationTokenSource(5000);
                using var rp = await client.GetAsync(url.TrimEnd('/') + "/ping", cts.Token).ConfigureAwait(false);
                return rp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Posts the fields to apiUrl/post and reads the reply table (XML with its schema): the
        /// typed first cell, null for DBNull or no row, the __ERR text on error, and
        /// "ERR:COM:" + message when the server can't be reached.
        /// </summary>
        public static object? GetDataScalarFromLandevikApi(string apiUrl, string apiKey, Dictionary<string, string> parameters, int timeout)
        {
            string xml;
            try
            {
                using var cts = new CancellationTokenSource(timeout > 0 ? timeout : Timeout.Infinite);
                using var request = new HttpRequestMessage(HttpMethod.Post, (apiUrl ?? "").TrimEnd('/') + "/post")
                {
                    Content = new FormUrlEncodedContent(parameters ?? [])
                };
                // The synchronous Send avoids blocking on a Task on the caller's UI thread.
                using var rp = client.Send(request, cts.Token);
                if (!rp.IsSuccessStatusCode) return "ERR:COM:HTTP " + (int)rp.StatusCode;
                using var reader = new StreamReader(rp.Content.ReadAsStream(cts.Token));
                xml = reader.ReadToEnd();
            }
            catch (OperationCanceledException)
            {
                return $"ERR:COM:Délai dépassé ({timeout} ms)";
            }
            catch (Exception ex)
            {
                return "ERR:COM:" + (ex.InnerException?.Message ?? ex.Message);
            }
            try
            {
                var dt = new DataTable();
                dt.ReadXml(new StringReader(xml));
                if (dt.Columns.Contains("__ERR")) return dt.Rows.Count > 0 ? $"{dt.Rows[0]["__ERR"]}" : "ERR:";
                if (dt.Rows.Count == 0 || dt.Columns.Count == 0 || dt.Rows[0][0] is DBNull) return null;
                return dt.Rows[0][0];
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }

        /// <summary>Uploads a local file to an ftp:// URL (a folder URL keeps the file name).</summary>
        public static void UploadFileToFtp(string url, string localFile, string user, string password)
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.Scheme.Equals("ftp", StringComparison.OrdinalIgnoreCase))
                {
                    General.MessageView("Protocole non pris en charge : " + uri.Scheme, "UploadFileToFtp", -1, General.TypeMessage.Error);
                    return;
                }
                string remote = Uri.UnescapeDataString(uri.AbsolutePath);
                if (remote == "" || remote.EndsWith('/')) remote += Path.GetFileName(localFile.Replace('\\', Path.DirectorySeparatorChar));
                using var ftp = new FtpClient(uri.Host, user, password, uri.IsDefaultPort ? 21 : uri.Port);
                ftp.Connect();
                FtpStatus status = ftp.UploadFile(localFile, remote, FtpRemoteExists.Overwrite, true);
                ftp.Disconnect();
                if (status == FtpStatus.Failed)
                    General.MessageView("Échec de l'envoi de " + localFile + " vers " + url, "UploadFileToFtp", -1, General.TypeMessage.Error);
            }
            catch (Exception ex)
            {
                General.MessageView(ex.Message, "UploadFileToFtp", -1, General.TypeMessage.Error);
            }
        }
    }
}
