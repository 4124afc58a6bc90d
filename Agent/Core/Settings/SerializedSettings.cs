using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Agent.Core.Settings
{
    /// <summary>
    /// Describes one setting: its range, default, list, editability, restart need and type. Every
    /// value is held as a string, so all types serialize the same way.
    /// </summary>
    public class SerializedSettings : IEquatable<SerializedSettings>
    {
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
        public string DefaultValue { get; set; }
        public Boolean AllowEditing { get; set; } = true;
        public bool RestartRequired { get; set; }
        /// <summary>
        /// Holds the enum name, so an instance made with the parameterless constructor reads as a
        /// String setting.
        /// </summary>
        public string DataType { get; set; } = SettingsDataType.String.ToString();

        /// <summary>
        /// For List settings, the allowed values are joined by ':', as in MaximumMessageLevel in
        /// SettingsDefaults.
        /// </summary>
        public string List { get; set; }
        
        public SerializedSettings()
        {

        }

        public SerializedSettings(string min, string max, string defaultValue, 
                                    string list, Boolean allowEdit, Boolean doRestart,
                                    SettingsDataType dataType)
        {
            this.MinValue = min;
            this.MaxValue = max;
            this.DefaultValue = defaultValue;

            this.AllowEditing = allowEdit;
            this.RestartRequired = doRestart;
            this.DataType = dataType.ToString();
            this.List = list;
        }

        public string GetJSON()
        {
            // Writes the public properties, so DataType appears as its enum name and not as a
            // number.
            return JsonConvert.SerializeObject(this);
        }

        #region IEquatable implementations 
        /// <summary>
        /// RestartRequired takes no part in the comparison, so two settings that differ only in it
        /// count as equal.
        /// </summary>
        public bool Equals(SerializedSettings other)
        {
            Boolean bEqual = true;
            
            if (other == null)
            {
                return false;
            }

            if (other == null)
            {
                return false;
            }

            //check all the nullable string stuff first
            if (CompareStringFields(this.MinValue, other.MinValue) == false)
            {
                return false;
            }

            if (CompareStringFields(this.MaxValue, other.MaxValue) == false)
            { 
                return false;
            }

            if (CompareStringFields(this.DefaultValue, other.DefaultValue) == false)
            {
                return false;
            }

            //check all the actual settings now
            if (this.AllowEditing.Equals(other.AllowEditing) == false)
            {
                return false;
            }
            
            // Plain string Equals, so the type names must match in case.
            if (this.DataType.Equals(other.DataType) == false)
            {
                return false;
            }

            if (CompareStringFields(this.List, other.List) == false)
            {
                return false;
            }

            return bEqual;
        }

        //this function compares 2 nullable string fields and determines if they are considered equal or not.
        //if data is not null in both then then result of a straight compare is returned
        //if both data in both are null then return true (they are considered null)
        //if both are the same but the value is not null then they are the same and return true
        //else return false (one has values and the other is null etc.
        private bool CompareStringFields(string sThisField, string sOtherField)
        {
            // Null and empty count as the same here, so "" matches null, while "a" does not match
            // null.
            if (string.IsNullOrEmpty(sThisField) && !string.IsNullOrEmpty(sOtherField))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(sThisField) && string.IsNullOrEmpty(sOtherField))
            {
                return false;
            }

            if (! string.IsNullOrEmpty(sThisField) && !string.IsNullOrEmpty(sOtherField))
            {
                // Ordinal, case-sensitive comparison.
                if (!sThisField.Equals(sOtherField))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion IEquatable implementations 
    }
}
