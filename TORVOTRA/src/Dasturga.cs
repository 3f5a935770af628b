/*
 * Talks to a loopback HTTP service and reads its JSON. The base address MANZIL is built once from
 * TORVOTRA_CHEK_PORT, so later changes to the variable are ignored. Sora sends a POST when given a
 * body, otherwise a GET, and returns the status code with the reply text. Json parses that text,
 * and JsonReader reads typed values, falling back to empty or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace TORVOTRA
{
    /// <summary>
    /// Ichki HTTP server (127.0.0.1:{port}) bilan aloqa.
    /// </summary>
    static class Dasturga
    {
        // Port — TORVOTRA_CHEK_PORT muhit o'zgaruvchisidan, aks holda 47810.
        private static int Port()
        {
            // Only values 1025 to 65535 are accepted; unset, non-numeric or out-of-range values,
            // for example "80", fall back to 47810.
            int p;
            return int.TryParse(Environment.GetEnvironmentVariable("TORVOTRA_CHEK_PORT"), out p)
                   && p > 1024 && p < 65536 ? p : 47810;
        }

        private static readonly string MANZIL =
            "http://127.0.0.1:" + Port() + "/ilova/";

        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>Ichki HTTP chaqiruvi (ilova/*). Server ishlamasa status 0.</summary>
        public static int Sora(string yol, string tana, int ms, out string javob)
        {
            javob = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(MANZIL + yol);
                req.Proxy = null;
                req.Timeout = ms;
                req.ReadWriteTimeout = ms;
                req.Headers["x-torvotra-ilova"] = "1";
                // A null body leaves the request as a GET; an empty string still sends a POST with
                // ContentLength 0.
                if (tana != null)
                {
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    byte[] b = Encoding.UTF8.GetBytes(tana);
                    req.ContentLength = b.Length;
                    using (Stream s = req.GetRequestStream()) { s.Write(b, 0, b.Length); }
                }
                using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
                {
                    javob = Oqi(r);
                    return (int)r.StatusCode;
                }
            }
            catch (WebException ex)
            {
                // Non-2xx replies arrive as WebException, but their body and status are still
                // returned; failures with no response, such as a refused connection or a timeout,
                // give 0.
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r == null) return 0;
                using (r)
                {
                    javob = Oqi(r);
                    return (int)r.StatusCode;
                }
            }
            catch (Exception) { return 0; }
        }

        private static string Oqi(HttpWebResponse r)
        {
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        public static Dictionary<string, object> Json(string matn)
        {
            // Returns null for malformed text and also when the top-level JSON is not an object,
            // such as an array or a plain string.
            try { return json.DeserializeObject(matn) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        public static string Satr(string matn)
        {
            // Turns a string into a quoted, escaped JSON literal, so a"b becomes "a\"b".
            return json.Serialize(matn);
        }
    }

    static class JsonReader
    {
        public static object GetValue(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }
        public static string Matn(Dictionary<string, object> d, string k)
        {
            object v = GetValue(d, k);
            return v == null ? "" : Convert.ToString(v);
        }
        public static bool GetBool(Dictionary<string, object> d, string k)
        {
            object v = GetValue(d, k);
            // Only a real JSON boolean counts as true; the string "true" or the number 1 gives
            // false.
            return v is bool && (bool)v;
        }
        public static Dictionary<string, object> GetObject(Dictionary<string, object> d, string k)
        {
            return GetValue(d, k) as Dictionary<string, object>;
        }
        public static List<Dictionary<string, object>> Royxat(Dictionary<string, object> d, string k)
        {
            List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
            // Arrays are expected as object[]; a missing key or a non-array value gives an empty
            // list, and items that aren't objects are skipped.
            object[] a = GetValue(d, k) as object[];
            if (a != null)
                foreach (object o in a)
                {
                    Dictionary<string, object> m = o as Dictionary<string, object>;
                    if (m != null) r.Add(m);
                }
            return r;
        }
    }
}
