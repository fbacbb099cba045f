/*
 * Holds the parts of a stream's metadata that can be persisted as plain fields: URL, container
 * name, size in bytes and bitrate. It exposes them again as an IStreamInfo through a private
 * adapter. Setting Stream copies the four values in, and reading it builds a new view over this
 * object.
 */
using YoutubeExplode;
using YoutubeExplode.Exceptions;
using MimeTypes;
using LiteDB;
using YoutubeExplode.Videos;
using Newtonsoft.Json;
using YoutubeExplode.Videos.Streams;

namespace TYTDLite
{
    public class SavedStreamInfo
    {


        /// <summary>
        /// LiteDB and JSON serialization both skip this property, so only the four flat properties
        /// below are stored. Each get returns a fresh SSI that reads this object's current values.
        /// </summary>
        [BsonIgnore]
        [JsonIgnore]
        public IStreamInfo Stream
        {
            get
            {
                return new SSI(this);
            }
            set
            {
                Url = value.Url;
                Container = value.Container.Name;
                Size = value.Size.Bytes;
                Bitrate = value.Bitrate.BitsPerSecond;
            }
        }
        public long Size { get; set; } = 0;
        public long Bitrate { get; set; } = 0;
        public string Container { get; set; } = "";
        public string Url { get; set; } = "";



        /// <summary>
        /// Read-only adapter that rebuilds the Container, FileSize and Bitrate values from the
        /// stored fields on every access.
        /// </summary>
        private class SSI : IStreamInfo
        {
            SavedStreamInfo info;
            public SSI(SavedStreamInfo info)
            {
                this.info = info;
            }
            public string Url
            {
                get
                {
                    return info.Url;
                }
            }

            public Container Container
            {
                get
                {
                    return new Container(info.Container);
                }
            }

            public FileSize Size
            {
                get
                {
                    return new FileSize(info.Size);
                }
            }

            public Bitrate Bitrate
            {
                get
                {
                    return new Bitrate(info.Bitrate);
                }
            }
        }
    }
}
