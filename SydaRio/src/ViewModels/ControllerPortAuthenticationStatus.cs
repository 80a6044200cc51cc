using System;
using System.ComponentModel;
using System.Threading;
using SydaRio.Communication;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// Whether a controller's PLC port asks for authentication, and switching it off or on.
	/// Checks and switches run on the thread pool; PropertyChanged is raised from there.
	/// </summary>
	public class ControllerPortAuthenticationStatus : INotifyPropertyChanged
	{
		private readonly ControllerViewItem _controller;
		private PlcPortAuthenticationState _state;
		private bool _isBusy;

		public ControllerPortAuthenticationStatus(ControllerViewItem controller)
		{
			_controller = controller;
		}

		public PlcPortAuthenticationState State
		{
			get { return _state; }
		}

		public bool IsEnabled
		{
			get { return _state == PlcPortAuthenticationState.Enabled || _state == PlcPortAuthenticationState.ProbablyEnabled; }
		}

		public bool IsBusy
		{
			get { return _isBusy; }
		}

		/// <summary>
		/// A PFC restarts its runtime and a controller restored by configuration file reboots when
		/// the setting changes.
		/// </summary>
		public bool RequiresReboot
		{
			get
			{
				var information = _controller.Information;
				return information != null && (information.BaseSeries == BaseSeries.Pfc || information.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile);
			}
		}

		/// <summary>
		/// Authentication is to be switched off automatically, but no login to the controller
		/// succeeded that would allow it.
		/// </summary>
		public bool AutoEnabledButNoLogin
		{
			get
			{
				var communication = _controller.Controller.Communication;
				if (!communication.AutomaticallyDisablePortAuthentication || !IsEnabled)
					return false;
				var info = communication.CommunicationSettings.Security.GetInfo(_controller.IpAddress);
				return info == null || !info.IsLoginSuccessful;
			}
		}

		public void UpdateState()
		{
			var information = _controller.Information;
			_state = information != null ? information.PlcPortAuthenticationState : PlcPortAuthenticationState.Unknown;
			OnPropertyChanged(nameof(State));
			OnPropertyChanged(nameof(IsEnabled));
			OnPropertyChanged(nameof(RequiresReboot));
			OnPropertyChanged(nameof(AutoEnabledButNoLogin));
		}

		/// <summary>
		/// Reads the state from the controller again.
		/// </summary>
		public void TriggerCheck()
		{
			Run(() => _controller.Controller.Information.ReadInformation(false, true, false));
		}

		public void DisableNow()
		{
			Run(() =>
			{
				if (_controller.Controller.Communication.DisablePortAuthentication(true))
					_controller.Controller.Information.PlcPortAuthenticationState = PlcPortAuthenticationState.Disabled;
			});
		}

		public void EnableNow()
		{
			Run(() =>
			{
				_controller.Controller.Communication.EnablePortAuthentication(true);
				_controller.Controller.Information.ReadInformation(false, true, false);
			});
		}

		private void Run(Action action)
		{
			SetBusy(true);
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					action();
				}
				catch (Exception)
				{
				}
				finally
				{
					UpdateState();
					SetBusy(false);
				}
			});
		}

		private void SetBusy(bool value)
		{
			_isBusy = value;
			OnPropertyChanged(nameof(IsBusy));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
