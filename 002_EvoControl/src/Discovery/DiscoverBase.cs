/*
 * Base for device discovery: subclasses implement StartDiscover, fill DiscoveredDevices and set
 * IsDiscovering, then raise DevicesFound and message events. IsDiscovering changes reach bound
 * views through PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using Olfactometer;
using Olfactometer.Data;

namespace EvoControl.Discovery
{
    public abstract class DiscoverBase : INotifyPropertyChanged,IEvoMessageProvider
    {
        protected static readonly log4net.ILog Logger = log4net.LogManager.GetLogger("DiscoverBase");

        private bool _isDiscovering;

        public abstract void StartDiscover(IPAddress bindTarget);

        // ReSharper disable once EventNeverSubscribedTo.Global
        public event EventHandler DevicesFound;
        // ReSharper disable once MemberCanBePrivate.Global
        protected void OnDevicesFound()
        {
            DevicesFound?.Invoke(this, EventArgs.Empty);
        }

        public bool IsDiscovering
        {
            get => _isDiscovering;
            // The setter notifies on every assignment, even when the value is unchanged.
            protected set { _isDiscovering = value; NotifyPropertyChanged(); }
        }

        public ObservableCollection<DeviceRecord> DiscoveredDevices { get; protected set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the IsDiscovering setter
        /// reports "IsDiscovering".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event EventHandler<EvoMessageEventArgs> EvoMessageEvent;
        /// <summary>
        /// Forwards a log entry to EvoMessageEvent subscribers; with none attached, the entry is
        /// dropped.
        /// </summary>
        protected void OnMessage(EvoMessageEventArgs logEntry)
        {
            EvoMessageEvent?.Invoke(this, logEntry);
        }

    }
}
