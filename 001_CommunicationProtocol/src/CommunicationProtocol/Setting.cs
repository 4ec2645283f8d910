namespace TalleZa
{
    /// <summary>
    /// Represents a setting on a microcontroller and defines how said settings are modificated (e.g. dropdowns, checkboxes, 2 element array etc)
    /// </summary>
    public class Setting
    {
        /// <summary>
        /// Constructor for a setting and does some error correction as it assumes the type defintion from the microcontroller is the ultimate truth.
        /// </summary>
        /// <param name="name">Exact name that needs to be send with the set command as well</param>
        /// <param name="values">Array of values. Only needs to be one value for a single value setting. Needs to be the range</param>
        /// <param name="tags">Data tags that tell the GUI how to display the settings info, needs at least one element</param>
        /// <param name="settingCardinality">Cardinality how to handle the setting and how is supposed to be displayed on the GUI</param>
        /// <param name="selectedItem">Only needed for dropdowns or singular settings. Everything else will be fetched from the value array</param>
        /// <param name="index">Only relevant for multi channel electronics, in order to get the correct command on a general level</param>
        public Setting(string name, object[] values, SettingTag[] tags, SettingCardinality settingCardinality, object selectedItem = null, int index = -1)
        {
            Name = name;
            SettingCardinality = settingCardinality;
            Tags = tags;
            SelectedItem = selectedItem;
            Index = index;
            Values = values;
            
            

            if(settingCardinality == SettingCardinality.Singular)
            {
                SelectedItem = values[0];
            }


        }



        public string Name { get; set; }
        public object[] Values { get; set; }
        public SettingTag[] Tags;
        public SettingCardinality SettingCardinality { get; set; }
        public object SelectedItem { get; set; }
        public int Index { get; set; }


        /// <summary>
        /// Creats the formated string that should be send as part of the command with the set command code as prefix
        /// </summary>
        /// <returns>A human readable string as well as easy to parse by the microcontroller</returns>
        public override string ToString()
        {
            switch (this.SettingCardinality)
            {
                case SettingCardinality.Singular:
                    return "The setting " + Name + " has the value " + SelectedItem;
                case SettingCardinality.Dropdown:

                    
                    if (!float.TryParse(Values[0].ToString(), out float _))
                    {
                        return "The setting " + Name + " is a boolean setting and the currently selected value is " + SelectedItem;
                    }
                    else
                    {
                        string range = "";
                        foreach (var element in Values)
                        {
                            range = range + element.ToString() + "; ";
                        }
                        return "The setting " + Name + " has the dropdown values " + range.Substring(0, range.Length - 2) + " and the currently selected item is " + SelectedItem;
                    }
                case SettingCardinality.Array:
                    string rangeArray = "[";
                    foreach(var element in Values)
                    {
                        rangeArray = rangeArray + element.ToString() + ", ";
                    }
                    rangeArray = rangeArray.Substring(0, rangeArray.Length -2) + "]";

                    return "The setting " + Name + " is an array and has the  values " + rangeArray;
                

             }

            return "The setting is malformed";
        }
    }
}
