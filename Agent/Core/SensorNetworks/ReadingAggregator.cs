using System;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// How the readings of one kind of host are summed into an aggregate, turned into the
    /// readings to store, and merged with readings already stored.
    /// </summary>
    public interface IAggregationHelper<TReading, THost>
    {
        TReading AddValues(TReading aggregateReading, TReading newReading);
        TReading[] GetAggregatedReading(TReading aggregateReading, int readingsInTotal, TimeSpan aggregationSpan);
        TReading[] MergeReadings(TReading[] existingReadings, TReading[] newReadings);
        TReading GetZeroReading(THost sensorHostInfo, DateTime time);
        bool NeedsMerging { get; }
    }

    /// <summary>
    /// Collects the readings one host proxy receives until the recorder takes them with
    /// GetNextAggregate; THelper decides how they are combined.
    /// </summary>
    public class ReadingAggregator<TReading, THost, THelper>
        where TReading : ISensorHostReading
        where THost : ISensorHostInfo
        where THelper : IAggregationHelper<TReading, THost>, new()
    {
        private readonly ISensorHostProxy<THost> _hostProxy;
        private readonly THelper _helper = new THelper();
        private readonly object _lock = new object();
        private TReading _aggregate;
        private int _count;
        private DateTime _firstTime;
        private DateTime _lastTime;

        public ReadingAggregator(ISensorHostProxy<THost> hostProxy)
        {
            _hostProxy = hostProxy;
        }

        public THost Host => _hostProxy.HostInfo;

        public Guid HostId => Host.HostId;

        public bool NeedsMerging => _helper.NeedsMerging;

        /// <summary>
        /// Readings received since the last GetNextAggregate.
        /// </summary>
        public int CurrentCount
        {
            get { lock (_lock) { return _count; } }
        }

        public void ReadingReceived(TReading reading)
        {
            lock (_lock)
            {
                if (_count == 0)
                {
                    _aggregate = _helper.GetZeroReading(Host, reading.Time);
                    _firstTime = reading.Time;
                }
                _aggregate = _helper.AddValues(_aggregate, reading);
                _lastTime = reading.Time;
                _count++;
            }
        }

        /// <summary>
        /// Hands over what was received since the last call and starts a new aggregate; null when
        /// nothing was received.
        /// </summary>
        public TReading[] GetNextAggregate()
        {
            lock (_lock)
            {
                if (_count == 0)
                {
                    return null;
                }
                var readings = _helper.GetAggregatedReading(_aggregate, _count, _lastTime - _firstTime);
                _aggregate = default(TReading);
                _count = 0;
                return readings;
            }
        }

        public TReading[] MergeReadings(TReading[] existingReadings, TReading[] newReadings)
        {
            return _helper.MergeReadings(existingReadings, newReadings);
        }
    }
}
