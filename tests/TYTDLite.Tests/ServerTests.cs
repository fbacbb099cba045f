using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TYTDLite.Tests
{
    public class ServerTests
    {
        static readonly HttpClient http = new HttpClient();
        static readonly string dir = Directory.CreateTempSubdirectory().FullName, url;

        // Starts YouTube's stand-in, and the program's server pointed at it in a temporary folder.
        static ServerTests()
        {
            // Each port comes from FreePort, so runs don't collide on a fixed port.
            int youtube = FreePort(), port = FreePort();
            var script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/youtube/youtube.py");
            var standIn = Process.Start("python3", new[] { script, youtube.ToString() });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => standIn.Kill();
            Environment.SetEnvironmentVariable("YOUTUBE_URL", "http://127.0.0.1:" + youtube);
            // The server stores its database and downloads in the current directory, so this
            // points them at the temporary folder.
            Environment.CurrentDirectory = dir;
            // MainFunc blocks while listening, so it runs on a pool thread.
            Task.Run(() => TYTDLiteServer.MainFunc(new[] { port.ToString() }));
            url = "http://127.0.0.1:" + port;
            // Waits at most 100 times 100 ms, 10 seconds, until both servers answer; Answers
            // counts any response, 404 included, as up.
            for (int i = 0; i < 100 && !(Answers(url + "/api/jobs") && Answers("http://127.0.0.1:" + youtube)); i++)
                Thread.Sleep(100);
        }

        static int FreePort()
        {
            // Port 0 makes the OS pick an unused port, which is read back from the endpoint before
            // the listener stops.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static bool Answers(string address)
        {
            // A refused connection throws and gives false.
            try { return http.GetAsync(address).Result != null; } catch { return false; }
        }

        static async Task<JArray> Get(string path) => JArray.Parse(await http.GetStringAsync(url + path));

        static async Task Download(string query)
        {
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(url + "/api/download?" + query)).StatusCode);
            // Gives up after 100 polls of 100 ms without failing; the assertions that follow then
            // show whether the job finished.
            for (int i = 0; i < 100 && (await Get("/api/jobs")).Count > 0; i++)
                await Task.Delay(100);
        }

        [Fact]
        public async Task ServesPageAndAssets()
        {
            var page = await http.GetAsync(url + "/");
            Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
            Assert.Contains("/api/download", await page.Content.ReadAsStringAsync());
            var asset = await http.GetAsync(url + "/index.html");
            var etag = asset.Headers.NonValidated["ETag"].ToString();
            Assert.StartsWith("S_", etag);
            // The ETag is S_ followed by Base64 text whose decoded form ends with the asset path.
            Assert.EndsWith("-/index.html", Encoding.UTF8.GetString(Convert.FromBase64String(etag.Substring(2))));
            Assert.InRange(asset.Content.Headers.LastModified.Value, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url + "/missing.css")).StatusCode);
        }

        [Fact]
        public async Task DownloadsAndReusesTheRecord()
        {
            // Passing a full watch URL checks that the id is parsed out of it.
            await Download("v=https://www.youtube.com/watch?v=Ab12Cd34Ef5&type=AudioOnly");
            var video = (await Get("/api/videos")).Single(v => (string)v["VideoId"] == "Ab12Cd34Ef5");
            Assert.Equal("Cats: A/B test?", video["VideoTitle"]);
            Assert.Equal("Stand-in Channel", video["ChannelTitle"]);
            Assert.Equal(new[] { "cats", "test" }, video["Tags"].ToObject<string[]>());
            Assert.Equal("00:02:05", video["Duration"]);
            // The saved file must match, byte for byte, what the stream URL stored in the record
            // serves.
            Assert.Equal(await http.GetByteArrayAsync((string)video["AudioOnly"]["Url"]),
                File.ReadAllBytes(Path.Combine(dir, "AudioOnly", "Cats AB test-Ab12Cd34Ef5.mp4")));

            await Download("v=Ab12Cd34Ef5&type=PreMuxed");
            Assert.True(File.Exists(Path.Combine(dir, "PreMuxed", "Cats AB test-Ab12Cd34Ef5.mp4")));
            // The second download reused or refreshed the same record, so there is still one per
            // video.
            Assert.Single(await Get("/api/videos"), v => (string)v["VideoId"] == "Ab12Cd34Ef5");
        }

        [Fact]
        public async Task RefusesBadRequestsAndUnknownVideos()
        {
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(url + "/api/download?v=")).StatusCode);
            // A valid id with an unknown type is refused before any job is made, as the empty jobs
            // list confirms.
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(url + "/api/download?v=Zy98Xw76Vu5&type=Any")).StatusCode);
            Assert.Empty(await Get("/api/jobs"));

            await Download("v=Unknown0000");
            Assert.Empty(Directory.GetFiles(dir, "*Unknown0000*", SearchOption.AllDirectories));
            Assert.DoesNotContain(await Get("/api/videos"), v => (string)v["VideoId"] == "Unknown0000");
        }

        [Fact]
        public async Task FailingJobKeepsItsExceptionAndLeavesTheList()
        {
            var jobs = new List<Job>();
            // A Job used directly, with its own list and semaphore, and a task that throws at
            // once.
            var job = new Job { Slim = new SemaphoreSlim(1), JobTask = p => throw new InvalidOperationException() };
            jobs.Add(job);
            job.Run(jobs);
            // Polls up to 100 times, 10 ms apart, for Done.
            for (int i = 0; i < 100 && !job.Done; i++)
                await Task.Delay(10);
            Assert.IsType<InvalidOperationException>(job.CurrentException);
            // The failed job has removed itself from the list it was run with.
            Assert.Empty(jobs);
        }
    }
}
