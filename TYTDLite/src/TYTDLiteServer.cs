/*
 * Serves a small web app that downloads YouTube streams in the background and keeps a record of
 * each video in a LiteDB file. GetAsync routes requests. /api/download checks the query, queues a
 * Job whose task is DownloadVideoAsync, and answers at once. /api/jobs reports the job list with
 * its progress, and /api/videos reports the stored records. DownloadVideoAsync refreshes a video's
 * record from YouTube when it is missing or past its expiry, then saves the chosen stream under a
 * folder named after its type. The job list is guarded by slim, and the record lookup by records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LiteDB;
using Newtonsoft.Json;
using Tesses.WebServer;
using YoutubeExplode;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;

namespace TYTDLite
{
    /// <summary>
    /// The server: the page, the download jobs and the saved videos
    /// </summary>
    public class TYTDLiteServer : AssetProvider
    {
        /// <summary>
        /// The only accepted values of the type query parameter; each also names the download
        /// subfolder and the SavedVideo stream property that is picked.
        /// </summary>
        private static readonly string[] types = { "PreMuxed", "AudioOnly", "VideoOnly" };
        /// <summary>
        /// Base folder holding tytdlite.db and the PreMuxed, AudioOnly and VideoOnly download
        /// folders.
        /// </summary>
        private string dir;
        private ILiteCollection<SavedVideo> videos;
        private YoutubeClient youtube;
        private List<Job> jobs = new List<Job>();
        /// <summary>
        /// Both are used as locks with a count of one: slim guards jobs and is also given to every
        /// Job, while records guards the read and refresh of saved videos.
        /// </summary>
        private SemaphoreSlim slim = new SemaphoreSlim(1), records = new SemaphoreSlim(1);
        /// <summary>
        /// Latest progress reported by each job; a job with no report yet shows as 0 in /api/jobs.
        /// </summary>
        private ConcurrentDictionary<Job, double> progress = new ConcurrentDictionary<Job, double>();

        public TYTDLiteServer(string dir, YoutubeClient youtube)
        {
            this.dir = dir;
            this.youtube = youtube;
            videos = new LiteDatabase(Path.Combine(dir, "tytdlite.db")).GetCollection<SavedVideo>("videos");
            // VideoId is the field DownloadVideoAsync searches by.
            videos.EnsureIndex(e => e.VideoId);
        }

        public static void MainFunc(string[] args)
        {
            // The first argument is the port, parsed with int.Parse, so a non-number throws;
            // without an argument the port is 3252.
            int port = args.Length > 0 ? int.Parse(args[0]) : 3252;
            var url = Environment.GetEnvironmentVariable("YOUTUBE_URL");
            var http = url == null ? new HttpClient() : new HttpClient(new YouTubeRedirect(url));
            var server = new TYTDLiteServer(Environment.CurrentDirectory, new YoutubeClient(http));
            Console.WriteLine("Listening on http://localhost:" + port + "/");
            // Wait blocks the caller for as long as the server listens.
            server.ListenAsync(port).Wait();
        }

        public override async Task GetAsync(ServerContext ctx)
        {
            switch (ctx.UrlPath)
            {
                case "/":
                    await ctx.SendTextAsync(await ReadAllTextAsync("/index.html"), "text/html");
                    break;
                case "/api/download":
                    await DownloadAsync(ctx);
                    break;
                case "/api/jobs":
                    await slim.WaitAsync();
                    // ToList copies the list while slim is held, so a job added or removed
                    // meanwhile can't change the enumeration.
                    var list = jobs.Select(e => new { e.Id, e.JobType, Progress = progress.TryGetValue(e, out var p) ? p : 0 }).ToList();
                    slim.Release();
                    await ctx.SendTextAsync(JsonConvert.SerializeObject(list), "application/json");
                    break;
                case "/api/videos":
                    await ctx.SendTextAsync(JsonConvert.SerializeObject(videos.FindAll()), "application/json");
                    break;
                default:
                    await base.GetAsync(ctx);
                    break;
            }
        }

        private async Task DownloadAsync(ServerContext ctx)
        {
            // TryParse accepts either a bare id or a watch URL and gives null when neither parses,
            // so v=Ab12Cd34Ef5 and the full youtube.com URL name the same video.
            var id = VideoId.TryParse(ctx.QueryParams["v"]);
            var type = ctx.QueryParams["type"] ?? "PreMuxed";
            if (id == null || !types.Contains(type))
            {
                await ctx.SendTextAsync("Bad video id or type", "text/plain", 400);
                return;
            }
            var job = new Job { Id = id.Value, JobType = type, Slim = slim };
            job.JobTask = p => DownloadVideoAsync(id.Value, type, p);
            job.Update += e => progress[job] = e;
            await slim.WaitAsync();
            jobs.Add(job);
            slim.Release();
            // The job runs on its own; the reply below is sent without waiting for the download,
            // and callers poll /api/jobs to see it finish.
            job.Run(jobs);
            await ctx.SendTextAsync("Downloading " + id.Value + " as " + type);
        }

        private async Task DownloadVideoAsync(VideoId id, string type, IProgress<double> progress)
        {
            // Jobs of one video share its record.
            await records.WaitAsync();
            SavedVideo video;
            try
            {
                video = videos.FindOne(e => e.VideoId == id.Value);
                if (video == null || video.Expires < DateTime.Now)
                {
                    var old = video;
                    // An unknown video makes this throw: the stored record stays as it was, the
                    // finally block still frees records, and the job fails with no file written.
                    video = await youtube.Videos.GetAsync(id);
                    // Keeping the stored Id makes Upsert replace the old record rather than add a
                    // second one; 0 lets LiteDB assign a new Id.
                    video.Id = old == null ? 0 : old.Id;
                    var manifest = await youtube.Videos.Streams.GetManifestAsync(id);
                    SetStream(video.PreMuxed, manifest.GetMuxedStreams().TryGetWithHighestVideoQuality());
                    SetStream(video.AudioOnly, manifest.GetAudioOnlyStreams().TryGetWithHighestBitrate());
                    SetStream(video.VideoOnly, manifest.GetVideoOnlyStreams().TryGetWithHighestVideoQuality());
                    // The refreshed record, stream URLs included, is reused until six hours from
                    // now.
                    video.Expires = DateTime.Now.AddHours(6);
                    videos.Upsert(video);
                }
            }
            finally
            {
                records.Release();
            }
            // Past this point records is free, so several jobs can download at once; DownloadAsync
            // already checked the type, so the last branch means PreMuxed.
            var info = type == "AudioOnly" ? video.AudioOnly : type == "VideoOnly" ? video.VideoOnly : video.PreMuxed;
            var folder = Path.Combine(dir, type);
            Directory.CreateDirectory(folder);
            // Example: title "Cats: A/B test?", id Ab12Cd34Ef5, type AudioOnly and an mp4 stream
            // give dir/AudioOnly/Cats AB test-Ab12Cd34Ef5.mp4, as the tests expect.
            await youtube.Videos.Streams.DownloadAsync(info.Stream, Path.Combine(folder, video.SafeFileName(info.Container)), progress);
        }

        private static void SetStream(SavedStreamInfo info, IStreamInfo stream)
        {
            // A kind that the video lacks stays empty.
            if (stream != null)
                info.Stream = stream;
        }

        /// <summary>
        /// Sends requests for https://www.youtube.com to the address in YOUTUBE_URL
        /// </summary>
        private class YouTubeRedirect : DelegatingHandler
        {
            private string url;
            public YouTubeRedirect(string url) : base(new HttpClientHandler()) => this.url = url.TrimEnd('/');
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.RequestUri = new Uri(request.RequestUri.ToString().Replace("https://www.youtube.com", url));
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
