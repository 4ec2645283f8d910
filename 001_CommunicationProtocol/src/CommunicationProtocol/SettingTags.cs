namespace TalleZa
{
    /// <summary>
    /// A list of available tags that the GUI should derive specific behaviors from. 
    /// </summary>
    public enum SettingTag {

        /// <summary>
        /// Hidden for the GUI and will not be displayed in the client
        /// </summary>
        Hidden = 1,
        /// <summary>
        /// Visible in the GUI
        /// </summary>
        Visible = 2,
        /// <summary>
        /// Representing a dropdown for GUI
        /// </summary>
        Dropdown = 3 ,
        /// <summary>
        /// Visible in the GUI for channel 1
        /// </summary>
        Channel1 = 4,
        /// <summary>
        /// Visible in the GUI for channel 2
        /// </summary>
        Channel2 = 5,
        /// <summary>
        /// Visible in the GUI for channel 3
        /// </summary>
        Channel3 = 6,
        /// <summary>
        /// Visible in the GUI for channel 4
        /// </summary>
        Channel4 = 7
     }
}
