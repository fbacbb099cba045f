/*
 * Serves files embedded in the assembly as HTTP responses and offers static helpers that read them
 * as bytes or text. A request path is turned into a manifest resource name by swapping slashes for
 * dots. Each response carries Date and Last-Modified headers and an ETag, all derived from the
 * build timestamp held in an assembly attribute. When no resource matches, the byte reader throws
 * ArgumentNullException, which GetAsync catches to hand the request to Server.ServerNull.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using HeyRed.Mime;
using Tesses.WebServer;
using System.Reflection;
using System.Text;
using System.Globalization;

namespace TYTDLite
{
    [AttributeUsage(AttributeTargets.Assembly)]
    class BuildDateAttribute : Attribute
    {
        public BuildDateAttribute(string value)
        {
            // The value must be exactly fourteen digits in this pattern under the invariant
            // culture, or parsing throws FormatException.
            this.DateTime = DateTime.ParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        public DateTime DateTime { get; }
    }

    /// <summary>
    /// A server base that uses resources as its source
    /// </summary>
    public class AssetProvider : Server
    {
        private static Assembly asm = typeof(AssetProvider).Assembly;
        internal static DateTime GetBuildDate()
        {
            var att = asm.GetCustomAttribute<BuildDateAttribute>();
            if (att == null)
            {
                // Without the attribute, headers and the ETag fall back to DateTime's default
                // value.
                return default;
            }
            return att.DateTime;
        }

        /// <summary>
        /// Create an AssetProvider
        /// </summary>
        public AssetProvider()
        {
        }
        public static Stream OpenRead(string path)
        {
            // For example "/js/app.js" becomes "TYTDLite.Assets.js.app.js"; the call yields null
            // when no resource has that name.
            return asm.GetManifestResourceStream("TYTDLite.Assets" + path.Replace("/", "."));
        }
        /// Get a resource
        public override async Task GetAsync(ServerContext ctx)
        {
            try
            {
                var date = GetBuildDate();
                // Mixing the build date with the path makes the tag differ per file and per build,
                // and Base64 keeps it to header-safe characters.
                var etag = "S_" + Convert.ToBase64String(Encoding.UTF8.GetBytes(date.ToString() + "-" + ctx.UrlPath));
                ctx.WithDate(date).WithLastModified(date);
                ctx.ResponseHeaders.Add("ETag", etag);
                await ctx.SendBytesAsync(await ReadAllBytesAsync(ctx.UrlPath), MimeTypesMap.GetMimeType(ctx.UrlPath));
            }
            catch (ArgumentNullException)
            {
                await Server.ServerNull.GetAsync(ctx);
            }
        }
        /// <summary>
        /// Read a file asynchronously
        /// </summary>
        public static async Task<byte[]> ReadAllBytesAsync(string path)
        {
            using (var s = OpenRead(path))
            {
                if (s == null)
                {
                    // A null stream means the resource is missing, and GetAsync depends on this
                    // exact exception type to fall back.
                    throw new ArgumentNullException(nameof(path));
                }
                MemoryStream ms = new MemoryStream();
                await s.CopyToAsync(ms);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Read all text of a file asynchronously
        /// </summary>
        public static async Task<string> ReadAllTextAsync(string path)
        {
            using (var s = OpenRead(path))
            using (var reader = new StreamReader(s))
            {
                return await reader.ReadToEndAsync();
            }
        }
        /// <summary>
        /// Read all text of a file
        /// </summary>
        public static string ReadAllText(string path)
        {
            using (var s = OpenRead(path))
            using (var reader = new StreamReader(s))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
