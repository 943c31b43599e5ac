using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using Olfactometer.Base;
using Olfactometer.Networking;
using Olfactometer.TouchInterface;

namespace Olfactometer.Evo
{
	/// <summary>
	/// Tracks panel seats found by network broadcast and relays their button presses and property
	/// changes through one PanelPortCommunication instance.
	/// </summary>
	public sealed class EvoSeatAggregate: SeatAggregateBase, IDisposable
	{
		private new static readonly ILog Logger = LogManager.GetLogger(typeof(EvoSeatAggregate));

		private readonly PanelPortCommunication _seatComm;

		/// <summary>
		/// Seats whose connect is still awaited, so a second reply from one of them is a duplicate.
		/// </summary>
		private readonly HashSet<SeatDescriptor> _connecting = [];

		/// <summary>
		/// the device serial we are (exclusively) supposed to talk to.
		/// </summary>
		public string DeviceSerial { get; set; }

		/// <summary>
		/// Use this to ignore serial_no in broadcast replies!
		/// </summary>
		public bool SkipSerialCheck { get; set; }

		/// <summary>
		/// With no address given, the communication listens on IPAddress.Any, so replies on any
		/// local interface are accepted.
		/// </summary>
		public EvoSeatAggregate(IPAddress address = null )
		{
			SkipSerialCheck = false;
			if(address == null)
			{
				address = IPAddress.Any;
			}

			_seatComm = new PanelPortCommunication(address);
			_seatComm.BroadcastReplyEvent += BroadcastReply;
			_seatComm.ButtonEvent += OnButtonEvent;
			_seatComm.ConnectionLost += _seatComm_ConnectionLost;
		}


		private void _seatComm_ConnectionLost(object sender, ConnectionLostEventArgs e)
		{
			// Seats are matched by host address only, so a lost connection removes the first seat
			// entry on that host.
			var remove = Seats.FirstOrDefault(x => Equals(x.Host, e.EndPoint.Address));

			if(remove == null)
			{
				return;
			}

			var seat = remove.Seat;

			// The seat number is read before removal so the warning can still name it, shown
			// one-based.
			Seats.Remove(remove);

			RaiseDeviceEvent(new DeviceStateEventArgs {Message = $"Seat {seat + 1} disconnected.", Severity = DeviceStateSeverity.Warning});
			

		}

		private void OnButtonEvent(object sender, ButtonEventArgs e)
		{
			// Presses from hosts that are not in Seats are logged and dropped, never raised as
			// seat events.
			var seat = Seats.FirstOrDefault(x => x.Host.Equals(e.Host));
			if(seat != null)
			{
				Logger.Debug($"Seat reply from {seat} => {e.Button}");
				OnSeatButtonPressedEvent(seat.Seat, e.Button, false);
				return;
			}

			Logger.Warn($"Button event from unknown seat {e.Host}");
		}


		/// <summary>
		/// Async void because it is an event handler; connect failures are caught here since
		/// nothing awaits this method.
		/// </summary>
		private async void BroadcastReply(object sender, BroadcastReplyEventArgs e)
		{
			// A reply is accepted when its serial matches DeviceSerial or when SkipSerialCheck is
			// set. A null e.Serial would throw here.
			if(e.Serial.Equals(DeviceSerial) || SkipSerialCheck)
			{
				var seat = new SeatDescriptor {Seat = e.Seat, Host = e.Host, Serial = e.Serial};
				// Contains depends on how SeatDescriptor defines equality, so a repeated broadcast
				// reply is skipped instead of connecting twice, also while the first connect is
				// still awaited.
				bool known;
				lock (Seats)
				{
					known = Seats.Contains(seat) || !_connecting.Add(seat);
				}
				if(known)
				{
					Logger.Warn($"duplicate seat {seat}");
				} else
				{
					Logger.Info($"seat reply with matching serial {seat}, connecting");
					try
					{
						await _seatComm.Connect(seat);
						// The seat is added only after Connect succeeds, so Seats never holds a
						// seat that failed to connect. Replies of several seats finish their
						// connects on several threads at once, so the adds take turns.
						lock (Seats)
						{
							Seats.Add(seat);
						}
					}
					catch(Exception ex)
					{
						Logger.Error($"failed to connect to {seat}, {ex.Message}");

					}
					finally
					{
						lock (Seats)
						{
							_connecting.Remove(seat);
						}
					}
				}
			} else
			{
				Logger.Warn($"seat reply without matching serial {e}");
			}
		}

		public override void ChangePanelPropertySingle(string objectName, string propertyName, string value,
		                                               int seatNum)
		{
			// Seat numbers here are zero-based, the same as the seat shown as "Seat n+1" in the
			// disconnect message.
			var seat = Seats.FirstOrDefault(x => x.Seat == seatNum);

			if(seat!=null)
			{
				Logger.Info($"ChangeProperty {objectName}.{propertyName} = {value}, {seat}");
				_seatComm.ChangeProperty(seat.Host, objectName, propertyName, value);
			} else
			{
				Logger.Info($"skip change property {objectName}.{propertyName}={value} for non existing seat {seatNum}");
			}

		}
		

		public override void DiscoverSeats(string serial, bool wait = false)
		{
			// Clearing first means seats are rebuilt only from replies to this broadcast, and any
			// replies still arriving get added.
			Seats.Clear();

			_seatComm.Broadcast(serial, wait);
		}

		public void Dispose()
		{
			// Handlers are detached before disposal so late socket events cannot reach this
			// aggregate.
			_seatComm.BroadcastReplyEvent -= BroadcastReply;
			_seatComm.ButtonEvent -= OnButtonEvent;
			_seatComm.ConnectionLost -= _seatComm_ConnectionLost;
			_seatComm.Dispose();
		}

		public override async Task Shutdown()
		{
			// Sends quitCode to every seat, then waits 350 ms so virtual seats can close before
			// the caller continues.
			ChangePanelProperty("root", "quitCode", "1");
			await Task.Delay(350); //gracetime to properly finish in case we are virtual

		}
	}

}
