using Newtonsoft.Json;

namespace Quatefen.SharePoint.Models {
    /// <summary>
    /// Represents a log message
    /// </summary>
    public class LogModel {
        /// <summary>
        /// Creation time of the log message
        /// </summary>
        [JsonProperty(PropertyName = "time", Required = Required.Always)]
        public string strDateTime {
            // Setters are private, so outside code can only fill these values through the
            // constructor. An instance from the empty constructor leaves time, level and message
            // null, and Required.Always makes Json.NET throw when serializing it.
            get; private set;
        }

        /// <summary>
        /// The level of the message
        /// </summary>
        [JsonProperty(PropertyName = "level", Required = Required.Always)]
        public string strLevel { get; private set; }
    
        /// <summary>
        /// The message contains additional info about the log
        /// </summary>
        [JsonProperty(PropertyName = "message", Required = Required.Always)]
        public string strMessage { get; private set; }
    
        /// <summary>
        /// Contains additional data that helps to narrow down problems 
        /// </summary>
        [JsonProperty(PropertyName = "eventProperties", Required = Required.AllowNull)]
        public object objEventProperties { get; private set; }
    
        /// <summary>
        /// If the log happened under an exception this can be the representation of it 
        /// </summary>
        [JsonProperty(PropertyName = "exception", Required = Required.Default)]
        public string strException { get; private set; }
        
        /// <summary>
        /// Empty constructor for the log object
        /// </summary>
        public LogModel() {
        }
        
        /// <summary>
        /// A constructor for the log object
        /// </summary>
        /// <param name="strDateTime">Creation time of the log message</param>
        /// <param name="strLevel">The level of the message</param>
        /// <param name="strMessage">The message contains additional info about the log</param>
        /// <param name="objEventProperties">Contains additional data that helps to narrow down problems</param>
        /// <param name="strException">If the log happened under an exception this can be the representation of it</param>
        public LogModel(string strDateTime, string strLevel, string strMessage = "", object objEventProperties = null, string strException = "") {
            // Time and level have no defaults and are not checked here; passing null only fails
            // later, at serialization.
            this.strDateTime = strDateTime;
            this.strLevel = strLevel;
            // The default "" counts as present and non-null, so it satisfies Required.Always.
            this.strMessage = strMessage;
            // Null is allowed here; Required.AllowNull still expects the "eventProperties" key,
            // written as null.
            this.objEventProperties = objEventProperties;
            // The default "" writes an empty "exception" field rather than leaving it out.
            this.strException = strException;
        }
    }
}
