/*
 * Holds a stored snapshot of a video's metadata and its chosen streams. An implicit conversion
 * builds it from a YoutubeExplode Video, and it can produce a file name for saving the video.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using YoutubeExplode;
using YoutubeExplode.Videos;
using YoutubeExplode.Exceptions;

namespace TYTDLite
{
    public class SavedVideo
    {
        public long Id { get; set; }
        public string VideoId { get; set; } = "";
        public string VideoTitle { get; set; } = "";
        public string ChannelId { get; set; } = "";
        public string ChannelTitle { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> Tags { get; set; } = new List<string>();
        public TimeSpan Duration { get; set; } = TimeSpan.Zero;
        public DateTime UploadDate { get; set; } = DateTime.MinValue;
        public SavedStreamInfo PreMuxed { get; set; } = new SavedStreamInfo();
        public SavedStreamInfo AudioOnly { get; set; } = new SavedStreamInfo();
        public SavedStreamInfo VideoOnly { get; set; } = new SavedStreamInfo();
        public DateTime Expires { get; set; } = DateTime.Now;
        public long Likes { get; set; }
        public long Dislikes { get; set; }
        public long Views { get; set; }

        /// <summary>
        /// Drops every character in the listed set and every control character from the title, then
        /// appends a dash, the video id and the extension. For title "a/b", id "x" and ext "mp4",
        /// the result is "ab-x.mp4". An empty title yields "-x.mp4".
        /// </summary>
        internal string SafeFileName(string ext)
        {
            var title = new StringBuilder();
            foreach(var c in VideoTitle)
            {
                if (!"<>?/\\*|^?\":".Contains(c) && !char.IsControl(c))
                    title.Append(c);
            }
            title.Append("-" + VideoId + "." + ext);
            return title.ToString();
        }

        public static implicit operator SavedVideo(Video video)
        {

            var savedVideo = new SavedVideo()
            {
                VideoId = video.Id,
                VideoTitle = video.Title,
                ChannelId = video.Author.ChannelId,
                ChannelTitle = video.Author.ChannelTitle,
                Description = video.Description,
            };

            // A missing duration is stored as zero, and only the date part of the upload time is
            // kept.
            savedVideo.Duration = video.Duration ?? TimeSpan.Zero;
            savedVideo.UploadDate = video.UploadDate.Date;
            savedVideo.Likes = video.Engagement.LikeCount;
            savedVideo.Dislikes = video.Engagement.DislikeCount;
            savedVideo.Views = video.Engagement.ViewCount;
            // Keywords are appended to the empty Tags list that the property initializer created.
            savedVideo.Tags.AddRange(video.Keywords);


            return savedVideo;
        }
    }
}
