using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.Services;
using Agent.Core.Settings;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// One sensor network as the pollers and recorders see it: its live hosts and when they were
    /// last refreshed.
    /// </summary>
    public interface ISensorNetworkService<THost> : IApplicationService where THost : ISensorHostInfo
    {
        bool IsEnabled { get; set; }
        DateTime LastRefreshTime { get; set; }
        List<ISensorHostProxy<THost>> SensorHosts { get; }
        void UpdateSensorHostCollection();
    }

    /// <summary>
    /// Base of a network service: finds the hosts that are live on the network, gives each the
    /// identity of its stored host (a host not stored yet is added), and keeps them as SensorHosts.
    /// </summary>
    public abstract class SensorNetworkServiceBase<THost> : ApplicationServiceBase, ISensorNetworkService<THost>
        where THost : class, ISensorHostInfo
    {
        private readonly ISensorHostInfoRepository _hostInfoRepository;
        private readonly Func<THost, THost, bool> _sameHost;

        protected SensorNetworkServiceBase(ISensorHostInfoRepository hostInfoRepository, ISettingsProvider settingsProvider,
            Func<THost, THost, bool> sameHost)
        {
            _hostInfoRepository = hostInfoRepository;
            SettingsProvider = settingsProvider;
            _sameHost = sameHost;
            SensorHosts = new List<ISensorHostProxy<THost>>();
        }

        protected ISettingsProvider SettingsProvider { get; }

        public bool IsEnabled { get; set; } = true;

        public DateTime LastRefreshTime { get; set; }

        public List<ISensorHostProxy<THost>> SensorHosts { get; private set; }

        /// <summary>
        /// The stored HostType of this network's hosts.
        /// </summary>
        public abstract string HostType { get; }

        /// <summary>
        /// The stored HostSubType of this network's hosts.
        /// </summary>
        public abstract string HostSubtype { get; protected set; }

        public abstract string Description { get; }

        protected abstract ISensorHostProxy<THost>[] DiscoverLiveSensorHosts();

        protected abstract ISensorHostProxy<THost>[] UpdateLiveProxies(uint serialNumber);

        public void UpdateSensorHostCollection()
        {
            StoreSensorHosts(DiscoverLiveSensorHosts());
        }

        /// <summary>
        /// A live host takes the HostId of the stored host it matches and is merged with it (the
        /// stored values win); an unmatched one gets a new HostId and is stored as it is.
        /// </summary>
        protected void StoreSensorHosts(ISensorHostProxy<THost>[] liveHosts)
        {
            var storedHosts = _hostInfoRepository.GetHostInfos(HostType, HostSubtype).OfType<THost>().ToList();
            foreach (var liveHost in liveHosts)
            {
                var storedHost = storedHosts.FirstOrDefault(h => _sameHost(h, liveHost.HostInfo));
                liveHost.HostInfo.HostId = storedHost != null ? storedHost.HostId : Guid.NewGuid();
            }
            _hostInfoRepository.MUpsertHostInfos(liveHosts.Select(h => (ISensorHostInfo)h.HostInfo).ToList(),
                storedHosts.Cast<ISensorHostInfo>().ToList());
            SensorHosts = liveHosts.ToList();
        }
    }
}
