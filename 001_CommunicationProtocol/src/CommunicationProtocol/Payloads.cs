namespace TalleZa
{
    /// <summary>
    /// Some OPCodes have to be sent with a 1Byte* payload to set the micrcontroller correctly
    /// Non listed OPCodes have defaulted to 0x00
    /// </summary>
    public enum Payload : byte
    {
        SetStartOfRange = 1, 
        SetEndOfRange = 2,
        Invert = 3,
        StartCalibration = 4,
        SetCalibrationPoint =5,
        StopCalibration = 6,
        FactoryReset = 7,
        StartOutputVoltageCalibration = 9,
        StopOutputVoltageCalibration = 10,
        StartOutputCurrentCalibration = 12,
        StopOutputCurrentCalibration = 13,
        StartInputADCCalibration = 14,   
        StopInputADCCalibration = 15,  
    }
}
