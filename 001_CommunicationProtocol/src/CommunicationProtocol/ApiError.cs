using System.ComponentModel;

namespace TalleZa
{

    /// <summary>
    /// Wrapper for easy error enums 
    /// </summary>
    public enum API_Error
    {
        /// <summary>
        /// No error occurred
        /// </summary>
        [Description("No error occurred")]
        NO_ERROR,
        
        /// <summary>
        /// The TCP stream connection to the Microcontroller is lost
        /// </summary>
        [Description("Lost connection to the hardware")]
        CONNECTION_LOST,

        /// <summary>
        /// The Port to the Microcontroller is closed
        /// </summary>
        [Description("Port is closed")]
        PORT_CLOSED,

        /// <summary>
        /// Not (enough)bytes where sent by the Microcontroller
        /// </summary>
        [Description("No(t enough) bytes where there to be read")]
        NO_BYTES,

        /// <summary>
        /// The JSON is malformed
        /// </summary>
        [Description("JSON object was null")]
        JSON_NULL,

        /// <summary>
        /// The passed command code was not suited for the channel, does not exist or is malformed
        /// </summary>
        [Description("Command was malformed")]
        COMMAND_MALFORMED,

        /// <summary>
        /// The setting is malfromed. e.g. INT16_MIN is a single value and not an array
        /// </summary>
        [Description("Setting malformed")]
        SETTING_MALFORMED,

        /// <summary>
        /// Raised when using the internal JsonParser for given parameters/objects.
        /// Is NOT used when the microcontroller is not sending a correct JSON. Use JSON_NULL or OBJECT NOT FOUND for this
        /// </summary>
        [Description("JSON parsing error")]
        JSON_PARSING,

        /// <summary>
        /// A specific JSON was not found
        /// </summary>
        [Description("Object was null")]
        OBJECT_NULL,

        /// <summary>
        /// Wrong package sent by the microcontroller
        /// </summary>
        [Description("Timed out or wrong data received")]
        BAD_COMMUNICATION,

        /// <summary>
        /// The Microcontroller has not return what the GUI expected 
        /// </summary>
        [Description("The bytes received did not match the expected bytes")]
        WRONG_BYTES,

        /// <summary>
        /// The parameter that has been handed is empty
        /// </summary>
        [Description("The parameter handed to the function was empty")]
        EMPTY_PARAMETER,


        /// <summary>
        /// The parameter that has been handed violates the logical rules
        /// </summary>
        [Description("The parameter violats the logical rules (like negative values where positives need to be)")]
        WRONG_PARAMETER,

        /// <summary>
        /// The request was denied by the electronics e.g. starting the calibration when it is processing an voltage output or not being in a mode where a calibration should not be possible 
        /// </summary>
        [Description("The request was denied by the hardware")]
        REQUEST_DENIED,

        /// <summary>
        /// All other errors that have not been sorted yet (like a null pointer in C#)
        /// </summary>
        [Description("No specific error given")]
        DEFAULT,

        /// <summary>
        /// A check failed for which no error was handed
        /// </summary>
        [Description("A check failed without a specific error")]
        FALLBACK,

        /// <summary>
        /// The connection was closed because it was lost
        /// </summary>
        [Description("The connection was terminated")]
        CONNECTION_WAS_TERMINATED,

        /// <summary>
        /// The hardware did not acknowledge the request
        /// </summary>
        [Description("The acknowledgement of the hardware was malformed")]
        BAD_ACK,
    }
}
