#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;



#endregion

namespace BACDoor
{
    /// <summary>
    /// Serializable layout for one nested tab: its parameter lists, grid sizes and group name, kept
    /// in step with a ParameterGroup via the handlers below.
    /// </summary>
    public class InnerTab
    {
        public List<ScreenGroupItem> ReadOnly = new List<ScreenGroupItem>();
        public List<ScreenGroupItem> Write = new List<ScreenGroupItem>();
        public List<ScreenGroupItem> Temp = new List<ScreenGroupItem>();

        private string _guid;

        /// <summary>
        /// Excluded from XML, so each loaded instance gets a new id on first read.
        /// </summary>
        [XmlIgnore]
        public string GUID
        {
            get
            {
                // Generated lazily once and then stable for the life of the instance; null or
                // empty assigned later causes a fresh id.
                _guid = string.IsNullOrEmpty(_guid) ? Guid.NewGuid().ToString() : _guid;
                return _guid;
            }
            set
            {
                _guid = value;
            }
        }


        /// <summary>
        /// Copies the changed row or column size from a ParameterGroup so it is saved with the tab;
        /// other senders and properties are ignored.
        /// </summary>
        public void OnLayoutRatioChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            var p = sender as ParameterGroup;
            if (p == null) return;
            if (e.PropertyName.Equals("Row1Height"))
                Row1Height = p.Row1Height.Value;
            else if(e.PropertyName.Equals("Row2Height"))
                Row2Height = p.Row2Height.Value;
            else if (e.PropertyName.Equals("Column1Width"))
                Column1Width = p.Column1Width.Value;
            else if (e.PropertyName.Equals("Column2Width"))
                Column2Width = p.Column2Width.Value;
        }

        public double Row1Height { get; set; }
        public double Row2Height { get; set; }
        public double Column1Width { get; set; }
        public double Column2Width{ get; set; }

        public string GroupName{ get; set; }

        /// <summary>
        /// Mirrors the ParameterGroup's GroupName when that property changes.
        /// </summary>
        public void GetNewGroupName(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "GroupName")
            {
                var p = sender as ParameterGroup;
                if (p != null)
                {
                    GroupName = p.GroupName;
                }
            }
        }

    }
}
