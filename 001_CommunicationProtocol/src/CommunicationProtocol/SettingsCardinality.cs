namespace TalleZa
{
    /// <summary>
    /// The way the Setting class should be handled
    /// </summary>
    public enum SettingCardinality
    {
        /// <summary>
        /// A setting with a single value and no range. GUI will mostly takle this as a text form
        /// </summary>
        Singular = 0,
        /// <summary>
        /// If the range of the setting is exists and Values the range is not null, it is assumed the setting is a dropown in the GUI
        /// </summary>
        Dropdown = 1,
        /// <summary>
        /// If the setting is supposed to be an array of values, values needs to hold the specific values and Value has to be null. 
        /// GUI will mostl likely take this as a form input with cooresponding labels
        /// </summary>
        Array = 2
    }
}
