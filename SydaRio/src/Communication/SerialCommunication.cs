/*
 * Lists the serial ports and briefly opens one on a pool thread, reporting progress through a
 * shared busy counter and property-change events. PortNames caches its scan until InvalidatePorts
 * sets the rescan flag, and the next read of PortNames or PortsAvailable rescans. AddBusy and
 * RemoveBusy are called in pairs, and IsBusy is true while the count is above zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace SydaRio.Communication
{
	public class SerialCommunication : INotifyPropertyChanged
	{
		private List<string> _portNames;
		private bool _forceScan = true;
		private int _busyCounter = 0;


		public List<string> PortNames
		{
			get
			{
				if (_portNames == null || _forceScan)
				{
					this.AddBusy();
					_portNames = SerialPort.GetPortNames().ToList();
					this.RemoveBusy();
					_forceScan = false;

					this.OnPropertyChanged(nameof(this.PortsAvailable));
				}
				return _portNames;
			}
		}

		public void CheckPort(string port)
		{
			// Blocks the caller, checking every 10 ms, until earlier busy work has finished; this
			// wait happens even for an empty port name.
			while(this.IsBusy)
			{
				Thread.Sleep(10);
			}
			if (String.IsNullOrEmpty(port))
			{
				return;
			}
			this.AddBusy();
			ThreadPool.QueueUserWorkItem(state =>
				{
					// A failure to open or close is caught and dropped; the finally block still
					// releases the count taken before queuing.
					try
					{
						var serialPort = new SerialPort(port, 38400, Parity.None, 8);
						serialPort.Open();
						serialPort.Close();
					}
					catch (Exception)
					{
					}
					finally
					{
						this.RemoveBusy();
					}
				});
		}


		public void AddBusy()
		{
			// Counted atomically, since CheckPort's pool thread and other threads count at the same
			// time. Only the step from 0 to 1 raises IsBusy, so nested calls stay silent.
			if (Interlocked.Increment(ref _busyCounter) == 1)
			{
				this.OnPropertyChanged(nameof(this.IsBusy));
			}
		}

		public void RemoveBusy()
		{
			if (Interlocked.Decrement(ref _busyCounter) <= 0)
			{
				// An unmatched call is undone, unless another thread has counted since.
				Interlocked.CompareExchange(ref _busyCounter, 0, -1);
				this.OnPropertyChanged(nameof(this.IsBusy));
			}
		}

		public bool IsBusy
		{
			get { return _busyCounter > 0; }
		}

		public bool PortsAvailable
		{
			get
			{
				return this.PortNames.Count > 0;
			}
		}

		public void InvalidatePorts()
		{
			_forceScan = true;
			// Raising PortNames lets listeners re-read it, and that read performs the rescan.
			this.OnPropertyChanged(nameof(this.PortNames));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
