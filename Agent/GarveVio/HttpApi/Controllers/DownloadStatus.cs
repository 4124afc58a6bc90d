/*
 * Tracks a network id and its available reading count, and notifies listeners whenever the count
 * is assigned.
 */
using System;
using System.ComponentModel;

namespace Agent.GarveVio.HttpApi.Controllers
{
    public class DownloadStatus : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int _readingsAvailable;

        public DownloadStatus(Guid id, int readings)
        {
            this.NetworkId = id;
            // No handler can be attached during construction, so this assignment raises nothing.
            this.ReadingsAvailable = readings;
        }

        public Guid NetworkId { get; set; }
        public int ReadingsAvailable
        {
            get => this._readingsAvailable;
            set
            {
                this._readingsAvailable = value;
                // Fires on every assignment, even when the value is unchanged; changes to
                // NetworkId notify nobody.
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReadingsAvailable"));
            }
        }
    }
}
