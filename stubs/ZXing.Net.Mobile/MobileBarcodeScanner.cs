// Stands in for ZXing.Net.Mobile's MobileBarcodeScanner (ZXing.Mobile): no camera here, so a scan gives the next text a host queued; none queued means the user cancelled.
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace ZXing.Mobile
{
    /// <summary>Scans a barcode; the scanned text is what the host passed to <see cref="QueueScan"/>.</summary>
    public class MobileBarcodeScanner
    {
        private static readonly ConcurrentQueue<string> _pendingScans = new ConcurrentQueue<string>();

        /// <param name="application">The Android application.</param>
        public static void Initialize(object application)
        {
        }

        /// <summary>Queues the text the next scan reads, as if that barcode were held to the camera.</summary>
        public static void QueueScan(string text)
        {
            _pendingScans.Enqueue(text);
        }

        /// <summary>The next queued barcode, or null (cancelled) when none is queued.</summary>
        public Task<Result> Scan()
        {
            return Task.FromResult(_pendingScans.TryDequeue(out var text)
                ? new Result(text, null, null, BarcodeFormat.CODE_39)
                : null);
        }
    }
}
