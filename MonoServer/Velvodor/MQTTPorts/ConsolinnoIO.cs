using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Velvodor.MQTTPorts
{
    /// <summary>
    /// Class for JSON serialization to consolinno system
    /// </summary>
    public class ConsolinnoIO
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ConsolinnoIO()
        {
        }
        /// <summary>
        /// Time, 2024-06-13
        /// </summary>
        [JsonProperty("time")]
        public DateTime Time { get; set; }
        /// <summary>
        /// Device, 2024-06-13
        /// </summary>
        [JsonProperty("device")]
        public string Device { get; set; }
        /// <summary>
        /// Additional Variables, 2024-06-13
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JToken> Variables { get; set; }
    }
}
