/*
 * Downloads update files through a custom HTTP client and reports received bytes, a smoothed rate
 * and the remaining time. The observer is fetched through a delegate at every report, so one
 * assigned after construction still receives updates, and a null observer skips the report.
 * Reports go out once at the start, then whenever at least half a second has passed or the last
 * expected byte has arrived, and once at the end with zero seconds left.
 */
using System.Diagnostics;
using System.Net.Http;
using Telvinia.Core;
using Velopack.Sources;

namespace Telvinia.Desktop;

public sealed record UpdateTransfer(
 long ReceivedBytes,
 long? TotalBytes,
 double BytesPerSecond,
 double? RemainingSeconds);

public class MeasuredUpdateDownloader : HttpClientFileDownloader {
 private System.Func<Action<UpdateTransfer>?> observerSource;
 public MeasuredUpdateDownloader(System.Func<Action<UpdateTransfer>?> observer) {
 observerSource = observer;
 }
 protected override HttpClient CreateHttpClient(IDictionary<string, string>? headers, double timeout) {
 var handler = ServerHttp.CreateHandler(false, true);
 handler.MaxAutomaticRedirections = 10;
 handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip |
  System.Net.DecompressionMethods.Deflate;
 // The timeout argument is taken as minutes.
 var client = new HttpClient(handler) {
  Timeout = TimeSpan.FromMinutes(timeout),
 };
 client.DefaultRequestHeaders.UserAgent.Add(UserAgent);
 foreach (var item in headers ?? new Dictionary<string, string>())
  client.DefaultRequestHeaders.Add(item.Key, item.Value);
 return client;
 }
 protected override async Task DownloadToStreamInternal(
  HttpClient client, string uri, Stream destination,
  Action<int>? progress = null, CancellationToken cancelToken = default) {
 using var response = await client.GetAsync(
  uri, HttpCompletionOption.ResponseHeadersRead, cancelToken);
 response.EnsureSuccessStatusCode();
 var total = response.Content.Headers.ContentLength;
 await using var input = await response.Content.ReadAsStreamAsync(cancelToken);
 var buffer = new byte[64*1024];
 long received=0, previousBytes=0; var clock=Stopwatch.StartNew();
 double previousTime=0, rate=0;
 observerSource()?.Invoke(new UpdateTransfer(0,total,0,null));
 while(true){
 var count=await input.ReadAsync(buffer,cancelToken); if(count==0) break;
 await destination.WriteAsync(buffer.AsMemory(0,count),cancelToken); received+=count;
 var now=clock.Elapsed.TotalSeconds;
 if(now-previousTime>=.5 || received==total){
  // Math.Max keeps the divisor at 0.001 s or more, so two reads at the same instant cannot divide
  // by zero.
  var instant=(received-previousBytes)/Math.Max(.001,now-previousTime);
  // The first sample sets the rate; after that, 70% of the old rate is kept. For example, old 1000
  // B/s with an instant rate of 2000 B/s gives 1300 B/s.
  rate=rate==0?instant:.7*rate+.3*instant; previousBytes=received;previousTime=now;
  // Remaining seconds are null when the length is unknown or the rate is not positive; 13000 bytes
  // left at 1300 B/s gives 10 s.
  observerSource()?.Invoke(new UpdateTransfer(received,total,rate,total is null||rate<=0?null:Math.Max(0,total.Value-received)/rate));
  // A percentage is sent only when the length is known and positive.
  if(total>0) progress?.Invoke((int)Math.Clamp(received*100d/total.Value,0,100));
 }
 }
 observerSource()?.Invoke(new UpdateTransfer(received,total,rate,0));
 progress?.Invoke(100);
 }
}
