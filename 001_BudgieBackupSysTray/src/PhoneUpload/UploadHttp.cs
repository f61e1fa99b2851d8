using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BudgieBackupSysTray.PhoneUpload
{
    /// <summary>One request as read off the socket: the request line and the headers, and - when
    /// read with <see cref="UploadHttp.Read"/> - a small body.</summary>
    internal sealed class UploadRequest
    {
        public string Method = "";
        public string Path = "";
        public string Query = "";
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public string Body = "";

        public bool IsGet => Method == "GET";
        public bool IsHead => Method == "HEAD";
        public bool IsPost => Method == "POST";

        /// <summary>-1 when the header is absent or not a number.</summary>
        public long ContentLength =>
            Headers.TryGetValue("Content-Length", out var v) &&
            long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out long n) ? n : -1;

        /// <summary>The named cookie's value, or "" when the request has none.</summary>
        public string Cookie(string name)
        {
            if (!Headers.TryGetValue("Cookie", out var header)) return "";
            foreach (string part in header.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim() == name) return part.Substring(eq + 1).Trim();
            }
            return "";
        }

        /// <summary>The decoded value of a query-string field, or null when it is absent.</summary>
        public string? QueryValue(string name)
        {
            foreach (string pair in Query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                if (key != name) continue;
                try { return eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace("+", " ")); }
                catch { return null; }
            }
            return null;
        }
    }

    /// <summary>The answer to one request, written by <see cref="UploadHttp.Write"/>.</summary>
    internal sealed class UploadResponse
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public string Body = "";
        /// <summary>HEAD: the headers (Content-Length included) go out, the body does not.</summary>
        public bool BodyOmitted;
        public readonly List<KeyValuePair<string, string>> Headers = new();

        public void AddHeader(string name, string value) => Headers.Add(new KeyValuePair<string, string>(name, value));
    }

    /// <summary>
    /// Just enough HTTP/1.1 for the pages served from this machine: one request per connection,
    /// head read byte by byte so nothing of the body is consumed with it.
    /// </summary>
    internal static class UploadHttp
    {
        private const int MaxHeadBytes = 16 * 1024;
        private const int MaxBodyBytes = 64 * 1024;

        /// <summary>The request line and headers, or null when the peer closed or sent no valid request.</summary>
        public static UploadRequest? ReadHead(Stream stream)
        {
            var head = new List<byte>(1024);
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0) return null;
                head.Add((byte)b);
                int n = head.Count;
                if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n') break;
                if (n >= MaxHeadBytes) return null;
            }

            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 3 || !requestLine[2].StartsWith("HTTP/", StringComparison.Ordinal)) return null;

            var req = new UploadRequest { Method = requestLine[0].ToUpperInvariant() };
            string target = requestLine[1];
            int q = target.IndexOf('?');
            req.Path = q < 0 ? target : target.Substring(0, q);
            req.Query = q < 0 ? "" : target.Substring(q + 1);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0) continue;
                req.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            return req;
        }

        /// <summary>Head and body together, for pages whose only body is a small form post.</summary>
        public static UploadRequest? Read(Stream stream)
        {
            var req = ReadHead(stream);
            if (req != null && req.ContentLength > 0 && req.ContentLength <= MaxBodyBytes)
                req.Body = ReadSmallBody(stream, req.ContentLength);
            return req;
        }

        /// <summary>Exactly <paramref name="length"/> bytes as UTF-8 text, or what arrived before the peer stopped sending.</summary>
        public static string ReadSmallBody(Stream stream, long length)
        {
            var buffer = new byte[length];
            int got = 0;
            while (got < length)
            {
                int read = stream.Read(buffer, got, (int)length - got);
                if (read <= 0) break;
                got += read;
            }
            return Encoding.UTF8.GetString(buffer, 0, got);
        }

        public static void Write(Stream stream, UploadResponse res)
        {
            byte[] body = Encoding.UTF8.GetBytes(res.Body ?? "");
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(res.Status.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(Reason(res.Status)).Append("\r\n");
            head.Append("Content-Type: ").Append(res.ContentType).Append("\r\n");
            head.Append("Content-Length: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            foreach (var h in res.Headers) head.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            if (!res.BodyOmitted) stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static string Reason(int status) => status switch
        {
            200 => "OK",
            303 => "See Other",
            400 => "Bad Request",
            401 => "Unauthorized",
            404 => "Not Found",
            405 => "Method Not Allowed",
            _ => "Status",
        };
    }
}
