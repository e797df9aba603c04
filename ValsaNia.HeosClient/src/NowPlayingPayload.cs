/*
 * Data shapes for now-playing and queue-item JSON, mapped from snake_case keys by System.Text.Json
 * attributes. Properties whose keys are absent keep their defaults: null for strings and nullable
 * numbers.
 */
using System;
using System.Text.Json.Serialization;

namespace ValsaNia.HeosClient
{
    internal class NowPlayingPayload
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("song")]
        public string Song { get; set; }
        [JsonPropertyName("album")]
        public string Album { get; set; }
        [JsonPropertyName("artist")]
        public string Artist { get; set; }
        [JsonPropertyName("image_url")]
        public string ImageUrl { get; set; }
        [JsonPropertyName("mid")]
        public string Mid { get; set; }
        /// <summary>
        /// Nullable here, so a missing "qid" reads as null, whereas QueueItemPayload's non-nullable
        /// Qid would read 0.
        /// </summary>
        [JsonPropertyName("qid")]
        public int? Qid { get; set; }
        /// <summary>
        /// A long, so values beyond the int range still deserialize.
        /// </summary>
        [JsonPropertyName("sid")]
        public long? Sid { get; set; }
        [JsonPropertyName("station")]
        public string Station { get; set; }
    }
    internal class QueueItemPayload
    {
        /// <summary>
        /// Non-nullable, so an absent key leaves 0, which cannot be told apart from a real 0.
        /// </summary>
        [JsonPropertyName("qid")]
        public int Qid { get; set; }
        [JsonPropertyName("song")]
        public string Song { get; set; }
        [JsonPropertyName("album")]
        public string Album { get; set; }
        [JsonPropertyName("artist")]
        public string Artist { get; set; }
        [JsonPropertyName("image_url")]
        public string ImageUrl { get; set; }
        [JsonPropertyName("mid")]
        public string Mid { get; set; }
    }
}
