// Stand-in for the product's web service: small request and response helpers over HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanretiaServer
{
    public sealed class FilePart
    {
        public string Name;
        public string FileName;
        public string ContentType;
        public byte[] Content;
    }

    public sealed class Request
    {
        private readonly HttpListenerRequest _raw;
        private byte[] _body;

        public Request(HttpListenerRequest raw, Dictionary<string, string> routeValues, Server server)
        {
            _raw = raw;
            RouteValues = routeValues ?? new Dictionary<string, string>();
            Server = server;
        }

        public Server Server { get; }
        public string Method => _raw.HttpMethod;
        public string Path => _raw.Url.AbsolutePath;
        public NameValueCollection Query => _raw.QueryString;
        public NameValueCollection Headers => _raw.Headers;
        public Dictionary<string, string> RouteValues { get; }
        /// <summary>"http://127.0.0.1:PORT", for addresses handed back to the client.</summary>
        public string BaseUrl => _raw.Url.GetLeftPart(UriPartial.Authority);

        /// <summary>The token after "Bearer ", or null.</summary>
        public string Bearer
        {
            get
            {
                var auth = _raw.Headers["Authorization"] ?? "";
                return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
            }
        }

        public byte[] Body
        {
            get
            {
                if (_body == null)
                {
                    using (var ms = new MemoryStream())
                    {
                        if (_raw.HasEntityBody) _raw.InputStream.CopyTo(ms);
                        _body = ms.ToArray();
                    }
                }
                return _body;
            }
        }

        public string Text => Encoding.UTF8.GetString(Body);

        /// <summary>The body as a JSON object; an empty or non-object body gives an empty object.</summary>
        public JObject Json()
        {
            try
            {
                return JToken.Parse(Text) as JObject ?? new JObject();
            }
            catch (JsonException)
            {
                return new JObject();
            }
        }

        /// <summary>Fields of a urlencoded or multipart body; files of a multipart body.</summary>
        public NameValueCollection Form(out List<FilePart> files)
        {
            files = new List<FilePart>();
            var type = _raw.ContentType ?? "";
            if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                var pairs = new NameValueCollection();
                foreach (var pair in Text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split(new[] { '=' }, 2);
                    pairs.Add(Unescape(kv[0]), kv.Length > 1 ? Unescape(kv[1]) : "");
                }
                return pairs;
            }

            var fields = new NameValueCollection();
            var boundary = type.Split(';').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?.Substring(9).Trim('"');
            if (type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(boundary))
            {
                ParseMultipart(Body, boundary, fields, files);
            }
            return fields;
        }

        private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        private static void ParseMultipart(byte[] body, string boundary, NameValueCollection fields, List<FilePart> files)
        {
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var pos = IndexOf(body, delimiter, 0);
            while (pos >= 0)
            {
                var start = pos + delimiter.Length;
                // "--" right after a delimiter closes the body.
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
                start += 2; // CRLF
                var next = IndexOf(body, delimiter, start);
                if (next < 0) break;

                var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headerEnd < 0 || headerEnd > next) break;
                var headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var contentStart = headerEnd + 4;
                var contentLength = Math.Max(0, next - 2 - contentStart); // CRLF before the delimiter
                var content = new byte[contentLength];
                Array.Copy(body, contentStart, content, 0, contentLength);

                string name = null, fileName = null, contentType = null;
                foreach (var line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
                    {
                        name = HeaderParam(line, "name");
                        fileName = HeaderParam(line, "filename");
                    }
                    else if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    {
                        contentType = line.Substring(13).Trim();
                    }
                }

                if (fileName != null)
                {
                    files.Add(new FilePart { Name = name, FileName = fileName, ContentType = contentType, Content = content });
                }
                else if (name != null)
                {
                    fields.Add(name, Encoding.UTF8.GetString(content));
                }
                pos = next;
            }
        }

        private static string HeaderParam(string line, string key)
        {
            foreach (var part in line.Split(';').Skip(1))
            {
                var kv = part.Trim();
                if (kv.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Substring(key.Length + 1).Trim('"');
                }
            }
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }

    public sealed class Response
    {
        private readonly HttpListenerResponse _raw;
        private StreamWriter _stream;

        public Response(HttpListenerResponse raw)
        {
            _raw = raw;
        }

        public int Status => _raw.StatusCode;

        public void Header(string name, string value)
        {
            _raw.Headers[name] = value;
        }

        public void Json(int status, JToken body)
        {
            Write(status, "application/json; charset=utf-8", body.ToString(Formatting.None));
        }

        /// <summary>
        /// The error shape every client here reads: "detail" (AuthenticationService, support
        /// mail), "message", and the code under "code" and "error".
        /// </summary>
        public void Error(int status, string code, string message)
        {
            Json(status, new JObject
            {
                ["code"] = code,
                ["error"] = code,
                ["message"] = message,
                ["detail"] = message,
            });
        }

        public void Html(int status, string html)
        {
            Write(status, "text/html; charset=utf-8", html);
        }

        public void Redirect(string url)
        {
            _raw.StatusCode = 302;
            _raw.RedirectLocation = url;
        }

        /// <summary>Starts a chunked answer; each WriteLine is sent at once.</summary>
        public void BeginStream(int status, string contentType)
        {
            _raw.StatusCode = status;
            _raw.ContentType = contentType;
            _raw.SendChunked = true;
            _stream = new StreamWriter(_raw.OutputStream, new UTF8Encoding(false));
        }

        public void WriteLine(string line)
        {
            _stream.Write(line + "\n");
            _stream.Flush();
            _raw.OutputStream.Flush();
        }

        public void Close()
        {
            try
            {
                _stream?.Flush();
                _raw.Close();
            }
            catch
            {
            }
        }

        private void Write(int status, string contentType, string text) => Bytes(status, contentType, Encoding.UTF8.GetBytes(text));

        public void Bytes(int status, string contentType, byte[] bytes)
        {
            _raw.StatusCode = status;
            _raw.ContentType = contentType;
            _raw.ContentLength64 = bytes.Length;
            _raw.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
