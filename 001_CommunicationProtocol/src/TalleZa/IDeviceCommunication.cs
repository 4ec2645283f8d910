using System.IO.Ports;

namespace TalleZa
{
    /// <summary>
    /// The reason for closing a port. Program.cs and the tests pass ManualDisconnect when they
    /// close the port on purpose.
    /// </summary>
    public enum DisconnectReason
    {
        ManualDisconnect,
        ConnectionLost
    }

    /// <summary>
    /// The values are explicit, so casting a member to int gives its channel number (Channel3 gives
    /// 3). Renumbering them changes every such cast.
    /// </summary>
    public enum ElectronicsChannel
    {
        /// <summary>
        /// Single is 0, so default(ElectronicsChannel) and an uninitialised field are both Single.
        /// It is also the default argument of the per-channel members here, except SetSettings,
        /// which has no default and must be given a channel.
        /// </summary>
        Single = 0,
        Channel1 = 1,
        Channel2 = 2,
        Channel3 = 3,
        Channel4 = 4,
    }


    /// <summary>
    /// The attribute carries only a message and no error flag, so each use of this interface gives
    /// a compiler warning, not an error.
    /// </summary>
    [Obsolete("Depreacted - In the process of replacement with the Communication and Transport Protocols")]
    internal interface IDeviceCommunication
    {

        /// <summary>
        /// Tries to open a port
        /// </summary>
        public bool OpenPort(out API_Error error);



        /// <summary>
        /// Closes the port
        /// </summary>
        public bool ClosePort(out API_Error error);

        /// <summary>
        /// Reads the given number of bytes from the Serial Port
        /// </summary>
        /// <param name="bytesToRead">Number of bytes to read from the serial port</param>
        /// <returns>Byte[] of the received data</returns>
        public byte[] ReadNBytes(int bytesToRead, out API_Error error);

        /// <summary>
        /// Starts a worker process that will run a API. Implementationis not done in the DeviceCommunicationstream object
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public bool StartReadingStream(CancellationToken token, out API_Error error);

        /// <summary>
        /// Sets the sampling rate to a given time
        /// </summary>
        /// <param name="rate">Time in ms to wait between sampled</param>
        public int SetStreamingSamplingRate(int rate);

        /// <summary>
        /// Sends a opcode for the C++ backends
        /// </summary>
        /// <param name="opc">The operation code as a byte</param>
        /// <returns>True if the opcode was send correctly</returns> 
        public bool SendOPcode(OPCode opc, out API_Error error);

        /// <summary>
        /// Sends a command to the other side
        /// </summary>
        /// <param name="command">Address of the command to send</param>
        /// <returns>Bool if the send was sucessfull or not</returns>
        public bool SendCommand(byte command, out API_Error error);

        /// <summary>
        /// Sends a command to the other side with a payload as float
        /// </summary>
        /// <param name="command">Address of the command to send</param>
        /// <param name="value">Value of the Payload</param>
        /// <returns>Bool if the send was sucessfull or not</returns>
        public bool SendCommand(byte command, float value, out API_Error error);

        /// <summary>
        /// Moddified SendJson in which you can send a already build string
        /// </summary>
        /// <returns>True if no errors occurred</returns>
        public bool SendJson(out API_Error error, byte[] bytes = null);

        /// <summary>
        /// Waits for an acknowlegment - Used for Sending and Receiving JSONs
        /// </summary>
        /// <returns>Boolean irrespective of this being an ACK or NAK</returns>
        public bool WaitForACK(out int lengthOfJSON, out API_Error error);

        /// <summary>
        /// Reads the specified number of bytes from the PortStream
        /// </summary>
        /// <param name="length">Int num bytes</param>
        /// <returns>True when the package has been sucessfully received</returns>
        public bool ReadJSON(int length, out API_Error error);

        /// <summary>
        /// Parses a JSON
        /// </summary>
        /// <returns>True if parsing was succesfull</returns>
        public bool ParseJsonStringToJson(string json, out API_Error error);


        /// <summary>
        /// Dumps the last read JsonString
        /// </summary>
        /// <returns>JSON as String</returns>
        public string GetJsonAsString(out API_Error error);

        /// <summary>
        /// Parses a JSON that contains X amount of Setting entries encoded as nested lists (like [minVoltage: [1,20]]) 
        /// </summary>
        /// <param name="json">The json has a string</param>
        /// <param name="header">The master header of the setting</param>
        /// <returns></returns>
        public List<Setting> ParseJsonStringToSettingsList(string json, string header, out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single);


