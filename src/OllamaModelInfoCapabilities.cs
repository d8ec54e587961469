/*
 * Data shapes for reading a model description from JSON with Newtonsoft: the model's capability
 * list, a string-to-string map of model info, and a details block with family, quantization level
 * and parameter size.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuaraNo.Common.OpenLlm.Ollama
{
    public class OllamaModelInfoCapabilities
    {
        [JsonProperty("capabilities")]
        public List<CapabilityOptions> Capabilities { get; set; }

        [JsonProperty("model_info")]
        public virtual Dictionary<string, string>? ModelInfo { get; set; }

        [JsonProperty("details")]
        public virtual DetailsModel Details { get; set; }

        public class DetailsModel
        {
            [JsonProperty("family")]
            public virtual string? Family { get; set; }

            [JsonProperty("quantization_level")]
            public virtual string? QuantizationLevel { get; set; }

            [JsonProperty("parameter_size")]
            public virtual string? ParameterSize { get; set; }
        }

        /// <summary>
        /// Member names are lowercase, so reading them by name lines up with lowercase capability
        /// text.
        /// </summary>
        public enum CapabilityOptions
        {
            completion,
            tools,
            vision,
            embedding,
            thinking
        }
    }
}
