using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Channels;

namespace TalleZa
{
    /// <summary>
    /// Wrapper that drives EvneRexAPI over serial with brasaRo on the Single channel. _evneRexAPI
    /// is created only in Connect, so Connect must come first.
    /// </summary>
    public class ValtetroAPI
    {
        private EvneRexAPI  _evneRexAPI;

        /// <summary>
        /// Holds all the values where you can set previously stored values
        /// </summary>
        public enum ConfigurableValue
        {
            /// <summary>
            /// Each Description is resolved through GetDescription and used as the device JSON
            /// property name, so it must match that name exactly.
            /// </summary>
            [Description("firmwareVersion")]
            Firmware,
            [Description("macAdress")]
            MacAddress,
            [Description("serialNumber")]
            SerialNumber,
            [Description("factoryLinearized")]
            FactoryLinearization,
            [Description("enableSensorLinearisation")]
            EnableSensorLinearisation,
            [Description("outputRangeCurrent_mA_")]
            OutputRangeCurrent,
            [Description("outputRangeVoltage_V_")]
            OutputRangeVoltage,
            [Description("carrierAmplitude_Vrms_")]
            CarrierAmplitude,
            [Description("carrierFrequency_Hz_")]
            CarrierFrequency,
            [Description("currentOutput")]
            CurrentOutput,
            [Description("enableAlarm")]
            EnableAlarm,
            [Description("alarmThreshold")]
            AlarmThreshold,
            [Description("switchingOutput1Threshold")]
            SwitchingOutput1Threshold,
            [Description("switchingOutput1Hysteresis")]
            SwitchingOutput1Hysteresis,
            [Description("invertSwitchingOutput1")]
            InvertOutput1,
            [Description("invertOutput__h_")]
            InvertSignalRange
        }
        
        /// <summary>
        /// Holds all the commands which can be executed in the interface
        /// </summary>
        public enum ValtetroAPICommand
        {
            [Description("setStartOfRange")]
            SetStartOfUserRange,
            [Description("setEndOfRange")]
            SetEndOfUserRange,
            [Description("setSwitchingOutput1Threshold")]
            SetSwitchingOutput1Threshold,
            [Description("invertSwitchingOutput1Direction")]
            InvertSwitchingOutput1,
            [Description("factoryReset")]
            FactoryReset,
            [Description("startCalibration__h_")]
            StartCalibration,
            [Description("setCalibrationPoint__h_")]
            SetClibrationPoint,
            [Description("stopCalibration__h_")]
            StopCalibration
        }

        public ValtetroAPI()
        {
        }

        /// <summary>
        /// Tries to connect to the communication port
        /// </summary>
        /// <param name="port">communication port</param>
        public bool Connect(string port)
        {
           
            // Uses a timeout of 8 and debug mode off, and connects with keep-alive disabled.
            _evneRexAPI = new EvneRexAPI(port, 8, false, TransportProtocol.Serial, CommunicationProtocol.brasaRo);
            
            return _evneRexAPI.Connect(false, out API_Error api_Error);
        }

        /// <summary>
        /// Disconnects from the communication port
        /// </summary>
        public bool Disconnect()
        {
            return (_evneRexAPI.ClosePort(DisconnectReason.ManualDisconnect) == API_Error.NO_ERROR);
        }

        public bool SetCalibrationParameters(int numPoints, float measuringDistance)
        {
            // The point count is widened to float and stored under numberOfCalibrationPoints. The
            // result reflects only whether SendJson succeeded.
            _evneRexAPI.SetCalibrationParameters(numPoints, measuringDistance, "numberOfCalibrationPoints", ElectronicsChannel.Single, out API_Error error);
            
            return (_evneRexAPI.SendJson() == API_Error.NO_ERROR);
        }

        /// <summary>
        /// Will return the received value as type T
        /// </summary>
        /// <param name="cv">Which parameter should be read</param>
        /// <returns>the value as type T</returns>
        public T GetParameter<T>(ConfigurableValue cv)
        {


            var s = _evneRexAPI.GetJsonElementByPropertyName(EvneRexAPI_ErrorHandler.GetDescription(cv), ElectronicsChannel.Single);
              
            Type t = typeof(T);
            
            // Parsing depends on T. bool.Parse accepts "True" or "false" in any case and throws
            // otherwise. float parsing uses the invariant culture, so "1.5" parses on any locale.
            // Other types go through Convert.ChangeType.
            return t switch
            {
                not null when t == typeof(bool) => (T)(object)bool.Parse(s),
                not null when t == typeof(string) => (T)(object)s,
                not null when t == typeof(float) => (T)(object)float.Parse(s, CultureInfo.InvariantCulture),
                not null when t == typeof(float[]) => (T)(object)ParseArray(s),
                _ => (T)Convert.ChangeType(s, t, CultureInfo.InvariantCulture)
            };
        }
        
        /// <summary>
        /// Sends a command to the sensor
        /// </summary>
        /// <param name="cmd">Which command to execute</param>
        public bool SendCommand(ValtetroAPICommand cmd)
        {
             return _evneRexAPI.SendCommand(EvneRexAPI_ErrorHandler.GetDescription(cmd), ElectronicsChannel.Single) == API_Error.NO_ERROR;
        }
        
        public bool SendCommand(ValtetroAPICommand cmd, float position)
        {
            return _evneRexAPI.SendCommand(EvneRexAPI_ErrorHandler.GetDescription(cmd), position, ElectronicsChannel.Single) == API_Error.NO_ERROR;
        }
        
        
        /// <summary>
        /// With this function you can send data to the sensor without having to parse the command yourself
        /// </summary>
        /// <param name="cv">Which parameter should be changed</param>
        /// <param name="value">the value as object which should be sent to the sensor</param>
        public bool SetParameter(ConfigurableValue cv, object[] value, ElectronicsChannel channel = ElectronicsChannel.Single)
        {
            var s = EvneRexAPI_ErrorHandler.GetDescription(cv);
            
            // The local JSON is updated first and sent to the device only if that update
            // succeeded.
            if(_evneRexAPI.UpdateSingularSetting(s, value, channel))
                return _evneRexAPI.SendJson() == API_Error.NO_ERROR;
            
            return false;
        }
        /// <summary>
        /// Private helper function for parsing an array out of a string
        /// </summary>
        /// <param name="array">Array as string, for example "[10 20 30]"</param>
        private float[] ParseArray(string array)
        {
            List<float> output = new List<float>();
            
            string[] strippedArray = array.Split(' ');

            foreach (string value in strippedArray)
            {
                if (float.TryParse(value.Trim('[').Trim(']').Trim(), CultureInfo.InvariantCulture, out var outputValue))
                {
                    output.Add(outputValue);
                }
                else
                {
                    return Array.Empty<float>();
                }
            }

            return output.ToArray();
        }
    }
}
