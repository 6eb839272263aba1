/*
 * Holds one client's connection details, with a request counter that several threads can increase
 * without losing counts.
 */
using System;

namespace zenrelin.McCore
{
    public sealed class McClientInfo
    {
        private long _requestCount;

        /// <summary>Byte totals in and out, added with Interlocked by the session thread.</summary>
        public long TotalIn, TotalOut;

        public int Id { get; set; }

        public string Remote { get; set; }

        public DateTime ConnectedAt { get; set; }

        public DateTime LastActiveAt { get; set; }

        public string FrameType { get; set; }

        public int MaxPoints { get; set; }

        public string State { get; set; }

        public long RequestCount
        {
            get { return System.Threading.Interlocked.Read(ref this._requestCount); }
        }

        /// <summary>
        /// Call on each handled request: it refreshes the activity time, frame type and point
        /// limit, sets State to a fixed text and counts the request atomically.
        /// </summary>
        internal void Touch(string frameType, int maxPoints)
        {
            this.LastActiveAt = DateTime.Now;
            this.FrameType = frameType;
            this.MaxPoints = maxPoints;
            this.State = "已连接";
            System.Threading.Interlocked.Increment(ref this._requestCount);
        }

        public string DurationText
        {
            get
            {
                TimeSpan span = DateTime.Now - this.ConnectedAt;
                // From one hour up, the hours are unpadded and uncapped, e.g. 26h 5m 3s shows
                // 26:05:03; under an hour it shows mm:ss, e.g. 59:07.
                if (span.TotalHours >= 1.0)
                {
                    return ((int)span.TotalHours) + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
                }
                return span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
            }
        }
    }
}
