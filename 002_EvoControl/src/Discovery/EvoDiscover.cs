using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Olfactometer;
using Olfactometer.Data;
using Olfactometer.TouchInterface;

namespace EvoControl.Discovery
{
    /// <summary>
    /// Finds devices with the seat panels' discovery broadcast (the library's PanelPortCommunication),
    /// sent from the chosen network interface with the fixed name the init script uses when no serial
    /// is to be matched. Every serial that answers is a device, at the address it answered from; the
    /// device setting descriptor.json (a DeviceRecord as the device configuration tool exports it)
    /// overwrites that record when its serial is the one that answered.
    /// </summary>
    public class EvoDiscover : DiscoverBase
    {
        /// <summary>
        /// the name InitEvoScript discovers seats with when the serial is ignored
        /// </summary>
        private const string AnySerial = "Alder";

        /// <summary>
        /// how long the replies are waited for: the panel bus reads them 500 ms after the broadcast
        /// </summary>
        private static readonly TimeSpan ReplyTime = TimeSpan.FromMilliseconds(1000);

        public string DescriptorFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), App.AppFolderName, "descriptor.json");

        public EvoDiscover()
        {
            DiscoveredDevices = new ObservableCollection<DeviceRecord>();
        }

        public override async void StartDiscover(IPAddress bindTarget)
        {
            IsDiscovering = true;
            DiscoveredDevices.Clear();
            var replies = new ConcurrentQueue<BroadcastReplyEventArgs>();
            try
            {
                using var panelBus = new PanelPortCommunication(bindTarget);
                panelBus.BroadcastReplyEvent += (_, e) => replies.Enqueue(e);
                await panelBus.Broadcast(AnySerial);
                await Task.Delay(ReplyTime);
            }
            catch (SocketException ex)
            {
                Logger.Error("device discovery failed", ex);
                OnMessage(new EvoMessageEventArgs { Message = ex.Message, IsError = true });
            }

            // replies arrive on a pool thread; the list is filled here, on the caller's thread
            foreach (var reply in replies.DistinctBy(r => r.Serial))
            {
                var record = new DeviceRecord { Serial = reply.Serial, Address = reply.Host.ToString() };
                if (File.Exists(DescriptorFile))
                {
                    var descriptor = File.ReadAllText(DescriptorFile);
                    if (JsonConvert.DeserializeObject<DeviceRecord>(descriptor)?.Serial == reply.Serial)
                    {
                        JsonConvert.PopulateObject(descriptor, record, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    }
                }

                Logger.Info($"found device {record}");
                DiscoveredDevices.Add(record);
                OnMessage(new EvoMessageEventArgs { Message = string.Format(Properties.Resources.AddingDevice, record) });
            }

            IsDiscovering = false;
            OnDevicesFound();
        }
    }
}
