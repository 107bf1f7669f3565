using System;

namespace AldaNix
{
    /// <summary>
    /// Root of the JSON configuration file. Each array lists the objects of one kind that the
    /// emulator builds, and each starts empty so that a file leaving a section out yields no
    /// objects of that kind rather than a null array.
    /// </summary>
    public class TesiraConfiguration
    {
        [Newtonsoft.Json.JsonProperty("Levels")]
        public LevelConfig[] Levels { get; set; }
        
        [Newtonsoft.Json.JsonProperty("Routers")]
        public RouterConfig[] Routers { get; set; }

        [Newtonsoft.Json.JsonProperty("SourceSelectors")]
        public SourceSelectorConfig[] SourceSelectors { get; set; }
              
        [Newtonsoft.Json.JsonProperty("LogicStates")]
        public LogicStateConfig[] LogicStates { get; set; }

        /// <summary>
        /// Tesira Configuration Constructor
        /// </summary>
        public TesiraConfiguration()
        {
            // These defaults hold only when the JSON omits the key. An explicit null in the file
            // still overwrites them with null.
            Levels = Array.Empty<LevelConfig>();

            Routers = Array.Empty<RouterConfig>();

            SourceSelectors = Array.Empty<SourceSelectorConfig>();

            LogicStates = Array.Empty<LogicStateConfig>();
        }
    }


    /// <summary>
    /// Describes one level block. A channel beyond the end of Labels falls back to "Chan-N", so
    /// Labels may be shorter than Channels.
    /// </summary>
    public class LevelConfig
    {
        /// <summary>
        /// Gets or sets the number of Channels for this Tesira Level Object.
        /// </summary>
        /// <value>
        /// The number of channels.
        /// </value>
        [Newtonsoft.Json.JsonProperty("Channels")]
        public int Channels { get; set; }

        /// <summary>
        /// Gets or sets the Instance tag for this Tesira Level Object.
        /// </summary>
        /// <value>
        /// The instance tag.
        /// </value>
        [Newtonsoft.Json.JsonProperty("InstanceTag")]
        public string InstanceTag { get; set; }
        /// <summary>
        /// Gets or sets the labels for this Tesira Level Object.
        /// </summary>
        /// <value>
        /// The labels.
        /// </value>
        [Newtonsoft.Json.JsonProperty("Labels")]
        public string[] Labels { get; set; }
    }

    /// <summary>
    /// Describes one router. The inputs are held only as a count, while the outputs become one
    /// RouterOutput each.
    /// </summary>
    public class RouterConfig
    {
        /// <summary>
        /// Gets or sets the Instance tag for this Tesira Router Object.
        /// </summary>
        /// <value>
        /// Router InstanceTag
        /// </value>
        [Newtonsoft.Json.JsonProperty("InstanceTag")]
        public string InstanceTag { get; set; }
        /// <summary>
        /// Gets or sets the number of Router Inputs for this Tesira Router Object.
        /// </summary>
        /// <value>
        /// The Router Inputs to this Router
        /// </value>
        [Newtonsoft.Json.JsonProperty("RouterInputs")]
        public int RouterInputs { get; set; }

        /// <summary>
        /// Gets or sets the number of Router Outputs for this Tesira Router Object.
        /// </summary>
        /// <value>
        /// The Router Outputs of this Router
        /// </value>
        [Newtonsoft.Json.JsonProperty("RouterOutputs")]
        public int RouterOutputs { get; set; }
    }

    /// <summary>
    /// Describes one source selector, as deserialized from the configuration file.
    /// </summary>
    public class SourceSelectorConfig
    {
        /// <summary>
        /// Gets or sets the Instance tag for this Tesira SourceSelector Object.
        /// </summary>
        /// <value>
        /// SourceSelector InstanceTag
        /// </value>
        [Newtonsoft.Json.JsonProperty("InstanceTag")]
        public string InstanceTag { get; set; }
        /// <summary>
        /// Gets or sets the Labels for this Tesira SourceSelector Object.
        /// </summary>
        /// <value>
        /// The labels for this Tesira SourceSelector
        /// </value>
        [Newtonsoft.Json.JsonProperty("Labels")]
        public string[] Labels { get; set; }

        /// <summary>
        /// Gets or sets the Router Inputs.
        /// </summary>
        /// <value>
        /// Tesira Source Selector RouterInputs
        /// </value>
        [Newtonsoft.Json.JsonProperty("RouterInputs")]
        public int RouterInputs { get; set; }
        
    }

    /// <summary>
    /// Describes one logic state block. Labels are matched to channels by position.
    /// </summary>
    public class LogicStateConfig
    {
        /// <summary>
        /// Gets or sets the Instance tag for this Tesira LogicState Object.
        /// </summary>
        /// <value>
        /// LogicState InstanceTag
        /// </value>
        [Newtonsoft.Json.JsonProperty("InstanceTag")]
        public string InstanceTag { get; set; }
        /// <summary>
        /// Gets or sets the Labels for this Tesira LogicState Object Channel States.
        /// </summary>
        /// <value>
        /// The labels for Tesira LogicState States
        /// </value>
        [Newtonsoft.Json.JsonProperty("Labels")]
        public string[] Labels { get; set; }

        /// <summary>
        /// Gets or sets the number of channels for this Tesira LogicState.
        /// </summary>
        /// <value>
        /// Tesira LogicState Channels.
        /// </value>
        [Newtonsoft.Json.JsonProperty("Channels")]
        public int Channels { get; set; }
    }

}
