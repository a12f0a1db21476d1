/*
 * Reads a file and a JSON reply that describes a multipart upload, PUTs each listed part's slice
 * of the file to its URL, and prints the part numbers with their returned ETags as JSON. Main
 * unwraps the reply's "data" object into S3InitResponse. UploadPartsAsync then walks Parts in
 * listed order, slicing the file by part number and part size. Each slice is sent through
 * ProgressContent, which writes it in 64 KiB chunks and reports running byte totals.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SocketIOClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PC_RemoteFileService
{
    // Wraps content with progress notifications so large uploads show incremental progress
    internal sealed class ProgressContent : HttpContent
    {
        private readonly byte[] _data;
        private readonly Action<long> _onProgress;
        private const int BufSize = 65536;

        internal ProgressContent(byte[] data, Action<long> onProgress)
        {
            _data = data;
            _onProgress = onProgress;
            // Setting the length here, and returning it from TryComputeLength, lets HttpClient
            // send a fixed Content-Length rather than a chunked body.
            Headers.ContentLength = data.Length;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? ctx)
        {
            int off = 0;
            while (off < _data.Length)
            {
                // For a 150,000-byte slice the writes are 65,536, 65,536 and 18,928 bytes, and the
                // callback sees 65,536, 131,072 and 150,000.
                int n = Math.Min(BufSize, _data.Length - off);
                await stream.WriteAsync(_data, off, n);
                off += n;
                _onProgress(off);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _data.Length;
            return true;
        }
    }
    public class ApiDataWrapper<T>
    {
        [JsonPropertyName("data")]
        public T Data { get; set; } = default!;
    }
    public class S3InitResponse
    {
        [JsonPropertyName("strategy")]
        public string Strategy { get; set; } = string.Empty;

        [JsonPropertyName("upload_id")]
        public string? UploadId { get; set; }

        [JsonPropertyName("file_key")]
        public string FileKey { get; set; } = string.Empty;

        [JsonPropertyName("part_size")]
        public long PartSize { get; set; }

        [JsonPropertyName("parts")]
        public List<S3PartInfo> Parts { get; set; } = new();
    }
    public class S3PartInfo
    {
        [JsonPropertyName("part_number")]
        public int PartNumber { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;
    }
    public class S3CompletedPart
    {
        public int PartNumber { get; set; }
        public string ETag { get; set; } = string.Empty;
    }
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Both the file path and the reply path are required.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: PC_RemoteFileService <file> <reply.json>");
                return;
            }
            var data = File.ReadAllBytes(args[0]);
            var init = JsonSerializer.Deserialize<ApiDataWrapper<S3InitResponse>>(File.ReadAllText(args[1]))!.Data;
            using var http = new HttpClient();
            Console.WriteLine(JsonSerializer.Serialize(await UploadPartsAsync(http, data, init)));
        }

        /// <summary>
        /// PUTs each part's slice of the file to its URL and returns the parts with S3's ETags.
        /// </summary>
        public static async Task<List<S3CompletedPart>> UploadPartsAsync(HttpClient http, byte[] data, S3InitResponse init)
        {
            var completed = new List<S3CompletedPart>();
            foreach (var part in init.Parts)
            {
                // Part numbers start at 1, so with a PartSize of 5,242,880, part 3 starts at byte
                // 10,485,760.
                long offset = (part.PartNumber - 1) * init.PartSize;
                // Take stops at the end of the data, so the last part can be shorter than
                // PartSize.
                var slice = data.Skip((int)offset).Take((int)init.PartSize).ToArray();
                // Adding offset turns the slice-relative count into a position within the whole
                // file.
                var content = new ProgressContent(slice, done => Console.WriteLine($"{offset + done}/{data.Length}"));
                using var response = await http.PutAsync(part.Url, content);
                // A failed status throws here, so any later parts are not sent and no list is
                // returned.
                response.EnsureSuccessStatusCode();
                // If the response has no ETag header, an empty string is recorded for that part.
                completed.Add(new S3CompletedPart { PartNumber = part.PartNumber, ETag = response.Headers.ETag?.ToString() ?? string.Empty });
            }
            return completed;
        }
    }
}
