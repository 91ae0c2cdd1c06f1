/*
 * Supplies the recorded-request and scripted-response types, plus TestSite, the one loopback
 * server that the "Site" collection's tests share as a fixture. A test calls Serve to clear
 * Requests and set the handler. AcceptLoop gives each connection to ServeConnection, which reads
 * requests with ReadRequest, records them, asks OnRequest for a TestResponse and writes it with
 * Respond. After a CONNECT the same connection is wrapped in TLS with a certificate made for that
 * host, so later requests on it are read decrypted. Creating the site trusts its CA and sets
 * HttpClient.DefaultProxy for the whole process; Dispose stops the listener and removes the CA.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace QuestCastingTool.Tests
{
    /// <summary>
    /// Filled by ReadRequest from the request head and body; ServeConnection then sets Host and
    /// Path.
    /// </summary>
    public class TestRequest
    {
        public string Method { get; set; }
        public string Host { get; set; }
        /// <summary>Path and query.</summary>
        public string Path { get; set; }
        /// <summary>
        /// Case-insensitive, so a lookup works however the client cased the header name.
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body { get; set; } = "";

        /// <summary>
        /// Parsed from the URL-encoded body on each access, splitting only at the first '=':
        /// "a=1&amp;b=x%3Dy&amp;c" gives a → 1, b → x=y and c → empty. An empty body gives no
        /// fields, and a repeated name throws from ToDictionary.
        /// </summary>
        public Dictionary<string, string> Form => Body.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
    }

    public class TestResponse
    {
        public int Status { get; set; } = 200;
        /// <summary>
        /// Written after Content-Length, in the order they were added.
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public byte[] Body { get; set; } = Array.Empty<byte>();
        /// <summary>When set, the body goes out in pieces of this size with ChunkDelay between them.</summary>
        public int ChunkSize { get; set; }
        /// <summary>
        /// Used only when ChunkSize is set, and it follows every piece, including the last.
        /// </summary>
        public TimeSpan ChunkDelay { get; set; }

        public static TestResponse Json(string json, int status = 200)
        {
            // Encoded as UTF-8 bytes, so Content-Length counts bytes: each CJK character adds
            // three.
            var response = new TestResponse { Status = status, Body = Encoding.UTF8.GetBytes(json) };
            response.Headers["Content-Type"] = "application/json; charset=utf-8";
            return response;
        }
    }

    /// <summary>
    /// The tests' own loopback web site and proxy. Plain requests are served as they come; a
    /// CONNECT is answered with 200 and then TLS with a certificate for the asked host, signed by a
    /// test CA that is trusted (in the test HOME's CurrentUser Root store) while the site runs. So
    /// the program's fixed https:// addresses reach OnRequest unchanged through HttpClient.DefaultProxy.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which BaseUrl reads back.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Signs every per-host certificate.
        /// </summary>
        private readonly X509Certificate2 _ca;
        /// <summary>
        /// Holds one certificate per host, made on the first CONNECT to it and reused afterwards.
        /// </summary>
        private readonly ConcurrentDictionary<string, X509Certificate2> _certificates = new ConcurrentDictionary<string, X509Certificate2>();

        /// <summary>
        /// Until a test calls Serve, every request gets a 404 with an empty JSON object.
        /// </summary>
        public Func<TestRequest, TestResponse> OnRequest { get; set; } = r => TestResponse.Json("{}", 404);
        /// <summary>
        /// Requests are queued in arrival order across all connections; tests read First, Last,
        /// ElementAt or Single from it.
        /// </summary>
        public ConcurrentQueue<TestRequest> Requests { get; } = new ConcurrentQueue<TestRequest>();
        public string BaseUrl => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

        public TestSite()
        {
            // The CA is a self-signed 2048-bit RSA certificate allowed to sign certificates and
            // CRLs, valid from one day before now to seven days after.
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=QuestCastingTool Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                _ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
            }
            // Only the public part, reloaded from RawData, goes into the CurrentUser Root store.
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509CertificateLoader.LoadCertificate(_ca.RawData));
            }
            _listener.Start();
            // From here on, HttpClient instances that use the default proxy send plain requests to
            // this listener as absolute URLs, and https requests as a CONNECT.
            HttpClient.DefaultProxy = new WebProxy(BaseUrl);
            // Not awaited; the loop runs until the listener stops.
            _ = AcceptLoop();
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending accept throw, which ends AcceptLoop.
            _listener.Stop();
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(X509CertificateLoader.LoadCertificate(_ca.RawData));
        }

        /// <summary>Forgets the requests seen so far and answers every request with the handler.</summary>
        public void Serve(Func<TestRequest, TestResponse> handler)
        {
            // Cleared before the handler is swapped, so assertions such as Requests.Single see
            // only this test's traffic.
            Requests.Clear();
            OnRequest = handler;
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Each connection is served on its own task, so a slow chunked download does not
                // hold up the next connection.
                _ = Task.Run(() => ServeConnection(client));
            }
        }

        /// <summary>
        /// Serves requests on one connection until the client closes it. stream starts as the raw
        /// socket and is replaced by an SslStream after a CONNECT. tunnelHost keeps the CONNECT
        /// host, because requests inside the tunnel name only a path.
        /// </summary>
        private async Task ServeConnection(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                string tunnelHost = null;
                try
                {
                    while (true)
                    {
                        var (request, target) = await ReadRequest(stream);
                        if (request == null)
                            return;
                        if (request.Method == "CONNECT")
                        {
                            await Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                            // The target of a CONNECT is host:port, and the port is dropped:
                            // "h:443" becomes "h".
                            tunnelHost = target.Split(':')[0];
                            var ssl = new SslStream(stream, false);
                            // GetOrAdd calls Certificate only the first time a host is seen.
                            await ssl.AuthenticateAsServerAsync(_certificates.GetOrAdd(tunnelHost, Certificate));
                            stream = ssl;
                            // Loops back to read the first request from inside the tunnel.
                            continue;
                        }
                        // A plain request sent through the proxy names the full URL, so host and
                        // path are taken from it.
                        if (target.StartsWith("http"))
                        {
                            var uri = new Uri(target);
                            request.Host = uri.Host;
                            request.Path = uri.PathAndQuery;
                        }
                        else
                        {
                            // Inside a tunnel the CONNECT host is used; otherwise it is the Host
                            // header without its port, or empty.
                            request.Host = tunnelHost ?? request.Headers.GetValueOrDefault("Host", "").Split(':')[0];
                            request.Path = target;
                        }
                        Requests.Enqueue(request);
                        // Recorded before the handler runs, so a request is logged even if the
                        // handler throws.
                        await Respond(stream, OnRequest(request));
                    }
                }
                catch (Exception)
                {
                    // The client went away or cancelled; nothing to answer.
                }
            }
        }

        private static async Task<(TestRequest, string)> ReadRequest(Stream stream)
        {
            var head = new List<byte>();
            var one = new byte[1];
            // Reads one byte at a time until the blank line that ends the head, so no body bytes
            // are taken from the stream early. If the stream closes before that, the result is
            // (null, null).
            while (head.Count < 4 || head[^1] != '\n' || head[^2] != '\r' || head[^3] != '\n' || head[^4] != '\r')
            {
                if (await stream.ReadAsync(one, 0, 1) == 0)
                    return (null, null);
                head.Add(one[0]);
            }
            var lines = Encoding.UTF8.GetString(head.ToArray()).Split("\r\n");
            // The request line is "METHOD target version", and its second word is returned as the
            // target.
            var first = lines[0].Split(' ');
            var request = new TestRequest { Method = first[0] };
            foreach (var line in lines.Skip(1).Where(l => l.Contains(':')))
            {
                var colon = line.IndexOf(':');
                // Splits at the first colon so values such as "host:port" stay whole; a repeated
                // header keeps its last value.
                request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            // A body is read only when Content-Length parses to a positive number.
            if (int.TryParse(request.Headers.GetValueOrDefault("Content-Length"), out var length) && length > 0)
            {
                var body = new byte[length];
                int read = 0;
                while (read < length)
                    read += await stream.ReadAsync(body, read, length - read);
                request.Body = Encoding.UTF8.GetString(body);
            }
            return (request, first[1]);
        }

        private static async Task Respond(Stream stream, TestResponse response)
        {
            // The reason phrase is the HttpStatusCode name: 206 gives "PartialContent" and 404
            // gives "NotFound".
            var head = new StringBuilder($"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\n");
            // Content-Length always comes from the body, so a Content-Length set by a handler
            // would be sent a second time.
            head.Append($"Content-Length: {response.Body.Length}\r\n");
            foreach (var header in response.Headers)
                head.Append($"{header.Key}: {header.Value}\r\n");
            await Write(stream, head.Append("\r\n").ToString());
            // Without ChunkSize the whole body is one write, and Math.Max keeps the step at least
            // 1 for an empty body. With 16 384 on a 1 000 000-byte body there are 62 writes, the
            // last of 576 bytes.
            int chunk = response.ChunkSize > 0 ? response.ChunkSize : Math.Max(1, response.Body.Length);
            for (int offset = 0; offset < response.Body.Length; offset += chunk)
            {
                await stream.WriteAsync(response.Body, offset, Math.Min(chunk, response.Body.Length - offset));
                // Flushed after every piece so the client sees progress while the delay runs.
                await stream.FlushAsync();
                if (response.ChunkDelay > TimeSpan.Zero)
                    await Task.Delay(response.ChunkDelay);
            }
        }

        private static async Task Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Makes a leaf certificate for one host. The host goes in the subject and as a DNS subject
        /// alternative name; the certificate is marked as not a CA, limited to TLS server
        /// authentication, signed by _ca with a random 8-byte serial, and ends a day before the CA
        /// does.
        /// </summary>
        private X509Certificate2 Certificate(string host)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var certificate = request.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(6), RandomNumberGenerator.GetBytes(8));
            // The signed certificate has no key; it is joined with the key, exported as PKCS#12
            // and loaded back, so the returned certificate holds the private key SslStream needs.
            return X509CertificateLoader.LoadPkcs12(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
        }
    }

    /// <summary>
    /// Every test class marked [Collection("Site")] gets the same TestSite, created before the
    /// first of them runs and disposed after the last; xUnit does not run tests of one collection
    /// in parallel.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<TestSite> { }
}
