// Stand-in for the MetaBrainz.MusicBrainz, MetaBrainz.MusicBrainz.DiscId and
// MetaBrainz.MusicBrainz.CoverArt NuGet packages, written from JalnoVan.Linux's call sites.
// The CD drive is a folder of WAV files (env BASS_STUB_CD_DIR); the web services are reached
// over plain HTTP at MUSICBRAINZ_URL (default https://musicbrainz.org) and COVERART_URL
// (default https://coverartarchive.org).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MetaBrainz.MusicBrainz.Interfaces;
using MetaBrainz.MusicBrainz.Interfaces.Entities;

namespace MetaBrainz.MusicBrainz.DiscId
{
    public enum DiscReadFeature { TableOfContents = 1 }

    /// <summary>The table of contents of the stand-in disc: a folder whose *.wav files, in
    /// ordinal name order, are the tracks, laid out contiguously from sector 150.</summary>
    public sealed class TableOfContents
    {
        /// <summary>
        /// This stub returns the BASS_STUB_CD_DIR environment variable, null when unset, instead of
        /// a CD device name as in the real library.
        /// </summary>
        public static string DefaultDevice => Environment.GetEnvironmentVariable("BASS_STUB_CD_DIR");
        /// <summary>
        /// Fixed to TableOfContents here, whereas the real library reports the read features the
        /// platform supports.
        /// </summary>
        public static DiscReadFeature AvailableFeatures => DiscReadFeature.TableOfContents;

        public string DiscId { get; private set; }

        /// <summary>
        /// Reads a folder of WAV files, not a CD drive, and ignores features; the real method reads
        /// the disc in the named device.
        /// </summary>
        public static TableOfContents ReadDisc(string device, DiscReadFeature features)
        {
            string dir = string.IsNullOrEmpty(device) ? DefaultDevice : device;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new Exception("No CD drive: BASS_STUB_CD_DIR does not name a folder.");
            var files = Directory.GetFiles(dir, "*.wav").OrderBy(Path.GetFileName, StringComparer.Ordinal).ToArray();
            if (files.Length == 0 || files.Length > 99)
                throw new Exception($"No disc: {dir} holds {files.Length} .wav files (1 to 99 needed).");
            var offsets = new int[100];
            int sector = 150;
            for (int i = 0; i < files.Length; i++)
            {
                offsets[i + 1] = sector;
                sector += (int)((DataSize(files[i]) + 2351) / 2352);
            }
            offsets[0] = sector; // lead-out
            var text = new StringBuilder($"{1:X2}{files.Length:X2}");
            foreach (int o in offsets)
                text.Append(o.ToString("X8"));
            string id = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(text.ToString())))
                .Replace('+', '.').Replace('/', '_').Replace('=', '-');
            return new TableOfContents { DiscId = id };
        }

        // Size of the WAV file's "data" chunk.
        private static long DataSize(string path)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new Exception($"{path} is not a WAV file.");
            r.ReadBytes(8); // size, "WAVE"
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string chunk = Encoding.ASCII.GetString(r.ReadBytes(4));
                uint size = r.ReadUInt32();
                if (chunk == "data") return size;
                r.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
            }
            throw new Exception($"{path} has no data chunk.");
        }
    }
}

namespace MetaBrainz.MusicBrainz.Interfaces.Entities
{
    public interface ICoverArtArchive { bool Artwork { get; } bool Front { get; } bool Back { get; } }
    public interface IRelease { Guid Id { get; } ICoverArtArchive CoverArtArchive { get; } }
    public interface IDisc { IReadOnlyList<IRelease> Releases { get; } }
}

namespace MetaBrainz.MusicBrainz.Interfaces
{
    /// <summary>A disc id lookup gives the disc (with its releases) when the id is known, or else
    /// a bare release list.</summary>
    public sealed class DiscIdLookupResult
    {
        public IDisc Disc { get; internal set; }
        public IReadOnlyList<IRelease> Releases { get; internal set; }
    }
}

namespace MetaBrainz.MusicBrainz
{
    public sealed class Query
    {
        /// <summary>GET {MUSICBRAINZ_URL}/ws/2/discid/{id} with Accept: application/json.</summary>
        public DiscIdLookupResult LookupDiscId(string discid)
        {
            string url = Web.Base("MUSICBRAINZ_URL", "https://musicbrainz.org") + "/ws/2/discid/" + Uri.EscapeDataString(discid);
            using var doc = JsonDocument.Parse(Web.Get(url, "application/json"));
            var root = doc.RootElement;
            var releases = root.TryGetProperty("releases", out var list)
                ? list.EnumerateArray().Select(ParseRelease).ToList() : new List<IRelease>();
            if (root.TryGetProperty("id", out _))
                return new DiscIdLookupResult { Disc = new Disc(releases) };
            return new DiscIdLookupResult { Releases = releases };
        }

        private static IRelease ParseRelease(JsonElement e)
        {
            Caa caa = null;
            if (e.TryGetProperty("cover-art-archive", out var c) && c.ValueKind == JsonValueKind.Object)
                caa = new Caa(Flag(c, "artwork"), Flag(c, "front"), Flag(c, "back"));
            return new Release(e.GetProperty("id").GetGuid(), caa);
        }

        private static bool Flag(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        private sealed record Caa(bool Artwork, bool Front, bool Back) : ICoverArtArchive;
        private sealed record Release(Guid Id, ICoverArtArchive CoverArtArchive) : IRelease;
        private sealed record Disc(IReadOnlyList<IRelease> Releases) : IDisc;
    }

    internal static class Web
    {
        private static readonly HttpClient Client = new HttpClient();

        public static string Base(string env, string fallback)
        {
            string url = Environment.GetEnvironmentVariable(env);
            return (string.IsNullOrEmpty(url) ? fallback : url).TrimEnd('/');
        }

        /// <summary>Synchronous GET, following redirects; throws unless the answer is 2xx.</summary>
        public static byte[] Get(string url, string accept)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (accept != null) request.Headers.Accept.ParseAdd(accept);
            var product = CoverArt.CoverArt.DefaultProductInfo;
            if (product != null) request.Headers.UserAgent.Add(new ProductInfoHeaderValue(product));
            var contact = CoverArt.CoverArt.DefaultContactInfo;
            if (contact != null) request.Headers.UserAgent.Add(new ProductInfoHeaderValue("(" + contact + ")"));
            using var response = Client.Send(request);
            response.EnsureSuccessStatusCode();
            using var body = new MemoryStream();
            response.Content.ReadAsStream().CopyTo(body);
            return body.ToArray();
        }
    }
}

namespace MetaBrainz.MusicBrainz.CoverArt
{
    public sealed class CoverArtImage
    {
        public Stream Data { get; internal set; }
    }

    public sealed class CoverArt
    {
        public static Uri DefaultContactInfo { get; set; }
        public static ProductHeaderValue DefaultProductInfo { get; set; }

        public CoverArtImage FetchFront(Guid release) => Fetch(release, "front");
        public CoverArtImage FetchBack(Guid release) => Fetch(release, "back");

        // GET {COVERART_URL}/release/{id}/{front|back}
        private static CoverArtImage Fetch(Guid release, string side)
        {
            string url = MusicBrainz.Web.Base("COVERART_URL", "https://coverartarchive.org") + $"/release/{release:D}/{side}";
            return new CoverArtImage { Data = new MemoryStream(MusicBrainz.Web.Get(url, null)) };
        }
    }
}
