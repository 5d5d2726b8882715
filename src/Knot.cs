/*
 * Holds one node of an airport map: its position, optional naming and gate data, and the roads
 * attached to it. The string setters store a value only when it differs, then call PropertyChange,
 * which flags the airport as changed and raises PropertyChanged; gatetype is stored without
 * either. The two constructors decide how the JSON looks: empty defaults are written, while nulls
 * are left out.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace OSM2Airport
{
    public class Knot: INotifyPropertyChanged
    {
        public enum GateTypes { Holding = 2 }

        [JsonIgnore]
        int? _gatetype;
        [JsonIgnore]
        string _name;
        [JsonIgnore]
        string _sayname;
        [JsonIgnore]
        string _saved_gateroads;


        /// <summary>
        /// Null values are skipped on write, so a knot built by Knot(bool) leaves this key out of
        /// the JSON.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? gatetype 
        {
            get
            {
                return _gatetype;
            }
            set
            {
                _gatetype = value;
            }
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string saved_gateroads
        {
            get
            {
                return _saved_gateroads;
            }
            set
            {
                if (_saved_gateroads != value)
                {
                    _saved_gateroads = value;
                    PropertyChange("saved_gateroads");
                }
            }
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    PropertyChange("knot.name");
                }
            }
        }


        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string sayname
        {
            get
            {
                return _sayname;
            }

            set
            {
                if (_sayname != value)
                {
                    _sayname = value;
                    PropertyChange("knot.sayname");
                }
            }
        }
        [JsonIgnore]
        public double angle_out { get; set; }
        [JsonIgnore]
        public double length_out { get; set; }
        [JsonIgnore]
        public Road road { get; set; }
        /// <summary>
        /// Serialized together with the non-null properties above; the other public properties are
        /// JsonIgnore and exist only at runtime.
        /// </summary>
        public Pos pos { get; set; } = new Pos();
        [JsonIgnore]
        public List<Road> connections { get; set; } = new List<Road>();

        
        /// <summary>
        /// Each string field starts as null, so setting "" counts as a change and calls
        /// Airport.FlagChange three times during construction; gatetype 0 is written rather than
        /// omitted.
        /// </summary>
        public Knot()
        {
            saved_gateroads = "";
            name = "";
            sayname = "";
            gatetype = 0;
        }

        /// <summary>
        /// Setting null over fields that are already null changes nothing, so no notification or
        /// change flag is raised; the parameter is never read.
        /// </summary>
        public Knot(bool a)
        {
            saved_gateroads = null;
            name = null;
            sayname = null;
            gatetype = null;
        }
        
        void PosChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChange("pos." + e.PropertyName);
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Airport.FlagChange runs even when no handler is subscribed.
        /// </summary>
        private void PropertyChange(string propertyName)
        {
            Airport.FlagChange();
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Yields null when pos is null instead of throwing.
        /// </summary>
        internal Vector2 ToVector2()
        {
            return pos?.ToVector2();
        }
    }
}
