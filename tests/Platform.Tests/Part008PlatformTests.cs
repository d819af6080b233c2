/*
 * Tests run the platform's upload, Basic authentication, module-host and OData-model features in
 * two ways: through real Kestrel servers on free loopback ports, or through hand-built HttpContext
 * objects. The upload tests send both the multipart and tus uploaders through a small controller.
 * It writes into a per-test temp folder and reports each finished file to a shared sink, which the
 * assertions then read. The auth tests build minimal apps with one protected endpoint and record
 * event callbacks. The module-host tests check start, stop and restart counts and the published
 * state sequence, and the OData tests build EDM models from EF Core contexts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.OData.Edm;
using Platform.Asp.ControllerAttributes;
using Platform.Asp.FileTransfer;
using Platform.Asp.Implementation;
using Platform.AspNetCore.Authentication.Basic;
using Platform.Modules.Abstract;
using Platform.Modules.Implementation;
using Xunit;

namespace Platform.Tests
{
    /// <summary>
    /// Records each upload the uploaders report as finished, so tests can check file content and
    /// metadata after the request returns. In the web tests one instance is registered as a
    /// singleton, so every request shares this list.
    /// </summary>
    public class Part008Sink
    {
        /// <summary>
        /// Folder handed to each uploader as FilePath. It must be set before the first web upload;
        /// the direct tests pass the folder themselves.
        /// </summary>
        public string Dir;
        /// <summary>
        /// Entries are kept in completion order, and tests index into it (Completed[1]), so order
        /// matters. Meta is null when the uploader has no metadata.
        /// </summary>
        public readonly List<(string File, byte[] Bytes, Dictionary<string, string> Meta)> Completed = new List<(string, byte[], Dictionary<string, string>)>();

        /// <summary>
        /// Used as CompleteAsyncCallback. It reads the finished file from disk at callback time, so
        /// the bytes are captured before a later DELETE removes the file. Metadata values are
        /// flattened with ToString.
        /// </summary>
        public Task Complete(FileUploader u)
        {
            // Locked because uploads served by the web host may finish on different threads.
            lock (Completed)
                Completed.Add((u.UploadFileName, File.ReadAllBytes(u.UploadFileName), u.Metadata?.ToDictionary(k => k.Key, k => k.Value.ToString())));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Thin MVC endpoints that hand the raw request to the platform uploaders. Both take the sink
    /// from DI, so every request writes to the same folder and list.
    /// </summary>
    public class Part008UploadController : ControllerBase
    {
        readonly Part008Sink _Sink;
        public Part008UploadController(Part008Sink sink) { _Sink = sink; }

        // A CancellationToken parameter makes MVC bind, which reads the form unless every form factory is removed.
        [HttpPost("p8/upload")]
        [DisableFormValueModelBinding]
        public Task<IActionResult> Upload(CancellationToken ct) =>
            new FileMultipartUploader(HttpContext, ct) { FilePath = _Sink.Dir, CompleteAsyncCallback = _Sink.Complete }.ProcessAsync();

        /// <summary>
        /// One action serves every tus verb. The catch-all id segment lets a bare p8/files/ handle
        /// creation and OPTIONS, while p8/files/{id} addresses an upload. The token comes from
        /// RequestAborted rather than from a parameter, so no binding reads the body.
        /// </summary>
        [AcceptVerbs("POST", "HEAD", "PATCH", "DELETE", "OPTIONS")]
        [Route("p8/files/{*id}")]
        [DisableFormValueModelBinding]
        public Task<IActionResult> Tus() =>
            new FileTusUploader(HttpContext, HttpContext.RequestAborted) { FilePath = _Sink.Dir, CompleteAsyncCallback = _Sink.Complete }.ProcessAsync();
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp folder, created in the
    /// constructor and removed in Dispose.
    /// </summary>
    public class Part008PlatformTests : IDisposable
    {
        /// <summary>
        /// A GUID makes the folder unique per instance, so parallel tests never see each other's
        /// upload files.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "p8-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public Part008PlatformTests() { Directory.CreateDirectory(_Dir); }

        /// <summary>
        /// IOException during deletion is ignored, so cleanup never turns a passing test into a
        /// failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_Dir, true); } catch (IOException) { } }

        // ---------- shared plumbing ----------

        static async Task<(WebApplication App, HttpClient Client)> StartWebAsync(Action<IServiceCollection> services, Action<WebApplication> pipeline)
        {
            // ContentRootPath is pinned to the test output folder, so the builder does not depend
            // on the runner's working directory.
            var b = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            // Port 0 lets the OS pick a free port. The real URL is read back from app.Urls after
            // StartAsync.
            b.WebHost.UseUrls("http://127.0.0.1:0");
            // Providers are cleared to keep test output quiet.
            b.Logging.ClearProviders();
            services(b.Services);
            var app = b.Build();
            pipeline(app);
            await app.StartAsync();
            // The trailing slash on BaseAddress makes relative paths like p8/upload resolve under
            // the server root. The 30-second timeout bounds a hung request.
            return (app, new HttpClient { BaseAddress = new Uri(app.Urls.First() + "/"), Timeout = TimeSpan.FromSeconds(30) });
        }

        /// <summary>
        /// Adds this test assembly as an application part so MVC discovers Part008UploadController,
        /// and registers the sink as a singleton for its constructor.
        /// </summary>
        async Task<(WebApplication App, HttpClient Client, Part008Sink Sink)> StartUploadWebAsync()
        {
            var sink = new Part008Sink { Dir = _Dir };
            var (app, client) = await StartWebAsync(
                s => s.AddSingleton(sink).AddControllers().AddApplicationPart(typeof(Part008PlatformTests).Assembly),
                a => a.MapControllers());
            return (app, client, sink);
        }

        /// <summary>
        /// Seeded, so the same bytes come back on every run.
        /// </summary>
        static byte[] RandomBytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

        /// <summary>
        /// Builds a tus request. Every request carries Tus-Resumable 1.0.0. Upload-Offset is added
        /// only when given, and a body is typed application/offset+octet-stream. Extra headers go
        /// through TryAddWithoutValidation, so values like Upload-Concat lists pass without
        /// header-format checks.
        /// </summary>
        static HttpRequestMessage Tus(HttpMethod method, string url, long? offset = null, byte[] body = null, params (string, string)[] headers)
        {
            var m = new HttpRequestMessage(method, url);
            m.Headers.Add("Tus-Resumable", "1.0.0");
            if (offset != null) m.Headers.Add("Upload-Offset", offset.ToString());
            foreach (var (k, v) in headers) m.Headers.TryAddWithoutValidation(k, v);
            if (body != null)
            {
                m.Content = new ByteArrayContent(body);
                m.Content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
            }
            return m;
        }

        /// <summary>
        /// Looks in the response headers first, then the content headers. It returns null when the
        /// header is absent, which tests use to assert that a header was not sent.
        /// </summary>
        static string H(HttpResponseMessage r, string name) =>
            r.Headers.TryGetValues(name, out var v) ? v.First() : r.Content.Headers.TryGetValues(name, out var c) ? c.First() : null;

        // ---------- J1: multipart upload ----------

        [Fact]
        public async Task MultipartUpload_StreamsFileWhole_CollectsFields_RejectsNonMultipart()
        {
            var (app, client, sink) = await StartUploadWebAsync();
            await using var _ = app;
            // 1 MiB of seeded random bytes, compared byte for byte after the upload.
            var data = RandomBytes(1024 * 1024, 8);
            var form = new MultipartFormDataContent
            {
                { new StringContent("T"), "title" },
                { new StringContent("Undefined"), "note" },
                { new ByteArrayContent(data), "file", "big.bin" }
            };

            var r = await client.PostAsync("p8/upload", form);

            Assert.Equal(HttpStatusCode.NoContent, r.StatusCode);
            // Exactly one completion: the two text fields become metadata, not files.
            var done = Assert.Single(sink.Completed);
            Assert.Equal(data, done.Bytes);
            Assert.Equal("T", done.Meta["title"]);
            // A field whose value is Undefined is expected to be recorded as an empty string.
            Assert.Equal("", done.Meta["note"]);

            // A non-multipart body gets 400 and must not reach the completion callback, so the
            // count stays at one.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("p8/upload", new StringContent("x"))).StatusCode);
            Assert.Single(sink.Completed);
        }

        // ---------- J2: tus ----------

        [Fact]
        public async Task TusUpload_FullProtocolFlow_AndConcatenation()
        {
            var (app, client, sink) = await StartUploadWebAsync();
            await using var _ = app;

            // OPTIONS needs no Tus-Resumable header and advertises the version, maximum size and
            // supported extensions.
            var opt = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "p8/files/"));
            Assert.Equal(HttpStatusCode.NoContent, opt.StatusCode);
            Assert.Equal("1.0.0", H(opt, "Tus-Version"));
            Assert.Equal("137438953472", H(opt, "Tus-Max-Size"));
            Assert.Contains("concatenation", H(opt, "Tus-Extension").Split(','));

            var noVersion = await client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "p8/files/") { Headers = { { "Upload-Length", "5" } } });
            // A POST without Tus-Resumable gets 412, and the response still names the supported
            // version.
            Assert.Equal(HttpStatusCode.PreconditionFailed, noVersion.StatusCode);
            Assert.Equal("1.0.0", H(noVersion, "Tus-Version"));
            // An Upload-Length above the advertised Tus-Max-Size is refused with 413.
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge,
                (await client.SendAsync(Tus(HttpMethod.Post, "p8/files/", headers: ("Upload-Length", "999999999999999")))).StatusCode);

            // Upload-Metadata pairs a key with its Base64 value, separated by a space.
            var meta = "filename " + Convert.ToBase64String(Encoding.UTF8.GetBytes("a.bin"));
            var created = await client.SendAsync(Tus(HttpMethod.Post, "p8/files/", headers: new[] { ("Upload-Length", "1000000"), ("Upload-Metadata", meta) }));
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            // Upload-Expires uses the RFC 1123 "r" format, ending in GMT, and must lie in the
            // future.
            var expires = H(created, "Upload-Expires");
            Assert.EndsWith(" GMT", expires);
            Assert.True(DateTime.ParseExact(expires, "r", System.Globalization.CultureInfo.InvariantCulture) > DateTime.UtcNow);
            // Location holds only the upload id, so it is appended to the route prefix.
            var url = "p8/files/" + created.Headers.Location.OriginalString;

            var data = RandomBytes(1000000, 2);
            // First chunk: offset 0 plus 300000 bytes, so the response reports offset 300000.
            var p1 = await client.SendAsync(Tus(HttpMethod.Patch, url, 0, data.Take(300000).ToArray()));
            Assert.Equal(HttpStatusCode.NoContent, p1.StatusCode);
            Assert.Equal("300000", H(p1, "Upload-Offset"));
            // A PATCH whose Upload-Offset (5) differs from the stored offset (300000) gets 409.
            // The upload does not complete.
            Assert.Equal(HttpStatusCode.Conflict, (await client.SendAsync(Tus(HttpMethod.Patch, url, 5, new byte[3]))).StatusCode);
            Assert.Empty(sink.Completed);

            // The rest goes through POST + X-HTTP-Method-Override.
            var p2 = await client.SendAsync(Tus(HttpMethod.Post, url, 300000, data.Skip(300000).ToArray(), ("X-HTTP-Method-Override", "PATCH")));
            Assert.Equal(HttpStatusCode.NoContent, p2.StatusCode);
            // 300000 + 700000 = 1000000 reaches Upload-Length, so completion fires during this
            // request.
            Assert.Equal("1000000", H(p2, "Upload-Offset"));
            var done = Assert.Single(sink.Completed);
            Assert.Equal(data, done.Bytes);
            Assert.Equal("a.bin", done.Meta["filename"]);

            // After completion, HEAD still reports the length, the offset and the original
            // metadata string unchanged.
            var head = await client.SendAsync(Tus(HttpMethod.Head, url));
            Assert.Equal(HttpStatusCode.OK, head.StatusCode);
            Assert.Equal("1000000", H(head, "Upload-Length"));
            Assert.Equal("1000000", H(head, "Upload-Offset"));
            Assert.Equal(meta, H(head, "Upload-Metadata"));

            Assert.Equal(HttpStatusCode.NoContent, (await client.SendAsync(Tus(HttpMethod.Delete, url))).StatusCode);
            // DELETE removes the stored file, so the path the sink captured no longer exists.
            Assert.False(File.Exists(done.File));

            // Partials never complete on their own; the final upload joins them in order and removes them.
            var ids = new List<string>();
            foreach (var part in new[] { "abc", "defg" })
            {
                // Each partial declares its own length (3, then 4) and is filled by a single PATCH
                // from offset 0.
                var c = await client.SendAsync(Tus(HttpMethod.Post, "p8/files/", headers: new[] { ("Upload-Length", part.Length.ToString()), ("Upload-Concat", "partial") }));
                ids.Add(c.Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.NoContent, (await client.SendAsync(Tus(HttpMethod.Patch, "p8/files/" + ids.Last(), 0, Encoding.ASCII.GetBytes(part)))).StatusCode);
            }
            // Still one completion: the two partials, though fully written, did not invoke the
            // callback.
            Assert.Single(sink.Completed);
            // The final upload lists the partial ids after "final;", separated by spaces. It
            // carries no body and no Upload-Length.
            var final = await client.SendAsync(Tus(HttpMethod.Post, "p8/files/", headers: ("Upload-Concat", "final;" + string.Join(" ", ids))));
            Assert.Equal(HttpStatusCode.Created, final.StatusCode);
            // Completion happens during the final POST itself: 3 + 4 bytes joined in listed order
            // give abcdefg.
            Assert.Equal(2, sink.Completed.Count);
            Assert.Equal("abcdefg", Encoding.ASCII.GetString(sink.Completed[1].Bytes));
            // Checked by file-name pattern, since each partial's file name contains its id.
            Assert.Empty(Directory.GetFiles(_Dir, "*" + ids[0] + "*"));
        }

        // ---------- upload rules (uploaders called directly) ----------

        async Task<(int Status, IActionResult Result, HttpResponse Response)> RunAsync(FileUploader u, HttpContext ctx)
        {
            // Every uploader result here implements IStatusCodeActionResult, and a null status
            // maps to 0. The response is returned too, because tus headers are read from
            // ctx.Response.
            var r = await u.ProcessAsync();
            return (((IStatusCodeActionResult)r).StatusCode ?? 0, r, ctx.Response);
        }

        /// <summary>
        /// Feeds a serialized form through a bare DefaultHttpContext, with no server or MVC. The
        /// copied Content-Type carries the boundary the uploader needs to split the body.
        /// </summary>
        async Task<(int Status, IActionResult Result, HttpResponse Response)> MultipartDirect(Part008Sink sink, MultipartFormDataContent form)
        {
            var ctx = new DefaultHttpContext();
            ctx.Request.Method = "POST";
            ctx.Request.ContentType = form.Headers.ContentType.ToString();
            ctx.Request.Body = new MemoryStream(await form.ReadAsByteArrayAsync());
            return await RunAsync(new FileMultipartUploader(ctx) { FilePath = _Dir, CompleteAsyncCallback = sink.Complete }, ctx);
        }

        /// <summary>
        /// Builds a tus request without a server. The path is /files/ plus the id, Tus-Resumable is
        /// always set and the cancellation token is default. An empty id makes a creation request.
        /// </summary>
        Task<(int Status, IActionResult Result, HttpResponse Response)> TusDirect(Part008Sink sink, string method, string id, byte[] body = null, params (string, string)[] headers)
        {
            var ctx = new DefaultHttpContext();
            ctx.Request.Method = method;
            ctx.Request.Path = "/files/" + id;
            ctx.Request.Headers["Tus-Resumable"] = "1.0.0";
            foreach (var (k, v) in headers) ctx.Request.Headers[k] = v;
            if (body != null) ctx.Request.Body = new MemoryStream(body);
            return RunAsync(new FileTusUploader(ctx, default) { FilePath = _Dir, CompleteAsyncCallback = sink.Complete }, ctx);
        }

        [Fact]
        public async Task Multipart_Rules_FilesConcatenate_FieldsOnly500_TooManyFieldsThrow()
        {
            // This sink has no Dir; the direct helpers pass _Dir to the uploader themselves.
            var sink = new Part008Sink();
            var two = new MultipartFormDataContent
            {
                { new ByteArrayContent(Encoding.ASCII.GetBytes("first-")), "a", "a.txt" },
                { new ByteArrayContent(Encoding.ASCII.GetBytes("second")), "b", "b.txt" }
            };
            // Two file parts in one request are appended into one file in form order: first- then
            // second.
            Assert.Equal(204, (await MultipartDirect(sink, two)).Status);
            Assert.Equal("first-second", Encoding.ASCII.GetString(Assert.Single(sink.Completed).Bytes));

            // A form with fields but no file part yields 500 and no completion.
            Assert.Equal(500, (await MultipartDirect(sink, new MultipartFormDataContent { { new StringContent("v"), "k" } })).Status);
            Assert.Single(sink.Completed);

            var many = new MultipartFormDataContent();
            // i runs from 0 to 5000 inclusive, giving 5001 fields. The resulting
            // InvalidDataException escapes ProcessAsync instead of becoming a status.
            for (int i = 0; i <= 5000; i++) many.Add(new StringContent("v"), "k" + i);
            await Assert.ThrowsAsync<InvalidDataException>(() => MultipartDirect(sink, many));
        }

        [Fact]
        public async Task Tus_Rules_DeferredLength_Gone_BadNames_Multipart_Cleanup()
        {
            var sink = new Part008Sink();
            // Three pre-existing files check the stale-upload sweep. Only the file with the tus
            // name prefix and a 5-hour-old access time should go.
            var old = Path.Combine(_Dir, "WebApi-Uploader-Tus-Upload-OLD.tmp");
            var fresh = Path.Combine(_Dir, "WebApi-Uploader-Tus-Upload-NEW.tmp");
            var foreign = Path.Combine(_Dir, "other-OLD.tmp");
            foreach (var f in new[] { old, fresh, foreign }) File.WriteAllText(f, "x");
            File.SetLastAccessTime(old, DateTime.Now.AddHours(-5));
            File.SetLastAccessTime(foreign, DateTime.Now.AddHours(-5));

            // A POST with neither Upload-Length nor Upload-Defer-Length is a 400.
            Assert.Equal(400, (await TusDirect(sink, "POST", "")).Status);
            // Creation with Upload-Defer-Length 1 succeeds and also sweeps stale files. old (tus
            // prefix, 5 hours) is deleted, while fresh (recent) and foreign (other prefix) stay.
            var post = await TusDirect(sink, "POST", "", null, ("Upload-Defer-Length", "1"));
            Assert.Equal(201, post.Status);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh) && File.Exists(foreign));

            // The length arrives with the last chunk and still completes the upload.
            var id = ((CreatedResult)post.Result).Location;
            // Offset 0 plus 3 bytes. With no length known yet, the upload cannot complete.
            Assert.Equal(204, (await TusDirect(sink, "PATCH", id, Encoding.ASCII.GetBytes("abc"), ("Upload-Offset", "0"))).Status);
            // HEAD keeps echoing Upload-Defer-Length 1 while the length is still open.
            Assert.Equal("1", (await TusDirect(sink, "HEAD", id)).Response.Headers["Upload-Defer-Length"].ToString());
            Assert.Empty(sink.Completed);
            // Offset 3 plus 2 bytes = 5 matches the Upload-Length sent on the same PATCH, so the
            // upload completes now.
            Assert.Equal(204, (await TusDirect(sink, "PATCH", id, Encoding.ASCII.GetBytes("de"), ("Upload-Offset", "3"), ("Upload-Length", "5"))).Status);
            Assert.Equal("abcde", Encoding.ASCII.GetString(Assert.Single(sink.Completed).Bytes));
            // Once set, the length is reported by HEAD.
            Assert.Equal("5", (await TusDirect(sink, "HEAD", id)).Response.Headers["Upload-Length"].ToString());

            // An unknown id gets 410 Gone.
            Assert.Equal(410, (await TusDirect(sink, "PATCH", "ABSENT", new byte[1], ("Upload-Offset", "10"))).Status);
            // A final concat list that names a path-like entry such as ../x is rejected with 400,
            // even though the first id is valid.
            Assert.Equal(400, (await TusDirect(sink, "POST", "", null, ("Upload-Concat", "final;" + id + " ../x"))).Status);
            // A multipart Content-Type on a tus creation request is rejected with 400.
            Assert.Equal(400, (await TusDirect(sink, "POST", "", null, ("Upload-Length", "1"), ("Content-Type", "multipart/form-data; boundary=b"))).Status);
        }

        // ---------- J3: Basic authentication ----------

        public class PwVerifier : IBasicCredentialVerifier
        {
            /// <summary>
            /// Fixed credential check for the generic AddBasicAuthentication&lt;T&gt; overloads; it
            /// accepts only bob with pw.
            /// </summary>
            public Task<bool> Authenticate(string username, string password) => Task.FromResult(username == "bob" && password == "pw");
        }

        /// <summary>
        /// Minimal app whose single endpoint needs any authenticated user. It echoes the identity
        /// name, so tests can see which user was signed in.
        /// </summary>
        static Task<(WebApplication App, HttpClient Client)> StartAuthWebAsync(Action<AuthenticationBuilder> add) =>
            StartWebAsync(s => { add(s.AddAuthentication()); s.AddAuthorization(); },
                a =>
                {
                    // Authentication must run before authorization, so the user is set when the
                    // policy is checked.
                    a.UseAuthentication(); a.UseAuthorization();
                    a.MapGet("/secure", (HttpContext c) => "hello " + c.User.Identity.Name).RequireAuthorization();
                });

        /// <summary>
        /// A null auth sends no Authorization header. Otherwise the value follows "Basic " raw,
        /// which lets tests send malformed Base64.
        /// </summary>
        static HttpRequestMessage Get(string auth)
        {
            var m = new HttpRequestMessage(HttpMethod.Get, "secure");
            if (auth != null) m.Headers.TryAddWithoutValidation("Authorization", "Basic " + auth);
            return m;
        }

        /// <summary>
        /// UTF-8 bytes, then Base64: the encoding Basic credentials use.
        /// </summary>
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        [Fact]
        public async Task BasicAuth_FuncAndVerifierOverloads_ChallengeSucceedFailAndEvents()
        {
            // Each event appends to its own list, so the test can check how often each fired and
            // with which values.
            var succeeded = new List<string>();
            var failures = new List<Exception>();
            var challenges = new List<Exception>();
            // The password s:ecret contains a colon. The request alice:s:ecret succeeds only if
            // the header is split at the first colon.
            var (app, client) = await StartAuthWebAsync(b => b.AddBasicAuthentication(o =>
            {
                o.Realm = "api";
                o.Events = new BasicAuthenticationEvents
                {
                    OnAuthenticationSucceeded = c => { succeeded.Add(c.UserId); return Task.CompletedTask; },
                    OnAuthenticationFailed = c => { failures.Add(c.Exception); return Task.CompletedTask; },
                    OnChallenge = c => { challenges.Add(c.AuthenticateFailure); return Task.CompletedTask; }
                };
            }, c => Task.FromResult(c.username == "alice" && c.password == "s:ecret")));
            await using (app)
            {
                var anon = await client.SendAsync(Get(null));
                // Without a header the response is 401 with a challenge naming the configured
                // realm.
                Assert.Equal(HttpStatusCode.Unauthorized, anon.StatusCode);
                Assert.Equal("Basic realm=\"api\"", H(anon, "WWW-Authenticate"));

                var ok = await client.SendAsync(Get(B64("alice:s:ecret")));
                Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
                Assert.Equal("hello alice", await ok.Content.ReadAsStringAsync());

                Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Get(B64("alice:wrong")))).StatusCode);
                Assert.Equal(new[] { "alice" }, succeeded);
                // Two challenges are expected. The anonymous request has no failure, and the wrong
                // password carries the same exception that OnAuthenticationFailed received. The
                // successful request never challenges.
                Assert.Equal(2, challenges.Count);
                Assert.Null(challenges[0]);
                Assert.Same(Assert.Single(failures), challenges[1]);
            }

            // A second app uses the generic overload with PwVerifier and a different realm.
            var (app2, client2) = await StartAuthWebAsync(b => b.AddBasicAuthentication<PwVerifier>(o => o.Realm = "v"));
            await using (app2)
            {
                Assert.Equal("Basic realm=\"v\"", H(await client2.SendAsync(Get(null)), "WWW-Authenticate"));
                Assert.Equal("hello bob", await (await client2.SendAsync(Get(B64("bob:pw")))).Content.ReadAsStringAsync());
                Assert.Equal(HttpStatusCode.Unauthorized, (await client2.SendAsync(Get(B64("bob:nope")))).StatusCode);
            }
        }

        [Fact]
        public async Task BasicAuth_EventsOverrideResults_BadHeadersFail()
        {
            var failures = new List<Exception>();
            // The delegate accepts every credential, so any rejection here comes from header
            // parsing or from the events.
            var (app, client) = await StartAuthWebAsync(b => b.AddBasicAuthentication(o =>
            {
                o.Events = new BasicAuthenticationEvents
                {
                    OnAuthenticationFailed = c => { failures.Add(c.Exception); return Task.CompletedTask; },
                    OnAuthenticationSucceeded = c => { if (c.UserId == "blocked") c.Fail("blocked"); return Task.CompletedTask; },
                    OnChallenge = c =>
                    {
                        // HandleResponse suppresses the default challenge, so the status stays 418
                        // and no WWW-Authenticate header is written.
                        if (c.Request.Headers.ContainsKey("X-Teapot")) { c.HandleResponse(); c.Response.StatusCode = 418; }
                        return Task.CompletedTask;
                    }
                };
            }, c => Task.FromResult(true)));
            await using var _ = app;

            // blocked passes the delegate, but OnAuthenticationSucceeded calls Fail, which turns
            // the request into a 401. No Realm was set, so the header shows an empty realm.
            var noRealm = await client.SendAsync(Get(B64("blocked:x")));
            Assert.Equal(HttpStatusCode.Unauthorized, noRealm.StatusCode);
            Assert.Equal("Basic realm=\"\"", H(noRealm, "WWW-Authenticate"));
            // nocolon decodes but has no separator, and !!! is not valid Base64.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Get(B64("nocolon")))).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Get("!!!"))).StatusCode);
            // Only the two malformed headers reach OnAuthenticationFailed, each with a
            // FormatException; the blocked user's Fail does not add an entry.
            Assert.Equal(2, failures.Count);
            Assert.All(failures, f => Assert.IsType<FormatException>(f));

            var teapot = Get(null);
            teapot.Headers.Add("X-Teapot", "1");
            var t = await client.SendAsync(teapot);
            Assert.Equal((HttpStatusCode)418, t.StatusCode);
            Assert.Null(H(t, "WWW-Authenticate"));
        }

        [Fact]
        public async Task BasicAuth_EachSchemeChecksWithItsOwnVerifier()
        {
            // Three named schemes on one app, each endpoint bound to one scheme through
            // AuthorizeAttribute.AuthenticationSchemes.
            var (app, client) = await StartWebAsync(s =>
            {
                s.AddAuthentication()
                    .AddBasicAuthentication("A", _ => { }, c => Task.FromResult(c.username == "ann" && c.password == "a"))
                    .AddBasicAuthentication("B", _ => { }, c => Task.FromResult(c.username == "ben" && c.password == "b"))
                    .AddBasicAuthentication<PwVerifier>("C", _ => { });
                s.AddAuthorization();
            }, a =>
            {
                a.UseAuthentication(); a.UseAuthorization();
                // scheme is a foreach variable, so each endpoint lambda captures its own value.
                foreach (var scheme in new[] { "A", "B", "C" })
                    a.MapGet("/" + scheme, () => scheme).RequireAuthorization(new Microsoft.AspNetCore.Authorization.AuthorizeAttribute { AuthenticationSchemes = scheme });
            });
            await using var _ = app;
            async Task<HttpStatusCode> Send(string scheme, string credentials)
            {
                var m = new HttpRequestMessage(HttpMethod.Get, scheme);
                m.Headers.TryAddWithoutValidation("Authorization", "Basic " + B64(credentials));
                return (await client.SendAsync(m)).StatusCode;
            }

            Assert.Equal(HttpStatusCode.OK, await Send("A", "ann:a"));
            Assert.Equal(HttpStatusCode.OK, await Send("B", "ben:b"));
            Assert.Equal(HttpStatusCode.OK, await Send("C", "bob:pw"));
            // Credentials valid for a different scheme are refused, so each scheme checks only
            // with its own verifier.
            Assert.Equal(HttpStatusCode.Unauthorized, await Send("A", "ben:b"));
            Assert.Equal(HttpStatusCode.Unauthorized, await Send("B", "ann:a"));
            Assert.Equal(HttpStatusCode.Unauthorized, await Send("C", "ben:b"));
        }

        // ---------- J4: web module hosts ----------

        public class Part008Module : IModule
        {
            public string Name => "p8";
            /// <summary>
            /// Counters the host test reads to check how many times StartAsync and StopAsync ran.
            /// </summary>
            public int Starts, Stops;
            /// <summary>
            /// Registers this same instance, so the web host's request services can read its Starts
            /// count.
            /// </summary>
            public void Initialize(IModuleHost host, IServiceCollection services) => services.AddSingleton(this);
            public Task StartAsync() { Starts++; return Task.CompletedTask; }
            public Task StopAsync() { Stops++; return Task.CompletedTask; }
        }

        /// <summary>
        /// Answers every request with "startup" plus the module's Starts count, resolved from
        /// request services. This shows the web host sees the module host's registrations.
        /// </summary>
        public class Part008Startup
        {
            public void Configure(IApplicationBuilder app) =>
                app.Run(c => c.Response.WriteAsync("startup " + c.RequestServices.GetService<Part008Module>().Starts));
        }

        /// <summary>
        /// Shared check for both web module host kinds. It sets the folder, turns off console and
        /// file logging, records each state change, then runs initialize, start, restart and stop.
        /// web is called after StartAsync to reach the running web host.
        /// </summary>
        async Task RunWebModuleHostAsync(ModuleHost host, Func<IWebHost> web, string expected)
        {
            host.Folder = _Dir;
            host.DefaultSettings["Logging:Console:IsEnabled"] = "false";
            host.DefaultSettings["Logging:File:IsEnabled"] = "false";
            var module = new Part008Module();
            host.AddModule(module);
            var states = new List<ModuleHostState>();
            using var sub = host.StateObservable.Subscribe(states.Add);
            // A stopped web host leaves ServiceLocator.Provider on its disposed services; start from none.
            // LoggingProvider keeps the first provider it gets, so give it one that is never disposed.
            Platform.Services.ServiceLocator.Provider = null;
            LoggingProvider.Initialize();

            host.Initialize();
            ((IInteractiveSettingsService)host).GetProvider().Set("P8:K", "typed");
            Assert.Equal("typed", host.Configuration["P8:K"]);
            await host.StartAsync();
            // The web host's container resolves IModuleHost to this host, and the static
            // ServiceLocator points at the host's provider.
            Assert.Same(host, web().Services.GetService<IModuleHost>());
            Assert.Same(host.Provider, Platform.Services.ServiceLocator.Provider);
            // The address is read from the server features because the configured URL asked for
            // port 0.
            var address = web().ServerFeatures.Get<IServerAddressesFeature>().Addresses.First();
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                Assert.Equal(expected, await client.GetStringAsync(address + "/"));
                Assert.Equal(1, module.Starts);

                // A restart restarts the modules while the web host keeps answering.
                await host.RestartAsync();
                // Restart stops and starts the module once each: Starts 2, Stops 1.
                Assert.Equal((2, 1), (module.Starts, module.Stops));
                Assert.NotEmpty(await client.GetStringAsync(address + "/"));
            }

            await host.StopAsync();
            Platform.Services.ServiceLocator.Provider = null;
            Assert.Equal(2, module.Stops);
            // Start, then restart (stop plus start), then stop give two full
            // Starting-Started-Stopping-Stopped cycles after the single Initialized.
            var cycle = new[] { ModuleHostState.Starting, ModuleHostState.Started, ModuleHostState.Stopping, ModuleHostState.Stopped };
            Assert.Equal(new[] { ModuleHostState.Initialized }.Concat(cycle).Concat(cycle), states);
        }

        [Fact]
        public async Task WebModuleHosts_RunWebServerInsideModuleLifecycle()
        {
            // Arguments after the name are key=value settings. urls picks a free port, and
            // InstanceName feeds both the response text and Instance.
            var plain = new WebModuleHost("P8Web", "InstanceName=box1", "urls=http://127.0.0.1:0");
            plain.AddWebHost(cfg =>
            {
                // The factory receives the host configuration, so cfg carries the settings given
                // to the constructor.
                var b = new WebHostBuilder();
                b.UseConfiguration(cfg).UseKestrel().Configure(a => a.Run(c => c.Response.WriteAsync("hi " + cfg["InstanceName"])));
                return b;
            });
            await RunWebModuleHostAsync(plain, () => plain.WebHost, "hi box1");
            Assert.Equal("box1", plain.Instance);

            // The generic host takes the startup type, while the builder here supplies Kestrel and
            // the port. The expected "startup 1" shows the module had started once when the
            // request ran.
            var generic = new WebModuleHost<Part008Startup>("P8WebStartup");
            var gb = new WebHostBuilder();
            gb.UseKestrel().UseUrls("http://127.0.0.1:0");
            generic.AddWebHost(gb);
            await RunWebModuleHostAsync(generic, () => generic.WebHost, "startup 1");
            // The generic host also publishes its provider through the static ServiceProvider.
            Assert.Same(generic.Provider, Platform.Modules.Implementation.ServiceProvider.GetProvider());
        }

        // ---------- J5: OData model from EF Core ----------

        public class Customer { public int Id { get; set; } public string Name { get; set; } public Address Address { get; set; } }
        public class Address { public int Id { get; set; } public string Street { get; set; } }
        public class OrderLine { public int OrderId { get; set; } public int LineNo { get; set; } }
        /// <summary>
        /// A table in schema log: expected as an entity type without an entity set.
        /// </summary>
        [Table("Audit", Schema = "log")]
        public class Audit { public int Id { get; set; } }
        /// <summary>
        /// Mapped to a view in OnModelCreating, so it has no table and gets no set.
        /// </summary>
        public class AView { public int Id { get; set; } }

        /// <summary>
        /// Configured for SQL Server so the model carries relational table names. The tests only
        /// read its model.
        /// </summary>
        public class P8Context : DbContext
        {
            public DbSet<Customer> Customers { get; set; }
            public DbSet<OrderLine> OrderLines { get; set; }
            public DbSet<Audit> Audits { get; set; }
            public DbSet<AView> Views { get; set; }

            protected override void OnConfiguring(DbContextOptionsBuilder o) =>
                o.UseSqlServer("Server=127.0.0.1,1;Database=p8;User Id=u;Password=p;Encrypt=false");

            protected override void OnModelCreating(ModelBuilder b)
            {
                // Composite key, expected as OrderLines(LineNo,OrderId) once key names are sorted.
                b.Entity<OrderLine>().HasKey(l => new { l.OrderId, l.LineNo });
                b.Entity<AView>().ToView("AViewSource");
            }
        }

        /// <summary>
        /// Flattens a model to sorted set names, each with its sorted key names, e.g.
        /// OrderLines(LineNo,OrderId). This keeps assertions independent of declaration order.
        /// </summary>
        static string Sets(IEdmModel m) => string.Join(" ", m.EntityContainer.EntitySets()
            .OrderBy(s => s.Name)
            .Select(s => s.Name + "(" + string.Join(",", s.EntityType().Key().Select(k => k.Name).OrderBy(k => k)) + ")"));

        [Fact]
        public void OData_ModelFromDbContext_SetPerTable_CompositeKeys_SchemaSkipped()
        {
            using var ctx = new P8Context();
            // Both AddDbContext extensions must give the same result for the same context.
            foreach (var model in new[]
            {
                Platform.OData.ODataExtensions.AddDbContext(new ODataModelBuilder(), ctx).GetEdmModel(),
                Platform.Asp.ODataExtensions.AddDbContext(new ODataModelBuilder(), ctx).GetEdmModel()
            })
            {
                // Set names follow table names: Customers and OrderLines come from their DbSets,
                // and Address is reached through Customer.Address under EF's default type-name
                // table. Audit (schema log) and AView (view) get no set.
                Assert.Equal("Address(Id) Customers(Id) OrderLines(LineNo,OrderId)", Sets(model));
                Assert.Contains(model.SchemaElements.OfType<IEdmEntityType>(), t => t.Name == nameof(Audit));
            }
        }

        [Fact]
        public void OData_TypesWithoutTableName_AreSkippedNotFatal()
        {
            // AddDbSet adds only the named set.
            using (var ctx = new P8Context())
                Assert.Equal("Customers(Id)", Sets(Platform.Asp.ODataExtensions.AddDbSet(new ODataModelBuilder(), ctx, "Customers").GetEdmModel()));

            // A model built without conventions leaves AView with no table-name annotation at all.
            var mb = new ModelBuilder(new Microsoft.EntityFrameworkCore.Metadata.Conventions.ConventionSet());
            // With an empty ConventionSet nothing infers keys or table names, so they are set by
            // hand here.
            mb.Entity<AView>().HasKey(a => a.Id);
            mb.Entity<Audit>().ToTable("Audits").HasKey(c => c.Id);
            using var bare = new DbContext(new DbContextOptionsBuilder()
                .UseSqlServer("Server=127.0.0.1,1;Database=p8;User Id=u;Password=p;Encrypt=false").UseModel(mb.FinalizeModel()).Options);
            // All three builders skip AView instead of throwing and keep only Audits.
            Assert.Equal("Audits(Id)", Sets(Platform.OData.ODataExtensions.AddDbContext(new ODataModelBuilder(), bare).GetEdmModel()));
            Assert.Equal("Audits(Id)", Sets(Platform.Asp.ODataExtensions.AddDbContext(new ODataModelBuilder(), bare).GetEdmModel()));
            Assert.Equal("Audits(Id)", Sets(Platform.Asp.ODataExtensions.AddDbSet(new ODataModelBuilder(), bare, "Audits").GetEdmModel()));
        }
    }
}
