/*
 * Exposes device settings and commands as native entry points through UnmanagedCallersOnly
 * exports. Each export takes a port number, opens a fresh ValtetroAPI connection on "COM" plus
 * that number, performs one get, set or command, and disconnects, so no connection state survives
 * between calls. Failures, a failed connection included, are caught and turned into sentinel
 * results: false for booleans, NaN for floats and -1 for buffer getters. Buffer getters follow a
 * size-query convention in which a null or too-small buffer returns the byte count needed without
 * writing anything. The assembly-wide DisableRuntimeMarshalling lets bool appear in these
 * signatures as a plain one-byte value.
 */
using System;
using System.Text;

[assembly: System.Runtime.CompilerServices.DisableRuntimeMarshalling]

namespace TalleZa
{
    public static class EvneRexAPI_DLL
    {

        /// <summary>
        /// Only this export names a calling convention (cdecl); the others use the platform
        /// default. Writes the firmware string as NUL-terminated UTF-8, with return values as
        /// described at GetStringSetting.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetFirmwareVersion", CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
        public static unsafe int GetFirmwareVersion(int port, byte* buffer, int bufferSize)
        {
            return GetStringSetting(port, buffer, bufferSize, ValtetroAPI.ConfigurableValue.Firmware);
        }


        /// <summary>
        /// Same buffer protocol as GetFirmwareVersion, for the MAC address string.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetMacAddress")]
        public static unsafe int GetMacAddress(int port, byte* buffer, int bufferSize)
        {
            return GetStringSetting(port, buffer, bufferSize, ValtetroAPI.ConfigurableValue.MacAddress);

        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetSerialNumber")]
        public static unsafe int GetSerialNumber(int port, byte* buffer, int bufferSize)
        {
            return GetStringSetting(port, buffer, bufferSize, ValtetroAPI.ConfigurableValue.SerialNumber);
        }

        /// <summary>
        /// Returns a one-byte bool; false means either that the setting is off or that the read
        /// failed, since GetBooleanSetting maps errors to false.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetFactoryLinearized")]
        public static bool GetFactoryLinearized(int port)
        {
            return GetBooleanSetting(port, ValtetroAPI.ConfigurableValue.FactoryLinearization);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetSensorLinearisationEnabled")]
        public static bool GetSensorLinearisationEnabled(int port)
        {
            return GetBooleanSetting(port, ValtetroAPI.ConfigurableValue.EnableSensorLinearisation);
        }

        /// <summary>
        /// True only when the device call reports success; connection errors and exceptions give
        /// false.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetSensorLinearisationEnabled")]
        public static bool SetSensorLinearisationEnabled(int port, bool newValue)
        {
            return SetBooleanSetting(port, newValue, ValtetroAPI.ConfigurableValue.EnableSensorLinearisation);
        }

        /// <summary>
        /// Fills 8 bytes with the lower and upper border as two floats, as laid out in
        /// GetFloatArray.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetOutputRangeCurrent")]
        public static unsafe int GetOutputRangeCurrent(int port, byte* buffer, int bufferSize)
        {
            return GetFloatArray(port, buffer, bufferSize, ValtetroAPI.ConfigurableValue.OutputRangeCurrent);
        }

        /// <summary>
        /// Passes the borders as a two-element array, lower border first.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetOutputRangeCurrent")]
        public static bool SetOutputRangeCurrent(int port, float lowerBorder, float upperBorder)
        {
            return SetSetting(port, [lowerBorder, upperBorder], ValtetroAPI.ConfigurableValue.OutputRangeCurrent);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetOutputRangeVoltage")]
        public static unsafe int GetOutputRangeVoltage(int port, byte* buffer, int bufferSize)
        {
            return GetFloatArray(port, buffer, bufferSize, ValtetroAPI.ConfigurableValue.OutputRangeVoltage);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetOutputRangeVoltage")]
        public static bool SetOutputRangeVoltage(int port, float lowerBorder, float upperBorder)
        {
            return SetSetting(port, [lowerBorder, upperBorder], ValtetroAPI.ConfigurableValue.OutputRangeVoltage);
        }

        /// <summary>
        /// Returns NaN when the connection or the read fails, so native callers test with isnan
        /// rather than by comparing values.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetCarrierAmplitude")]
        public static float GetCarrierAmplitude(int port)
        {
            return GetFloatSetting(port, ValtetroAPI.ConfigurableValue.CarrierAmplitude);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetCarrierAmplitude")]
        public static bool SetCarrierAmplitude(int port, float newValue)
        {
            return SetSetting(port, [newValue], ValtetroAPI.ConfigurableValue.CarrierAmplitude);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetCarrierFrequency")]
        public static float GetCarrierFrequency(int port)
        {
            return GetFloatSetting(port, ValtetroAPI.ConfigurableValue.CarrierFrequency);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetCarrierFrequency")]
        public static bool SetCarrierFrequency(int port, float newValue)
        {
            return SetSetting(port, [newValue], ValtetroAPI.ConfigurableValue.CarrierFrequency);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetCurrentOutput")]
        public static bool GetCurrentOutput(int port)
        {
            return GetBooleanSetting(port, ValtetroAPI.ConfigurableValue.CurrentOutput);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetCurrentOutput")]
        public static bool SetCurrentOutput(int port, bool newValue)
        {
            return SetBooleanSetting(port, newValue, ValtetroAPI.ConfigurableValue.CurrentOutput);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetAlarmEnabled")]
        public static bool GetAlarmEnabled(int port)
        {
            return GetBooleanSetting(port, ValtetroAPI.ConfigurableValue.EnableAlarm);
        }

        /// <summary>
        /// Like SetAlarm1Inverted, goes through SetSetting with the bool boxed in a one-element
        /// array rather than through SetBooleanSetting.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetAlarmEnabled")]
        public static bool SetAlarmEnabled(int port, bool newValue)
        {
            return SetSetting(port, [newValue], ValtetroAPI.ConfigurableValue.EnableAlarm);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetAlarmThreshold")]
        public static float GetAlarmThreshold(int port)
        {
            return GetFloatSetting(port, ValtetroAPI.ConfigurableValue.AlarmThreshold);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetAlarmThreshold")]
        public static bool SetAlarmThreshold(int port, float newValue)
        {
            return SetSetting(port, [newValue], ValtetroAPI.ConfigurableValue.AlarmThreshold);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetSwitchingOutput1Threshold")]
        public static float GetSwitchingOutput1Threshold(int port)
        {
            return GetFloatSetting(port, ValtetroAPI.ConfigurableValue.SwitchingOutput1Threshold);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetSwitchingOutput1Threshold")]
        public static bool SetSwitchingOutput1Threshold(int port, float newValue)
        {
            return SetSetting(port, [newValue], ValtetroAPI.ConfigurableValue.SwitchingOutput1Threshold);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetSwitchingOutput1Hysteresis")]
        public static float GetSwitchingOutput1Hysteresis(int port)
        {
            return GetFloatSetting(port, ValtetroAPI.ConfigurableValue.SwitchingOutput1Hysteresis);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetSwitchingOutput1Hysteresis")]
        public static bool SetSwitchingOutput1Hysteresis(int port, float newValue)
        {
            return SetSetting(port, [newValue], ValtetroAPI.ConfigurableValue.SwitchingOutput1Hysteresis);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "GetAlarm1Inverted")]
        public static bool GetAlarm1Inverted(int port)
        {
            return GetBooleanSetting(port, ValtetroAPI.ConfigurableValue.InvertOutput1);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "SetAlarm1Inverted")]
        public static bool SetAlarm1Inverted(int port, bool newValue)
        {
            return SetSetting(port, [newValue], ValtetroAPI.ConfigurableValue.InvertOutput1);
        }

        /// <summary>
        /// Command exports carry no payload and return the device call's result, or false on any
        /// failure.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "CommandSetStartOfRange")]
        public static bool CommandSetStartOfRange(int port)
        {
            return SendCommand(port, ValtetroAPI.ValtetroAPICommand.SetStartOfUserRange);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "CommandSetEndOfRange")]
        public static bool CommandSetEndOfRange(int port)
        {
            return SendCommand(port, ValtetroAPI.ValtetroAPICommand.SetEndOfUserRange);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "CommandSetSwitchingOutput1Threshold")]
        public static bool CommandSetSwitchingOutput1Threshold(int port)
        {
            return SendCommand(port, ValtetroAPI.ValtetroAPICommand.SetSwitchingOutput1Threshold);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "CommandInvertSwitchingOutput1")]
        public static bool CommandInvertSwitchingOutput1(int port)
        {
            return SendCommand(port, ValtetroAPI.ValtetroAPICommand.InvertSwitchingOutput1);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "CommandFactoryReset")]
        public static bool CommandFactoryReset(int port)
        {
            return SendCommand(port, ValtetroAPI.ValtetroAPICommand.FactoryReset);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "CommandStartCalibration")]
        public static bool CommandStartCalibration(int port)
        {
            return SendCommand(port, ValtetroAPI.ValtetroAPICommand.StartCalibration);
        }

        /// <summary>
        /// The only command with a value: the position float travels with the command through the
        /// float overload of SendCommand.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "CommandSetCalibrationPoint")]
        public static bool CommandSetCalibrationPoint(int port, float position)
        {
            return SendCommand(port, position, ValtetroAPI.ValtetroAPICommand.SetClibrationPoint);
        }

        [System.Runtime.InteropServices.UnmanagedCallersOnly(EntryPoint = "CommandStopCalibration")]
        public static bool CommandStopCalibration(int port)
        {
            return SendCommand(port, ValtetroAPI.ValtetroAPICommand.StopCalibration);
        }

        /// <summary>
        /// Opens a new connection on every call; on failure it prints a message and returns null
        /// instead of throwing.
        /// </summary>
        private static ValtetroAPI GetApi(int port)
        {
            // Port 3 gives "COM3"; the number is not checked, so 0 or a negative value gives names
            // such as "COM0" or "COM-1".
            string comPortString = "COM" + (port);
            ValtetroAPI api = new ValtetroAPI();

            if (!api.Connect(comPortString))
            {
                Console.WriteLine("Connection failed ");
                return null;
            }
            else
            {
                return api;
            }
        }

        /// <summary>
        /// When GetApi returns null, the member call on api throws and the catch turns that into
        /// false.
        /// </summary>
        private static bool SetBooleanSetting(int port, bool newValue, ValtetroAPI.ConfigurableValue cv)
        {
            ValtetroAPI api = null;
            try
            {
                api = GetApi(port);
                bool returnValue = api.SetParameter(cv, [newValue], ElectronicsChannel.Single);
                // Disconnects on the success path; the catch repeats this for the failure path, so
                // an open connection is closed either way.
                api.Disconnect();
                return returnValue;
            }
            catch (Exception)
            {
                // api is still null if GetApi failed, hence the null-conditional call.
                api?.Disconnect();
                return false;
            }
        }
        /// <summary>
        /// newValue goes unchanged as the parameter array, e.g. [lower, upper] for output ranges or
        /// [value] for single settings, always on ElectronicsChannel.Single.
        /// </summary>
        private static bool SetSetting(int port, object[] newValue, ValtetroAPI.ConfigurableValue cv)
        {
            ValtetroAPI api = null;
            try
            {
                api = GetApi(port);
                bool returnValue = api.SetParameter(cv, newValue, ElectronicsChannel.Single);
                api.Disconnect();
                return returnValue;
            }
            catch (Exception)
            {
                api?.Disconnect();
                return false;
            }
        }
        /// <summary>
        /// Any exception, a failed connection included, yields false.
        /// </summary>
        private static bool GetBooleanSetting(int port, ValtetroAPI.ConfigurableValue cv)
        {
            ValtetroAPI api = null;
            try
            {
                api = GetApi(port);
                bool returnValue = api.GetParameter<bool>(cv);
                api.Disconnect();
                return returnValue;
            }
            catch (Exception)
            {
                api?.Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Any exception, a failed connection included, yields NaN.
        /// </summary>
        private static float GetFloatSetting(int port, ValtetroAPI.ConfigurableValue cv)
        {
            ValtetroAPI api = null;
            try
            {
                api = GetApi(port);
                float returnValue = api.GetParameter<float>(cv);
                api.Disconnect();
                return returnValue;
            }
            catch (Exception)
            {
                api?.Disconnect();
                return float.NaN;
            }
        }
        /// <summary>
        /// Two-call protocol: pass a null buffer to learn the size, then call again with at least
        /// that many bytes. For "1.2.3", requiredLength is 6; a 4-byte buffer returns 6 and
        /// receives nothing, a 16-byte buffer receives "1.2.3\0" and the call returns 5.
        /// </summary>
        private static unsafe int GetStringSetting(int port, byte* buffer, int bufferSize, ValtetroAPI.ConfigurableValue cv)
        {
            ValtetroAPI api = null;
            try
            {
                api = GetApi(port);
                string returnValue = api.GetParameter<string>(cv);
                // The extra byte is for the NUL terminator written below.
                int requiredLength = Encoding.UTF8.GetByteCount(returnValue) + 1;

                // A null pointer or short buffer is a size query: nothing is written and the
                // required size comes back.
                if ((nint)buffer == 0 || bufferSize < requiredLength)
                {
                    api.Disconnect();
                    return requiredLength;
                }

                // bufferSize is at least requiredLength here, so the encoded bytes and the
                // terminator both fit.
                int bytesWritten = Encoding.UTF8.GetBytes(returnValue, new Span<byte>(buffer, bufferSize));

                // The check above keeps bytesWritten at most bufferSize - 1, so this index is in
                // range.
                buffer[bytesWritten] = 0;

                api.Disconnect();
                // Success returns the string length without the terminator, one less than the
                // size-query result.
                return bytesWritten;
            }
            catch (Exception)
            {
                api?.Disconnect();
                // On failure the whole caller buffer is zeroed, so it holds no partial string, and
                // -1 is returned.
                if ((nint)buffer != 0) new Span<byte>(buffer, bufferSize).Clear();
                return -1;
            }
        }

        /// <summary>
        /// Writes two floats as 8 raw bytes in host order, element 0 at offset 0 and element 1 at
        /// offset 4.
        /// </summary>
        private static unsafe int GetFloatArray(int port, byte* buffer, int bufferSize, ValtetroAPI.ConfigurableValue cv)
        {
            ValtetroAPI api = null;
            try
            {
                api = GetApi(port);
                float[] returnValue = api.GetParameter<float[]>(cv);
                // Fixed at two 4-byte floats.
                int requiredLength = 8;

                // Both this size query and a successful write return 8, so callers tell them apart
                // only by whether they passed a buffer of at least 8 bytes.
                if ((nint)buffer == 0 || bufferSize < requiredLength)
                {
                    api.Disconnect();
                    return requiredLength;
                }

                // An array with fewer than two elements throws here and ends on the -1 path.
                BitConverter.TryWriteBytes(new Span<byte>(buffer, 4), returnValue[0]);
                BitConverter.TryWriteBytes(new Span<byte>(buffer + 4, 4), returnValue[1]);

                api.Disconnect();
                return requiredLength;
            }
            catch (Exception)
            {
                api?.Disconnect();
                // Zeroes the buffer on failure, as GetStringSetting does.
                if ((nint)buffer != 0) new Span<byte>(buffer, bufferSize).Clear();
                return -1;
            }
        }

        /// <summary>
        /// Sends a command without a value and reports the device call's result; false also covers
        /// connection failures.
        /// </summary>
        private static bool SendCommand(int port, ValtetroAPI.ValtetroAPICommand cmd)
        {
            ValtetroAPI api = null;
            try
            {
                api = GetApi(port);
                bool returnValue = api.SendCommand(cmd);
                api.Disconnect();
                return returnValue;
            }
            catch (Exception)
            {
                api?.Disconnect();
                return false;
            }
        }
        private static bool SendCommandWithoutDisconnect(int port, ValtetroAPI.ValtetroAPICommand cmd)
        {
            try
            {
                ValtetroAPI api = GetApi(port);
                bool returnValue = api.SendCommand(cmd);
                return returnValue;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Overload for commands that carry one float, used by CommandSetCalibrationPoint.
        /// </summary>
        private static bool SendCommand(int port, float position, ValtetroAPI.ValtetroAPICommand cmd)
        {
            ValtetroAPI api = null;
            try
            {
                api = GetApi(port);
                bool returnValue = api.SendCommand(cmd, position);
                api.Disconnect();
                return returnValue;
            }
            catch (Exception)
            {
                api?.Disconnect();
                return false;
            }
        }

        private static bool SetNumCalibPoints(int port, int calibPoints, float distance)
        {
            ValtetroAPI api = null;
            try
            {
                api = GetApi(port);
                bool returnValue = api.SetCalibrationParameters(calibPoints, distance);
                api.Disconnect();
                return returnValue;
            }
            catch (Exception)
            {
                api?.Disconnect();
                return false;
            }
        }
    }
}
