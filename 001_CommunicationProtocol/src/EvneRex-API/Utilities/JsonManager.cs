/*
 * Holds one parsed device description as a JSON tree, builds lookup tables from it for commands,
 * settings and linearisation data, and writes edits back into the tree so it can be sent again.
 * Parsing enters through ByteArray2JSON or String2JSON. These store the root and then fill the
 * command, settings and linearisation caches in that order, and most other methods need that parse
 * to have succeeded. The channel count is read from the "Info" object on each call that needs it.
 * It decides whether sections are looked up under plain names such as "Settings" or under
 * channel-suffixed names such as "Settings__ch2_". Setting names carry underscore-separated
 * postfixes that become tags, and each JSON value kind maps to a setting shape (single value,
 * dropdown or array) that is reversed when settings are serialised again.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using static System.Net.Mime.MediaTypeNames;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace TalleZa
{
    /// <summary>
    /// This class serves as an API for managing JSON-structured EvneRex device data.
    /// It provides methods to allow seamless parsing, manipulation, and serialization
    /// of the JSON while avoiding any need for redudant exception checking
    /// </summary>
    internal class JsonManager
    {
        #region Params
        /// <summary>
        /// Parsed device document; null until a parse has run, and replaced on each deserialization
        /// in String2JSON.
        /// </summary>
        private JsonObject _root;
        /// <summary>
        /// One command table per channel, in channel order, so index 0 holds channel 1 on
        /// multi-channel devices; each table maps a command name to its byte code.
        /// </summary>
        List<Dictionary<string, byte>> _commands;
        /// <summary>
        /// Rebuilt from the "Info" object by every GetInfoDictionary call.
        /// </summary>
        Dictionary<string, string> _info;

        /// <summary>
        /// Cached settings keyed by the JSON section name they came from. Examples are "Settings"
        /// on a single-channel device, or "Settings__ch1_" and "Settings__ch2_" on a multi-channel
        /// one. Channel lookups index into Values in insertion order.
        /// </summary>
        Dictionary<string, List<Setting>> _settings;
        /// <summary>
        /// Same layout as the settings cache, but for sections whose names contain
        /// "Linearisation__h_".
        /// </summary>
        Dictionary<string, List<Setting>> _linearisationData;

        #endregion

        #region Public API

        /// <summary>
        /// Default Constructor for JsonManager
        /// </summary>
        public JsonManager() 
        {
            // Both caches start empty rather than null; the command table and the root stay null
            // until String2JSON runs.
            _settings = new Dictionary<string, List<Setting>>();
            _linearisationData = new Dictionary<string, List<Setting>>();
        }

        /// <summary>
        /// Parses valid JSON contained inside a byte array
        /// </summary>
        /// <param name="data">Byte Array</param>
        /// <param name="error">any errors during validation</param>
        /// <returns>True if successful</returns>
        public bool ByteArray2JSON(byte[] data, out API_Error error)
        {
            // Each byte is decoded as one ASCII character, and bytes above 127 become '?' under
            // the encoding's default replacement, so the payload is expected to be plain ASCII
            // JSON.
            string jsonString = Encoding.ASCII.GetString(data);
            return String2JSON(jsonString, out error);
        }

        /// <summary>
        /// Parsing a JSON structure to a byte array
        /// </summary>
        /// <param name="error"></param>
        /// <returns>Byte array</returns>
        public byte[] JSON2ByteArray(out API_Error error)
        {
            // The conditions and the errors are passed as parallel arrays, the pattern used
            // throughout this class; here a missing root yields JSON_NULL and an empty array.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _root != null },
                                              new API_Error[] { API_Error.JSON_NULL },
                                              out error);

            if (!validationResult.IsValid)
                return Array.Empty<byte>();

            // Serialises the whole current tree, including any edits made through the Update and
            // Set methods, and encodes it back to ASCII bytes.
            return Encoding.ASCII.GetBytes(JsonSerializer.Serialize(_root));
        }

        /// <summary>
        /// Parses valid JSON contained in a string 
        /// </summary>
        /// <param name="jsonString"></param>
        /// <param name="error"></param>
        /// <returns>True if successful</returns>
        public bool String2JSON(string jsonString, out API_Error error)
        {
            // Only the empty string is rejected here; other text that is not JSON goes on to the
            // deserializer and fails there as JSON_PARSING.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { 
                                                  jsonString != ""
                                                },
                                              new API_Error[] { 
                                                  API_Error.EMPTY_PARAMETER
                                                },
                                              out error);
            if(!validationResult.IsValid)
                return false;

            // A string ending in a NUL character (code 0) has that one character removed before
            // parsing; only a single trailing NUL is stripped.
            if (jsonString.Last() == 0)
            {
                jsonString = jsonString.Substring(0, jsonString.Length - 1); // remove last character if is invisible
            }

            // Root is fundamentally assigned here

            try
            {
                // The root is assigned here, so it is replaced even if the cache setup below later
                // fails. The JSON literal null deserialises to a null object without an exception,
                // and the next check reports that as JSON_NULL.
                _root = JsonSerializer.Deserialize<JsonObject>(jsonString);
            }
            catch (JsonException _)
            {
                // Malformed JSON text is reported as JSON_PARSING rather than thrown to the
                // caller.
                error = API_Error.JSON_PARSING;
                return false;
            }
            
            

            validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { 
                                                  _root != null
                                                  
                                                },
                                              new API_Error[] { API_Error.JSON_NULL
                                                },
                                                out error);

            if (!validationResult.IsValid)
                return false;

            // The three caches are filled in order with short-circuiting. If the command table
            // fails, settings and linearisation are not rebuilt, and error holds the result of the
            // last call that ran. All three read the channel count from "Info", so that object
            // must be present in the root.
            return SetCommands(out error) && SetSettings(out error) && SetLinearisation(out error);
        }

        /// <summary>
        /// Takes in a list of settings and parses it back to JSON string format. 
        /// This will then be passed over for sending.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="error"></param>
        /// <returns>string</returns>
        public string ParseSettingsListToString(List<Setting> settings, out API_Error error)
        {
            // An empty list is rejected before anything is built, giving EMPTY_PARAMETER and an
            // empty string.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { settings.Count > 0 },
                                              new API_Error[] { API_Error.EMPTY_PARAMETER },
                                              out error);

            if (!validationResult.IsValid)
                return "";

            // Wraps the serialised settings under a single "Settings" key. For example, a list
            // holding one singular setting "gain" with selected value 2 becomes a Settings object
            // containing "gain": 2.
            JsonObject obj = new JsonObject
            {
                {
                    "Settings", ParseSettingsListToJson(settings, out error)
                }
            };

            // A settings object that ended up with no properties is treated as JSON_NULL, and an
            // empty string is returned.
            validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { ((JsonObject)obj["Settings"]).Count > 0 },
                                              new API_Error[] { API_Error.JSON_NULL },
                                              out error);

            return validationResult.IsValid ? obj.ToString() : "";
        }


        /// <summary>
        /// Writes calibration values straight into the JSON tree without touching the cached
        /// setting lists. numPoints is stored under the key named by calibrationType inside the
        /// linearisation section. measuringDistance replaces the measurement range only when it is
        /// positive. Returns false when no document has been parsed.
        /// </summary>
        public bool SetCalibrationParameters(float numPoints, float measuringDistance, string calibrationType, ElectronicsChannel ec, out API_Error error)
        {

            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _root != null },
                                              new API_Error[] { API_Error.JSON_NULL },
                                              out error);

            if (validationResult.IsValid)
            {

                if (IsMultiChannel())
                {
                    // For a channel whose integer value is 2, the keys become "Settings__ch2_"
                    // holding "measurementRange__h_ch2_", and "Linearisation__h_ch2_".
                    int ch = (int)ec;
                    // A distance of zero or less leaves the stored measurement range unchanged.
                    if (measuringDistance > 0)
                    {
                        _root["Settings__ch" + ch +"_"].AsObject()["measurementRange__h_ch"+ch+"_"] = measuringDistance;
                    }
                    // The calibrationType string is used verbatim as the property name, so it must
                    // match the naming in the device JSON; a name not yet present adds a new
                    // property.
                    _root["Linearisation__h_ch" + ch +"_"].AsObject()[calibrationType] = numPoints;
                } else
                {
                    if (measuringDistance > 0)
                    {
                        // Single-channel devices use the unsuffixed section names "Settings" and
                        // "Linearisation__h_".
                        _root["Settings"].AsObject()["measurementRange__h_"] = measuringDistance;
                    }

                    _root["Linearisation__h_"].AsObject()[calibrationType] = numPoints;
                }
            }

            return validationResult.IsValid;
        }

        /// <summary>
        /// For a given property name, this method will search all internal JSON data
        /// and see if it holds a node where the key corresponds to the property searched for.
        /// If found, it will return the value of that property.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns>Value corresponding to property search</returns>
        public string SearchRootJson(string propertyName, JsonObject ObjectToBeSearched = null, ElectronicsChannel electronicsChannel = ElectronicsChannel.Single)
        {
            // The search always starts at the root document and passes the channel filter down
            // into the recursion.
            if (_root != null)
            {
                return GetJsonElementByPropertyName(propertyName, this._root, electronicsChannel);
            }
            // Without a parsed document the failure is only traced, and the same empty string is
            // returned as for a property that was not found.
            Trace.WriteLine("Root was null");
            return "";
        }

        /// <summary>
        /// For a given object, recursively search for the first appearance of the value corresponding to property "property".
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="ObjectToBeSearched"></param>
        /// <returns></returns>
        public string GetJsonElementByPropertyName(string propertyName, JsonObject ObjectToBeSearched = null, ElectronicsChannel electronicsChannel = ElectronicsChannel.Single)
        {
            // result stays empty when nothing matches, so an empty string is the not-found value.
            string result = "";
            string tempResult = "";


            _ = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _root != null, propertyName != "" },
                                              new API_Error[] { API_Error.JSON_NULL, API_Error.EMPTY_PARAMETER });

            // Unlike the other methods, a null object to search is not reported through API_Error;
            // it stops with an exception.
            if (ObjectToBeSearched == null)
            {
                throw new Exception();
            }


            // A property at this level wins over any deeper match, so the search ends here without
            // descending.
            if (ObjectToBeSearched.ContainsKey(propertyName))
            {
                var value = ObjectToBeSearched[propertyName];

                if (value is JsonArray array)
                {
                    // Array values are flattened into one space-separated string, for example [1,
                    // 2.5, 3] becomes "1 2.5 3".
                    result = string.Join(" ", array.Select(x => x.ToString()));
                }
                else
                {
                    // Non-array values are converted with the node's own ToString, so a nested
                    // object comes back as JSON text.
                    result = value.ToString();
                }

            }
            else
            {
                // An object with no properties ends this branch of the search with an empty
                // result.
                if (ObjectToBeSearched.ToDictionary().Keys.Count == 0)
                    return "";

                foreach (var propertyKey in ObjectToBeSearched.ToDictionary().Keys)
                {  
                    // On multi-channel devices only child keys containing "ch" plus the channel
                    // number are searched, compared in lower case. For channel 2, "Settings__ch2_"
                    // is entered while "Info" and "Settings__ch1_" are skipped. The filter applies
                    // at every level of the recursion, so nested keys must carry the marker too.
                    if (IsMultiChannel())
                    {
                        if (!propertyKey.ToLower().Contains("ch" + (int)electronicsChannel))
                            continue;
                    }

                    // Only object-valued children are descended into; arrays and plain values at
                    // this level are not searched further.
                    if (ObjectToBeSearched[propertyKey] is JsonObject)
                    {
                        tempResult = GetJsonElementByPropertyName(propertyName, ObjectToBeSearched[propertyKey].AsObject(), electronicsChannel);
                    }

                    // Each non-empty result from a later child overwrites an earlier one, so when
                    // several children hold the property, the last one in key order is returned.
                    if (tempResult != "")
                    {
                        result = tempResult;
                    }


                }
            }
            return result;
        }

        /// <summary>
        /// Get a dictionary of JSON device info
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetInfoDictionary(out API_Error error)
        {
            // The info cache is recreated on every call, so repeated channel-count lookups rebuild
            // it each time.
            _info = new Dictionary<string, string>();

            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                                            new bool[] { _root != null },
                                                            new API_Error[] { API_Error.JSON_NULL },
                                                            out error);

            if (validationResult.IsValid)
            {
                // Requires an "Info" object in the root. Every value is stored in its text form,
                // for example a numeric "channels": 2 becomes the string "2".
                Dictionary<string, JsonNode> infoObject = _root["Info"].AsObject().ToDictionary();

                foreach (var (key, valueNode) in infoObject)
                {
                    _info.Add(key, valueNode.ToString());
                }

                // Returns the cache instance itself, so a caller that changes the dictionary
                // changes _info until the next call replaces it.
                return _info;
            }

            return new Dictionary<string, string>();

        }

        /// <summary>
        /// Get the data for the data streaming part of the EvneRex sensor as a dictionary
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Dictionary<string, StreamingDataPacket> GetStreamingDictionary(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _root != null },
                                              new API_Error[] { API_Error.JSON_NULL },
                                               out error);

            if (!validationResult.IsValid)
                return null;

            // Requires a "StreamInfo" object; CanStream tells whether that key exists.
            JsonObject obj = _root["StreamInfo"].AsObject();
            Dictionary<string, StreamingDataPacket> typeMap = new Dictionary<string, StreamingDataPacket>();

            // Entries are read by position, and each entry's property names carry its 1-based
            // position as a suffix. The first entry is read through "name1", "unit1" and "type1",
            // the second through "name2", and so on.
            for (int i = 0; i < obj.Count; i++)
            {
                JsonObject node = obj.GetAt(i).Value.AsObject();

                if (node == null)
                    continue;

                string name = "";
                string unit = "";
                string type = "";

                // A missing name, unit or type leaves that field empty; an entry without a type
                // matches no case below and is left out.
                if (node.TryGetPropertyValue("name" + (i + 1), out var nameNode))
                {
                    name = nameNode.GetValue<string>();
                }

                if (node.TryGetPropertyValue("unit" + (i + 1), out var unitNode))
                {
                    unit = unitNode.GetValue<string>();
                }

                if (node.TryGetPropertyValue("type" + (i + 1), out var typeNode))
                {
                    type = typeNode.GetValue<string>();
                }

                // Only "float", "int", "uint" and "bool" are recognised, and any other type string
                // drops the entry. Packets are keyed by name, and Dictionary.Add throws if two
                // entries share a name.
                switch (type)
                {
                    case "float":
                        StreamingDataPacket floatVal = new() { name = name, unit = unit, t = typeof(float) };
                        typeMap.Add(name, floatVal);

                        break;
                    case "int":
                        StreamingDataPacket intVal = new() { name = name, unit = unit, t = typeof(int) };
                        typeMap.Add(name, intVal);
                        break;
                    case "uint":
                        StreamingDataPacket uintVal = new() { name = name, unit = unit, t = typeof(uint) };
                        typeMap.Add(name, uintVal);
                        break;
                    case "bool":
                        StreamingDataPacket boolVal = new() { name = name, unit = unit, t = typeof(bool) };
                        typeMap.Add(name, boolVal);
                        break;
                }
            }

            return typeMap;
        }


        /// <summary>
        /// Check if the device provides streaming info
        /// </summary>
        /// <returns></returns>
        public bool CanStream()
        {
            // Needs a parsed document; reports only whether a "StreamInfo" key exists, not whether
            // its content is usable.
            return _root.ContainsKey("StreamInfo");
        }

        /// <summary>
        /// Set all commands in a JSON structure to an internal dictionary
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool SetCommands(out API_Error error)
        {
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _root != null},
                                              new API_Error[] { API_Error.JSON_NULL},
                                              out error);

            if(validationResult.IsValid)
            {
                // Replaces any previous table, so a reparse does not mix commands from two
                // documents.
                _commands = new();

                // If the channel count cannot be read (-1), the loop does not run and the method
                // returns true with an empty table.
                int numChannels = GetNumberOfChannels();
                for (int i = 0; i < numChannels; i++)
                {
                    // A single-channel device reads "Commands". A two-channel device reads
                    // "Commands__ch1_" then "Commands__ch2_", so the list index equals the channel
                    // number minus one.
                    string channelKey = numChannels > 1 ? "Commands__ch" + (i + 1) + "_": "Commands";
                    Dictionary<string, JsonNode> commandsJsonNode = _root[channelKey].AsObject().ToDictionary();
                    bool validConvert = true;
                    Dictionary<string, byte> temp = new();

                    foreach (var kpv in commandsJsonNode)
                    {
                        string key = kpv.Key;
                        JsonNode value = kpv.Value;

                        // Values are parsed from their text with invariant culture and truncated
                        // to a byte, for example 12 gives 12 and 3.7 gives 3. Values that are not
                        // numbers are skipped and mark the channel as malformed.
                        if (float.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
                        {
                            temp.Add(key, (byte)val);
                        } else
                        {
                            validConvert = false;
                        }
                    }

                    // The table is added before the check, so on failure _commands still holds the
                    // entries read for the channels processed so far.
                    _commands.Add(temp);
                    validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { validConvert },
                                              new API_Error[] { API_Error.COMMAND_MALFORMED },
                                              out error);

                    // The first malformed channel stops the loop, and later channels are not read.
                    if (!validationResult.IsValid)
                        return false;
                }


                return true;
            }

            return false;
        }

        /// <summary>
        /// Set current device settings to an internal list of Setting objects.
        /// </summary>
        /// <param name="error"></param>
        /// <returns>True upon success</returns>
        [MemberNotNull(nameof(_settings))]
        public bool SetSettings(out API_Error error)
        {
            // The array elements are evaluated in order before the check runs, so the cache is
            // rebuilt from "Settings" (or every key containing it) while the condition list is
            // built. An empty result maps to SETTING_MALFORMED.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { 
                                                  _root != null,
                                                  (_settings = JsonToSettingsList(_root, "Settings", out error)).Count() > 0 // Assign here so as to not be unnecesarily redundant
                                                },
                                              new API_Error[] { 
                                                  API_Error.JSON_NULL,
                                                  API_Error.SETTING_MALFORMED
                                                },
                                              out error);

            if (!validationResult.IsValid)
            {
                // On failure the cache is reset to empty, so no partial section list survives from
                // this parse.
                _settings = new();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set current device linearisation data to an internal list of Setting objects
        /// </summary>
        /// <param name="error"></param>
        /// <returns>True upon success</returns>
        public bool SetLinearisation(out API_Error error)
        {
            // Same pattern as SetSettings, with the section name "Linearisation__h_", which also
            // matches channel keys such as "Linearisation__h_ch1_" by substring.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { 
                                                  _root != null,
                                                  (_linearisationData = JsonToSettingsList(_root, "Linearisation__h_", out error)).Count() > 0 // Assign here so as to not be unnecesarily redundant
                                                },
                                              new API_Error[] { 
                                                  API_Error.JSON_NULL,
                                                  API_Error.SETTING_MALFORMED
                                                },
                                              out error);

            if (!validationResult.IsValid)
            {
                // Reset to empty on failure, mirroring the settings cache.
                _linearisationData = new();

                return false;
            }

            return true;
        }


        /// <summary>
        /// Get the initial list of settings fo the eddyNCDT
        /// </summary>
        /// <param name="error"></param>
        public List<Setting> GetInitialSettingList(out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            // Builds a fresh list from the current JSON tree rather than from the cache. It
            // therefore reflects whatever the tree now holds, including edits written by
            // UpdateSettings or SetCalibrationParameters.
            Dictionary<string, List<Setting>> settingsDictionary = new();

            _ = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { 
                                                  _root != null,
                                                  (settingsDictionary = JsonToSettingsList(_root, "Settings", out error)).Count() > 0 // Assign here so as to not be unnecesarily redundant
                                                },
                                              new API_Error[] { 
                                                  API_Error.JSON_NULL,
                                                  API_Error.SETTING_MALFORMED
                                                },
                                              out error);

            // The section for the channel is picked by position, relying on section order matching
            // channel order: channel 1 is at index 0 on multi-channel devices, and single-channel
            // devices always use index 0.
            return settingsDictionary.Values.ToArray()[GetChannelIndex(channel)];
        }

        /// <summary>
        /// Get json text as a string
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public string GetJsonAsString(out API_Error error)
        {
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                                                        new bool[] { _root != null },
                                                                        new API_Error[] { API_Error.JSON_NULL },
                                                                        out error);

            // Returns the whole current tree as text, including edits not yet sent.
            return validationResult.IsValid ? _root.ToString() : "";
        }

        /// <summary>
        /// Get a command based off an internal dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public byte? GetCommand(string key, out API_Error error, ElectronicsChannel channel)
        {
            // The command table exists only after SetCommands has run, normally through
            // String2JSON.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _commands != null },
                                              new API_Error[] { API_Error.JSON_NULL },
                                              out error);

            if (!validationResult.IsValid)
                return null;

            // A key absent from the channel's table yields COMMAND_MALFORMED and a null result
            // rather than a default byte, so a command whose code is 0 is still returned as 0.
            validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _commands[GetChannelIndex(channel)].TryGetValue(key, out byte outp) },
                                              new API_Error[] { API_Error.COMMAND_MALFORMED },
                                              out error);


            return validationResult.IsValid ? outp : null;
        }

        /// <summary>
        /// Get a dictionary of commands/codes to send to the EvneRex sensor
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Dictionary<string,byte> GetCommandsDictionary(out API_Error error, ElectronicsChannel channel)
        {
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _commands != null },
                                              new API_Error[] { API_Error.JSON_NULL },
                                              out error);

            // Returns the cached dictionary itself, not a copy, so changes made by the caller
            // alter later GetCommand results.
            return validationResult.IsValid ? _commands[GetChannelIndex(channel)] : new Dictionary<string, byte>();
        }

        /// <summary>
        /// Get an internal list of setting objects that have been set to the object.
        /// This list will be displayed in the current UI implementation of the API.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        internal List<Setting> GetSettingsList(out API_Error error, ElectronicsChannel channel)
        {
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _settings != null },
                                              new API_Error[] { API_Error.JSON_NULL },
                                              out error);

            // Channel selection is by position in the cache, as in GetInitialSettingList. The
            // returned list is the cached instance that UpdateSingularSetting edits in place.
            return validationResult.IsValid ? _settings.Values.ToArray()[GetChannelIndex(channel)] : new List<Setting>();
        }

        /// <summary>
        /// Get the linearisation tables found inside the device JSON
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> GetLinearisationTables(out API_Error error, ElectronicsChannel channel)
        {
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _linearisationData != null},
                                              new API_Error[] { API_Error.JSON_NULL},
                                              out error);

            // Indexes the linearisation cache by channel position; the list returned is the cached
            // one.
            return validationResult.IsValid ? _linearisationData.Values.ToArray()[GetChannelIndex(channel)] : new List<Setting>();
        }

        /// <summary>
        /// Clone the _root linearisation part of the json and return it as a string
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public string GetLinearisationDataAsString(out API_Error error)
        {
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { _root != null },
                                              new API_Error[] { API_Error.JSON_NULL },
                                              out error);
            if (!validationResult.IsValid)
                return "";

            // Builds a separate object so that only the linearisation sections are written out.
            JsonObject root = new JsonObject();
            // Only sections whose names start with "Linearisation__h_" are copied, covering both
            // "Linearisation__h_" and per-channel keys such as "Linearisation__h_ch2_". Each
            // section is deep-cloned because a JSON node can belong to only one parent, so the
            // copy can be serialised without detaching nodes from the stored tree.
            foreach (var section in _root.Where(section => section.Key.StartsWith("Linearisation__h_")))
                root.Add(section.Key, section.Value.DeepClone());

            // ToJsonString writes compact JSON text by default.
            return validationResult.IsValid ? root.ToJsonString() : "";
        }

        /// <summary>
        /// Parse a message into a settings list (Use ONLY to parse singular setting responses)
        /// </summary>
        /// <param name="json"></param>
        /// <param name="header"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<Setting> JsonStringToSettingsList(string json, string header, out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            // An empty response is reported as JSON_NULL.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { json != "" },
                                              new API_Error[] { API_Error.JSON_NULL },
                                              out error);

            // Merging needs the settings cache; without it nothing is parsed and an empty list is
            // returned.
            if (!validationResult.IsValid || _settings == null)
                return new List<Setting>();

            try
            {
                JsonObject obj = JsonSerializer.Deserialize<JsonObject>(json);

                List<Setting> settings = new();

                // Only the first section found for the header is used. For example, header
                // "Settings" on a two-channel device with a response holding only "Settings__ch2_"
                // gives exactly that one section, and its list is taken. The channel count used
                // while parsing comes from the stored device document, not from the response.
                validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] {
                                                  (settings = JsonToSettingsList(obj, header, out error).Values.ToArray()[0]).Count() > 0 
                                                },
                                              new API_Error[] {
                                                  API_Error.SETTING_MALFORMED
                                                },
                                              out error);

                if (!validationResult.IsValid)
                    return new List<Setting>();

                // A "Settings" response is merged into the cached channel list by name. Each
                // parsed setting replaces the cached entry with the same name, names not in the
                // cache are ignored, and the whole updated channel list is returned.
                if(header == "Settings")
                {
                    // For channel 2 on a multi-channel device the cache key is "Settings__ch2_";
                    // the key must already exist in the cache.
                    var objectReferenceNames = GetNumberOfChannels() > 1 ? "Settings__ch" + (int)channel + "_" : "Settings";

                    foreach (Setting setting in settings)
                    {
                        for (int i = 0; i < _settings[objectReferenceNames].Count; i++)
                        {
                            if (setting.Name == _settings[objectReferenceNames][i].Name)
                            {
                                _settings[objectReferenceNames][i] = setting;
                            }
                        }
                    }

                    return _settings.Values.ToArray()[GetChannelIndex(channel)];
                } 
                else if (header.Contains("Linearisation"))
                {
                    // Linearisation responses merge the same way into "Linearisation__h_" or, for
                    // channel 2 on a multi-channel device, "Linearisation__h_ch2_".
                    var objectReferenceNames = GetNumberOfChannels() > 1 ? "Linearisation__h_ch" + (int)channel + "_" : "Linearisation__h_";

                    foreach (Setting setting in settings)
                    {
                        for (int i = 0; i < _linearisationData[objectReferenceNames].Count; i++)
                        {
                            if (setting.Name == _linearisationData[objectReferenceNames][i].Name)
                            {
                                _linearisationData[objectReferenceNames][i] = setting;
                            }
                        }
                    }

                    return _linearisationData.Values.ToArray()[GetChannelIndex(channel)];
                } else
                {
                    // Any other header returns the parsed list without touching either cache.
                    return settings;
                }
            }
            catch (Exception e)
            {
                // Any exception during parsing or merging, including a cache key that is not
                // present, is traced and reported as JSON_PARSING with an empty list.
                Trace.WriteLine(e.Message);

                _ = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { false },
                                              new API_Error[] { API_Error.JSON_PARSING },
                                              out error);
            }

            return new List<Setting>();
        }
        #endregion

        #region Private API

        /// <summary>
        /// Prase the settings data section of JSON device settings into a list of Setting objects.
        /// The returned key indicated the name of the setting/channel.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private Dictionary<string, List<Setting>> JsonToSettingsList(JsonObject obj, string objectName, out API_Error error)
        {
            // An object with no properties gives JSON_NULL and an empty dictionary.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { obj.Count > 0 },
                                              new API_Error[] { API_Error.JSON_NULL },
                                              out error);

            if (!validationResult.IsValid)
                return new Dictionary<string, List<Setting>>();

            Dictionary<string, List<Setting>> settingsDictionary = new();
            // The channel count always comes from the stored root, even when obj is a separate
            // response object.
            int numChannels = GetNumberOfChannels();

            JsonObject objectToBeParsed;

            List<string> keysList = obj.ToDictionary().Keys.ToList();
            List<string> keysListContainingSettings = new();

            foreach (string key in keysList)
            {
                // Matching is by substring, so "Settings" selects "Settings", "Settings__ch1_" and
                // "Settings__ch2_", in the order the keys appear in the JSON.
                if (key.Contains(objectName))
                    keysListContainingSettings.Add(key);
            }

            // Specifically for Multi-Channel devices.

            if (numChannels > 1)
            {
                // At most one section per channel is taken, in key order. If fewer matching keys
                // exist than channels, the loop stops early; for example, three channels with two
                // matching keys yields two sections.
                for (int i = 0; i < numChannels; i++)
                {
                    if (keysListContainingSettings.Count == i)
                        break;

                    String settingName = keysListContainingSettings[i];

                    objectToBeParsed = obj[settingName].AsObject();
                    settingsDictionary[settingName] = ConvertJsonFormattedSettingsToJsonObject(objectToBeParsed);
                }
            } else // Single Chanel Settings
            {
                // Single-channel devices need the exact key objectName in obj; other keys that
                // merely contain it are ignored here.
                settingsDictionary[objectName] = ConvertJsonFormattedSettingsToJsonObject(obj[objectName].AsObject());
            }

            return settingsDictionary;
        }


        /// <summary>
        /// Where we actually parse a JsonObject to a List of settings
        /// </summary>
        /// <param name="jsonObject"></param>
        /// <returns></returns>
        private List<Setting> ConvertJsonFormattedSettingsToJsonObject(JsonObject jsonObject)
        {

            List<Setting> settings = new();

            // Entries are converted in JSON order. Any entry that cannot be turned into a setting,
            // such as a nested object or an array of other element kinds, is traced by name and
            // left out, so the list may be shorter than the section.
            foreach (var entry in jsonObject)
            {
                Setting setting = ParseJsonObjectToSetting(entry, out API_Error error);

                ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] {setting != null},
                                              new API_Error[] {API_Error.OBJECT_NULL},
                                              out error);
                if (validationResult.IsValid)
                    settings.Add(setting);
                else
                    Trace.WriteLine("Error when parsing: " + entry.Key);
            }

            return settings;
        }

        /// <summary>
        /// Turns one section property into a Setting whose shape follows the JSON value kind, with
        /// tags taken from the key. Returns null for an empty key or for a kind that has no
        /// mapping.
        /// </summary>
        private Setting ParseJsonObjectToSetting(KeyValuePair<string, JsonNode> entry, out API_Error error)
        {
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { entry.Key != ""},
                                              new API_Error[] { API_Error.EMPTY_PARAMETER},
                                              out error);
            if (!validationResult.IsValid)
                return null;

            // Tags come from the key's underscore-separated postfixes, for example "mode__dd_"
            // gives Dropdown and Visible.
            SettingTag[] tags = ParsePostfixes(entry.Key, out error);

            Setting converted = null;

            switch (entry.Value.GetValueKind())
            {
                case JsonValueKind.Array:

                    // The kind of the first element decides how the whole array is read, and every
                    // element is then read with that type; for example [1, 2, 3] is read as
                    // doubles.
                    switch (entry.Value.AsArray()[0].GetValueKind())
                    {
                        case JsonValueKind.Number:
                            double[] values = new double[entry.Value.AsArray().Count];
                            for (int i = 0; i < values.Length; i++)
                            {
                                values[i] = entry.Value.AsArray()[i].GetValue<double>();
                            }

                            // Numeric arrays tagged as dropdowns become dropdowns of options, and
                            // untagged ones become arrays. In both cases the first element is also
                            // passed as the initial value.
                            if (tags.Contains(SettingTag.Dropdown))
                            {
                                converted = new(entry.Key, values.Select(d => (object)d).ToArray(), tags, SettingCardinality.Dropdown, values[0]);
                            }
                            else
                            {
                                converted = new(entry.Key, values.Select(d => (object)d).ToArray(), tags, SettingCardinality.Array, values[0]);
                            }

                            break;
                        case JsonValueKind.String:
                            string[] strValues = new string[entry.Value.AsArray().Count];

                            for (int i = 0; i < strValues.Length; i++)
                            {
                                strValues[i] = entry.Value.AsArray()[i].GetValue<string>();
                            }

                            // String arrays follow the same rule; for example ["low","high"] under
                            // a key ending in "__dd_" becomes a dropdown starting at "low".
                            converted = tags.Contains(SettingTag.Dropdown) ? new(entry.Key, strValues, tags, SettingCardinality.Dropdown, strValues[0])
                                    : new(entry.Key, strValues, tags, SettingCardinality.Array, strValues[0]);
                            break;
                        default:
                            Trace.WriteLine("JSON error, received an array with wrnogly typed values");
                            break;
                    }

                    break;
                case JsonValueKind.Number:
                    // Numbers are read as double whatever their JSON form, for example 5 becomes
                    // 5.0, and stored as the single value.
                    double value = JsonSerializer.Deserialize<double>(entry.Value.AsValue());

                    converted = new Setting(entry.Key, new object[] { value }, tags, SettingCardinality.Singular);
                    break;
                case JsonValueKind.True:
                    // Booleans become two-option dropdowns with the current value listed first and
                    // passed as the initial value, so true gives the options true, false.
                    converted = new Setting(entry.Key, new object[] { true, false }, tags, SettingCardinality.Dropdown, true);
                    break;
                case JsonValueKind.False:
                    converted = new Setting(entry.Key, new object[] { false, true }, tags, SettingCardinality.Dropdown, false);
                    break;

                case JsonValueKind.String:
                    // Strings are kept as a single text value.
                    converted = new Setting(entry.Key, new object[] { entry.Value.ToString() }, tags, SettingCardinality.Singular);
                    break;
                default:
                    // Other kinds, such as nested objects, are only logged and leave the result
                    // null.
                    LoggerService.LogMessage(LogLevel.Information , entry.ToString());
                    LoggerService.LogMessage(LogLevel.Information, "Wrongly typed setting received");
                    break;
            }

            return converted;
        }


        /// <summary>
        /// Parse a list of settings into a parsed JSON.
        /// Each setting name becomes a JSON property; array values are parsed into a dedicated JSON array.
        /// </summary>
        /// <param name="settingsNew"></param>
        /// <returns></returns>
        private JsonObject ParseSettingsListToJson(List<Setting> settingsNew, out API_Error error)
        {
            // An empty list gives EMPTY_PARAMETER and a null object.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { settingsNew.Count > 0 },
                                              new API_Error[] { API_Error.EMPTY_PARAMETER },
                                              out error);
            if (!validationResult.IsValid)
                return null;

            JsonObject jObject = new();
            foreach (Setting setting in settingsNew)
            {
                // The shape chosen when the setting was read decides how it is written back.
                switch (setting.SettingCardinality)
                {
                    case SettingCardinality.Array:
                        JsonArray tempArray = new();
                        foreach (var val in setting.Values)
                        {
                            // Array settings write every value, in order.
                            tempArray.Add(val);
                        }
                        jObject[setting.Name] = tempArray;
                        break;
                    case SettingCardinality.Dropdown:
                        // A dropdown whose selection reads as a boolean ("True" or "false") is
                        // written as that boolean. Any other dropdown is written as its full
                        // option list, not as its selection.
                        if (bool.TryParse(setting.SelectedItem.ToString(), out bool p_bool))
                        {
                            jObject[setting.Name] = p_bool;
                        }
                        else
                        {
                            JsonArray tempArray2 = new();
                            foreach (var val in setting.Values)
                            {
                                tempArray2.Add(val);
                            }
                            jObject[setting.Name] = tempArray2;
                        }
                        break;
                    case SettingCardinality.Singular:
                        // Singular values are tried as a number first, then as a boolean, then
                        // kept as text; for example "5" gives 5, "True" gives true and "auto"
                        // gives "auto".
                        if (double.TryParse(setting.SelectedItem.ToString(), out var p_double))
                        {
                            jObject[setting.Name] = p_double;
                        }
                        else if (bool.TryParse(setting.SelectedItem.ToString(), out bool p_bool2))
                        {
                            jObject[setting.Name] = p_bool2;
                        }
                        else
                        {
                            jObject[setting.Name] = setting.SelectedItem.ToString();
                        }
                        break;
                    default:
                        // An unknown shape ends the whole conversion with an empty object,
                        // dropping entries already written.
                        return new();
                }
            }

            return jObject;
        }


    
        /// <summary>
        /// Loads the document from "debug.txt" in the application's base directory through the
        /// normal String2JSON path, so all caches are rebuilt as for device data. A missing file
        /// reports JSON_NULL.
        /// </summary>
        public bool DebugReadJson(out API_Error error)
        {
            // Get the base directory of the application
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string filePath = Path.Combine(baseDirectory, "debug.txt");

            if (!File.Exists(filePath))
            {
                error = API_Error.JSON_NULL;
                return false;
            }

            string jsonString = File.ReadAllText(filePath);
            // error keeps the value set by String2JSON; the wrapper's own error is discarded and
            // only its validity is returned.
            return EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { String2JSON(jsonString, out error) },
                                              new API_Error[] { API_Error.JSON_PARSING },
                                              out _).IsValid;
        }

        /// <summary>
        /// Update the settings in the JSON with a modified settings section
        /// </summary>
        /// <param name="settingsNew"></param>
        /// <returns></returns>
        public bool UpdateSettings(List<Setting> settingsNew, out API_Error error, ElectronicsChannel channel)
        {


            // Both a parsed document and a non-empty list are required; on failure the tree and
            // the cache are left unchanged.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] {
                                                  _root != null,
                                                  settingsNew.Count > 0
                                                },
                                              new API_Error[] {
                                                  API_Error.JSON_NULL,
                                                  API_Error.EMPTY_PARAMETER
                                                },
                                              out error);

            if (validationResult.IsValid)
            {
                // Multi-channel devices pick the section whose key contains "setting" and the
                // channel number, case-insensitively. For channel 2 with keys "Settings__ch1_" and
                // "Settings__ch2_", this selects "Settings__ch2_". When several keys match, the
                // last in key order is used; when none match, "Settings" is kept.
                string objectReferenceName = "Settings";

                if (IsMultiChannel())
                {
                    var keys = _root.ToDictionary().Keys.ToList();

                    // figure out what entry is correct
                    foreach (var key in keys)
                    {
                        if (key.ToLower().Contains("setting") && key.ToLower().Contains(((int)channel).ToString()))
                            objectReferenceName = key;
                    }
                }

                // The JSON section is rebuilt from the list, and the cache entry is set to the
                // same list instance, so the tree and the cache hold the same settings.
                _root[objectReferenceName] = ParseSettingsListToJson(settingsNew, out error);
                _settings[objectReferenceName] = settingsNew;
            }

            return validationResult.IsValid;
        }

        /// <summary>
        /// Update a singular setting. Intended for "Scan" and "Average" programmatically
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public bool UpdateSingularSetting(string name, object[] value, ElectronicsChannel electronicsChannel = ElectronicsChannel.Single)
        {
            // The cache key is derived directly from the channel number, for example channel 3 on
            // a multi-channel device gives "Settings__ch3_". The key must already be in the cache.
            int numChannels = GetNumberOfChannels();
            var objectReferenceNames = numChannels > 1 ? "Settings__ch" + (int)electronicsChannel +"_" : "Settings";

            // The match is by exact name, and the setting found is the cached object, so the
            // changes below edit the cache in place before the section is rewritten.
            Setting? selectedSetting = _settings[objectReferenceNames].Where(s => s.Name == name).FirstOrDefault();

            // An unknown name returns false without touching the tree.
            if (selectedSetting == null)
                return false;

            switch (selectedSetting.SettingCardinality)
            {
                // A singular setting takes the whole new array as its values and the array's first
                // element as its selection.
                case SettingCardinality.Singular:
                    selectedSetting.Values = value;
                    selectedSetting.SelectedItem = value.First();
                    break;
                case SettingCardinality.Dropdown:
                    // A dropdown changes its selection only when the new value is one of its
                    // existing options. Otherwise it keeps its selection, and the method still
                    // goes on to rewrite the section.
                    if (selectedSetting.Values.Contains(value.First()))
                    {
                        selectedSetting.SelectedItem = value.First();
                    }
                    break;
                case SettingCardinality.Array:
                    // Array settings need exactly as many new values as they already hold. For
                    // example, a three-element array rejects a two-element update and returns
                    // false; matching lengths are copied element by element.
                    if (selectedSetting.Values.Length != value.Length)
                    {
                        return false;
                    }

                    for (int i = 0; i < selectedSetting.Values.Length; i++)
                    {
                        selectedSetting.Values[i] = value[i];
                    }
                    break;
            }

            // The full cached channel list, including the changed setting, is written back to the
            // tree through UpdateSettings, whose result is returned.
            return UpdateSettings(_settings[objectReferenceNames], out _, electronicsChannel);
        }

        /// <summary>
        /// Update JSON entry based off its name
        /// </summary>
        /// <param name="settingsNew"></param>
        /// <param name="entryName"></param>
        /// <returns></returns>
        private bool UpdateJsonEntry(List<Setting> settingsNew, string entryName, out API_Error error)
        {
            // Replaces the named section in the tree; success depends only on whether the list
            // conversion reported NO_ERROR.
            _root[entryName] = ParseSettingsListToJson(settingsNew, out error);
            return error == API_Error.NO_ERROR;
        }

        /// <summary>
        /// Update the linearisation data
        /// </summary>
        /// <param name="settingsNew"></param>
        /// <returns></returns>
        public bool UpdateLinearisation(List<Setting> settingsNew, out API_Error error, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { 
                                                  _root != null,
                                                  settingsNew.Count > 0
                                                },
                                              new API_Error[] { 
                                                  API_Error.JSON_NULL,
                                                  API_Error.EMPTY_PARAMETER
                                                },
                                              out error);

            if (validationResult.IsValid)
            {
                // The section key comes straight from the channel number, for example channel 1 on
                // a multi-channel device gives "Linearisation__h_ch1_"; single-channel devices use
                // "Linearisation__h_".
                string objectReferenceName = IsMultiChannel() ? "Linearisation__h_ch" + (int)channel + "_" : "Linearisation__h_";
                UpdateJsonEntry(settingsNew, objectReferenceName, out error);
                // The cache keeps the passed list instance, matching what was written to the tree.
                _linearisationData[objectReferenceName] = settingsNew;
            }

            return validationResult.IsValid;
        }


        /// <summary>
        /// Parse postfixes on setting names
        /// </summary>
        /// <param name="SettingName"></param>
        /// <returns></returns>
        public SettingTag[] ParsePostfixes(string SettingName, out API_Error error)
        {
            // An empty name yields EMPTY_PARAMETER and no tags.
            ValidationResult validationResult = EvneRexAPI_ErrorHandler.Check(
                                              new bool[] { SettingName != "" },
                                              new API_Error[] { API_Error.EMPTY_PARAMETER },
                                              out error);

            if (!validationResult.IsValid)
                return Array.Empty<SettingTag>();

            // The name is split on every underscore and the first two parts are skipped, so
            // postfixes start at the third part. For example, "measurementRange__h_ch2_" splits
            // into "measurementRange", "", "h", "ch2", "" and yields Hidden and Channel2.
            string[] attributes = SettingName.Split("_");
            List<SettingTag> tags = new();

            for (int i = 2; i < attributes.Length; i++)
            {
                // Empty parts, such as those produced by doubled or trailing underscores, carry no
                // tag.
                if (attributes[i] == "")
                    continue;

                // Unrecognised parts are ignored, and a part that appears twice adds its tag
                // twice.
                switch (attributes[i])
                {
                    case "dd":
                        tags.Add(SettingTag.Dropdown);
                        break;
                    case "h":
                        tags.Add(SettingTag.Hidden);
                        break;
                    case "ch1":
                        tags.Add(SettingTag.Channel1);
                        break;
                    case "ch2":
                        tags.Add(SettingTag.Channel2);
                        break;
                    case "ch3":
                        tags.Add(SettingTag.Channel3);
                        break;
                    case "ch4":
                        tags.Add(SettingTag.Channel4);
                        break;
                }
            }

            // Visible is added whenever no "h" part was found, so every setting is tagged either
            // Hidden or Visible; for example "mode__dd_" gives Dropdown and Visible.
            if (!tags.Contains(SettingTag.Hidden))
            {
                tags.Add(SettingTag.Visible);
            }

            return tags.ToArray();
        }

        /// <summary>
        /// Get the number of Channels on device by parsing device info
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfChannels()
        {
            // The info dictionary is rebuilt on each call, so every channel-dependent method
            // re-reads "Info".
            Dictionary<string, string> infoDict = GetInfoDictionary(out API_Error error);

            if (error == API_Error.NO_ERROR)
            {
                // A device without a "channels" entry counts as single-channel.
                if (infoDict.ContainsKey("channels"))
                {
                    // The value is read as a double and truncated, for example "2" gives 2; text
                    // that is not a number falls through to -1.
                    if (double.TryParse(infoDict["channels"], out var temp))
                    {
                        return (int)temp;
                    }
                }
                else
                {
                    return 1;
                }
            }

            // -1 also results when no document has been parsed.
            return -1;
        }

        /// <summary>
        /// Check if device is multi-channel
        /// </summary>
        /// <returns></returns>
        private bool IsMultiChannel()
        {
            // Any count of 1 or less, including the -1 error value, is treated as single-channel.
            return GetNumberOfChannels() > 1;
        }

        /// <summary>
        /// Get a JSON channel associated with enum key Channel
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        private int GetChannelIndex(ElectronicsChannel channel)
        {
            // Multi-channel indices are the channel number minus one, for example channel 2 gives
            // 1; single-channel devices always use index 0, whatever channel is passed.
            return IsMultiChannel() ? (int)channel - 1: 0;
        }

        #endregion
    }

}