        /// <summary>
        /// Gets the InformationsDictionary
        /// </summary>
        /// <returns>Dictionary of Informations (not a pointer)</returns>
        public Dictionary<string, string> GetInfoDictionary(out API_Error error);

        /// <summary>
        /// Gets the StreamingDictionary
        /// </summary>
        /// <returns>Dictionary of Streaming Informations (not a pointer)</returns>
        public Dictionary<string, StreamingDataPacket> GetStreamingDictionary(out API_Error error);

        /// <summary>
        /// Gets the Command Dictionary
        /// </summary>
        /// <returns>Commadn Dictionary (not a pointer)</returns>
        public Dictionary<string, byte> GetCommands(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single);


        /// <summary>
        /// Returns the settings of one channel, or of Single when none is given. Failures are
        /// reported through error, as in the other members.
        /// </summary>
        public List<Setting> GetSettings(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single );

        /// <summary>
        /// Gets the linearisation points from a microcontroller
        /// </summary>
        /// <returns>A list of setting and not a pointer</returns>
        public List<Setting> GetLinearisationTables(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single);
        /// <summary>
        /// Unlike GetLinearisationTables, this takes no channel parameter.
        /// </summary>
        public string GetLinearisationDataAsString(out API_Error error);

        /// <summary>
        /// Writes the setting informaitons to the microcontroller and also checks the response for any error codes
        /// </summary>
        /// <param name="settings">List of setting objects</param>
        /// <returns>True if the command and response of the microcontroller was successfull</returns>
        public bool SetSettings(List<Setting> settings, out API_Error error, ElectronicsChannel channel);

        /// <summary>
        /// Sends the linearisation table
        /// </summary>
        /// <param name="settings">SettingList</param>
        /// <returns>True if the transmission was succesfull </returns>
        public bool UpdateLinearisation(List<Setting> settings, out API_Error error);

        /// <summary>
        /// Takes a list of settings and parses them into a command string for a second side
        /// or a message to the user.
        /// </summary>
        /// <param name="settings">List of setting objects</param>
        /// <returns>Parsed string</returns>
        public string ParseSettingsListToString(List<Setting> settings, out API_Error error);


        /// <summary>
        /// Resetting the current setting to inital make setting 
        /// </summary>
        /// <param name="error">OUT: If something goes wrong, you can read the error</param>
        /// <returns>True if the settings where updated to the initial state</returns>
        public List<Setting> GetInitialSettingList(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single);
        /// <summary>
        /// Takes no channel parameter, so it cannot limit a reset to one channel the way
        /// GetInitialSettingList selects one.
        /// </summary>
        public bool ResetSettings(out API_Error error);

        /// <summary>
        /// Translates a given Command name into its associated Command byte
        /// </summary>
        /// <param name="command">The Command you try to send / the Command name</param>
        /// <param name="error">OUT: API_Error Enum error</param>
        /// <returns></returns>
        public Byte? GetCommandValueFromName(string command, out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single);


        /// <summary>
        /// Initiates the calibration process on the microcontroller side and sends the necessary parameters
        /// </summary>
        /// <param name="numPoints">Number of points to measure</param>
        /// <param name="measuringDistance">Distance of the displacement range from the crash target in mm (int). Can be null for electronics where this is not revelevant</param>
        /// <param name="calibrationType">Type of calibration - Seems to be depecreacted. Look at StartCalibration(OPCode) instead</param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SetCalibrationParameters(float numPoints, float? measuringDistance, string calibrationType, out API_Error error);

        /// <summary>
        /// Gets the
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public string GetJsonElementByPropertyName(string propertyName);


        /// <summary>
        /// Parses the end of a setting that specifies the functional cardinality of the setting (like dropdoenws) 
        /// </summary>
        /// <param name="SettingName"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public SettingTag[] ParsePostfixes(string SettingName, out API_Error error);


        /// <summary>
        /// Checks if the port is streamable
        /// </summary>
        /// <returns></returns>
        public bool CanStream();

        /// <summary>
        /// Checks if the port is open
        /// </summary>
        /// <returns></returns>
        public bool IsPortOpen();

        /// <summary>
        /// Forcefuly cleans the input and output buffer (mainly for internal use)
        /// </summary>
        public void ClearPortBuffers();

        /// <summary>
        /// Returns the amount of channels that a device can handel
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfChannels();
           
    }
}
