/*
 * Tests the uploader without a network: one test copies progress-reporting content into memory,
 * the other sends part uploads through a handler that answers every PUT with a numbered ETag.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PC_RemoteFileService;
using Xunit;

public class ProgramTests
{
    [Fact]
    public async Task ProgressContentWritesInChunksAndReportsRunningTotals()
    {
        var reports = new List<long>();
        var content = new ProgressContent(new byte[200000], reports.Add);
        var stream = new MemoryStream();
        await content.CopyToAsync(stream);
        // 200000 bytes in 65536-byte chunks gives three full chunks and a last one of 3392, so the
        // final total equals the length.
        Assert.Equal(new long[] { 65536, 131072, 196608, 200000 }, reports);
        Assert.Equal(200000, stream.Length);
        Assert.Equal(200000, content.Headers.ContentLength);
    }

    [Fact]
    public async Task UploadPartsPutsEachSliceToItsUrlAndKeepsItsETag()
    {
        var reply = """{"data":{"part_size":3,"parts":[{"part_number":1,"url":"http://s3/1"},{"part_number":2,"url":"http://s3/2"}]}}""";
        var init = JsonSerializer.Deserialize<ApiDataWrapper<S3InitResponse>>(reply)!.Data;
        var handler = new RecordingHandler();
        // With part_size 3, the five bytes of "hello" become "hel" for part 1 and the leftover
        // "lo" for part 2.
        var parts = await Program.UploadPartsAsync(new HttpClient(handler), Encoding.ASCII.GetBytes("hello"), init);
        Assert.Equal(new[] { "http://s3/1 hel", "http://s3/2 lo" }, handler.Requests);
        Assert.Equal(new[] { "1 \"e1\"", "2 \"e2\"" }, parts.Select(p => $"{p.PartNumber} {p.ETag}"));
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        public List<string> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add($"{request.RequestUri} {await request.Content!.ReadAsStringAsync(cancellationToken)}");
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The count is read after adding, so the first request gets "e1", which ties each ETag
            // to the order the parts were sent.
            response.Headers.ETag = new EntityTagHeaderValue($"\"e{Requests.Count}\"");
            return response;
        }
    }
}
