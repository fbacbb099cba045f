/*
 * Runs a work delegate in the background, forwards its progress to Update, and removes itself from
 * a shared job list when the work ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using YoutubeExplode;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;
using Humanizer;

namespace TYTDLite
{
    public class Job
    {
        /// <summary>
        /// Guards the job list passed to Run, so it must be set before Run is called.
        /// </summary>
        public SemaphoreSlim Slim { get; set; }
        public Exception CurrentException { get; set; }
        public void Run(List<Job> jobs)
        {

            // The work starts on the thread pool and Wait(0) returns at once, so Run never blocks
            // its caller.
            Task.Run(async () =>
            {
                try
                {
                    await JobTask(new Progress<double>(e =>
                    {
                        Update?.Invoke(e);
                    }));
                }
                catch (Exception e)
                {
                    // A failure is kept here for later inspection instead of being rethrown, and
                    // execution continues to the removal below.
                    CurrentException = e;
                    await Slim.WaitAsync();
                    jobs.Remove(this);
                    Slim.Release();
                }
                await Slim.WaitAsync();
                jobs.Remove(this);
                Slim.Release();
                this.Done = true;
            }).Wait(0);
        }
        public Func<IProgress<double>, Task> JobTask { get; set; }
        public event Action<double> Update;
        public bool Done { get; set; }
        public string JobType { get; set; }
        public string Id { get; set; }
    }
}
