/*
 * Holds one assignment of a sensor to a node, with a start date, end date, deleted flag and
 * attached flag. Some setters raise PropertyChanged so bound listeners can refresh. SensorKey is
 * rebuilt as "node~sensor" whenever either id is set.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Agent.GeoNet.General
{
    public class Assignment : INotifyPropertyChanged
    {
        private Guid _sensorId;
        private Guid _nodeId;
        private DateTime _startDate;
        private DateTime _endDate;

        public event PropertyChangedEventHandler PropertyChanged;

        public Assignment()
        {
        }

        /// <summary>
        /// Sets StartDate to midnight UTC of the current day, so a call at 15:30 UTC gives 00:00
        /// UTC of that day. EndDate starts at DateTime.MinValue while CurrentlyAttached is true.
        /// </summary>
        public Assignment(Guid sensorId, Guid hostId)
        {
            this.Deleted = 0;
            this.SensorId = sensorId;
            this.NodeId = hostId;
            this.SensorKey = string.Format("{0}~{1}", hostId, sensorId);
            var now = DateTime.UtcNow;
            this.StartDate = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Utc);
            this.EndDate = DateTime.MinValue;
            this.CurrentlyAttached = true;
        }

        /// <summary>
        /// CallerMemberName fills in the caller's name only when no argument is given; the setters
        /// pass names explicitly so one setter can report two properties.
        /// </summary>
        private void Notify([CallerMemberName] string name = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public int Id { get; set; }
        public int Deleted { get; set; }
        public Guid SensorId
        {
            get => this._sensorId;
            set
            {
                this._sensorId = value;
                // The node id comes first, so node A and sensor B give "A~B".
                this.SensorKey = string.Format("{0}~{1}", this.NodeId, this.SensorId);
                this.Notify("SensorId");
                // SensorKey's own setter raises no event, so its change is reported here.
                this.Notify("SensorKey");
            }
        }
        public Guid NodeId
        {
            get => this._nodeId;
            set
            {
                this._nodeId = value;
                this.SensorKey = string.Format("{0}~{1}", this.NodeId, this.SensorId);
            }
        }
        public string SensorKey { get; set; }
        public DateTime StartDate
        {
            get => this._startDate;
            set
            {
                this._startDate = value;
                this.Notify("StartDate");
            }
        }
        public DateTime EndDate
        {
            get => this._endDate;
            set
            {
                this._endDate = value;
                this.Notify("EndDate");
            }
        }
        public bool CurrentlyAttached { get; set; }
    }
}
