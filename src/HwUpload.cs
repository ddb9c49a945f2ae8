using System;
using System.Net;
using System.Text;

namespace RetroKelvinPro
{
    /// <summary>
    /// Posts a hardware report, exactly as shown, to the report server named by
    /// Settings.ReportUrl.
    /// </summary>
    internal static class HwUpload
    {
        /// <summary>True with the server's answer in info, or false with the reason.</summary>
        public static bool Send(string body, out string info)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "text/plain; charset=utf-8";
                    byte[] answer = wc.UploadData(Settings.ReportUrl, "POST", new UTF8Encoding(false).GetBytes(body));
                    info = Encoding.UTF8.GetString(answer).Trim();
                    return true;
                }
            }
            catch (Exception ex)
            {
                info = ex.Message;
                return false;
            }
        }
    }
}
