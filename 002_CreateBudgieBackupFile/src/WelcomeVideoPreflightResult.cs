/*
 * Holds the immutable outcome of a welcome-video preflight check, built only through the Ok and
 * Fail factories. Ok records the HTTP status, content details and a throughput sample. Fail keeps
 * whatever HTTP details are known, leaves the throughput fields null and sets IsFastEnough to
 * false. ToString renders the result as a single log line.
 */
using System;
using System.Net;

namespace CreateBudgieBackupFile
{
    public sealed class WelcomeVideoPreflightResult
    {
        public bool Success { get; }

        public string Reason { get; }

        public HttpStatusCode? StatusCode { get; }

        public string ContentType { get; }

        public long? ContentLength { get; }

        public bool IsFastEnough { get; }

        public double? ThroughputBytesPerSecond { get; }

        public long? ThroughputSampledBytes { get; }

        public TimeSpan? ThroughputElapsed { get; }

        /// <summary>
        /// The constructor is private so that only the two factories can pair Success with the
        /// throughput fields, keeping them consistent.
        /// </summary>
        private WelcomeVideoPreflightResult(bool success, string reason, HttpStatusCode? statusCode, string contentType, long? contentLength, bool isFastEnough, double? throughputBytesPerSecond, long? throughputSampledBytes, TimeSpan? throughputElapsed)
        {
            Success = success;
            Reason = reason;
            StatusCode = statusCode;
            ContentType = contentType;
            ContentLength = contentLength;
            IsFastEnough = isFastEnough;
            ThroughputBytesPerSecond = throughputBytesPerSecond;
            ThroughputSampledBytes = throughputSampledBytes;
            ThroughputElapsed = throughputElapsed;
        }

        /// <summary>
        /// Reason is fixed to "OK" here. ContentLength may still be null when the length was not
        /// known.
        /// </summary>
        public static WelcomeVideoPreflightResult Ok(HttpStatusCode statusCode, string contentType, long? contentLength, bool isFastEnough, double throughputBytesPerSecond, long throughputSampledBytes, TimeSpan throughputElapsed)
        {
            return new WelcomeVideoPreflightResult(success: true, reason: "OK", statusCode: statusCode, contentType: contentType, contentLength: contentLength, isFastEnough: isFastEnough, throughputBytesPerSecond: throughputBytesPerSecond, throughputSampledBytes: throughputSampledBytes, throughputElapsed: throughputElapsed);
        }

        /// <summary>
        /// Every field except the reason is optional, so a failure with no HTTP response still
        /// produces a valid result.
        /// </summary>
        public static WelcomeVideoPreflightResult Fail(string reason, HttpStatusCode? statusCode = null, string contentType = null, long? contentLength = null)
        {
            return new WelcomeVideoPreflightResult(success: false, reason: reason, statusCode: statusCode, contentType: contentType, contentLength: contentLength, isFastEnough: false, throughputBytesPerSecond: null, throughputSampledBytes: null, throughputElapsed: null);
        }

        public override string ToString()
        {
            // Fail("timeout") alone renders as "FAIL - timeout". A 404 status appends " - status
            // 404 (NotFound)". The throughput part appears only on success, with rate and
            // milliseconds rounded to whole numbers.
            return $"{(Success ? "OK" : "FAIL")} - {Reason}"
                + (StatusCode.HasValue ? $" - status {(int)StatusCode.Value} ({StatusCode})" : "")
                + (ContentType != null ? $" - content-type '{ContentType}'" : "")
                + (ContentLength.HasValue ? $" - length {ContentLength} bytes" : "")
                + (Success ? $" - throughput {ThroughputBytesPerSecond:0} B/s over {ThroughputSampledBytes} bytes in {ThroughputElapsed?.TotalMilliseconds:0} ms ({(IsFastEnough ? "fast enough" : "too slow")})" : "");
        }
    }
}
