using System;
using System.ComponentModel;
using System.Threading;
using SydaRio.Communication;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// The host-key and login state of one controller row, as the security manager knows it.
	/// </summary>
	public class ControllerSecurityStatus : INotifyPropertyChanged
	{
		private readonly ControllerViewItem _controller;
		private readonly Func<bool> _isLoginRequired;
		private SecurityManager.SecurityState? _state;
		private bool _loginSuccessful;

		public ControllerSecurityStatus(ControllerViewItem controller, SecurityManager securityManager, Func<bool> isLoginRequired)
		{
			_controller = controller;
			SecurityManager = securityManager;
			_isLoginRequired = isLoginRequired;
		}

		public SecurityManager SecurityManager { get; private set; }

		/// <summary>
		/// Null until the controller offered a host key.
		/// </summary>
		public SecurityManager.SecurityState? State
		{
			get { return _state; }
		}

		public bool LoginSuccessful
		{
			get { return _loginSuccessful; }
		}

		public string StateText
		{
			get { return _state.HasValue ? Resources.ResourceManager.GetString("SecurityManager_SecurityState_" + _state.Value, Resources.Culture) : ""; }
		}

		/// <summary>
		/// The key is accepted, and where a login is required, the login succeeded.
		/// </summary>
		public bool IsSecure
		{
			get
			{
				switch (_state)
				{
					case SecurityManager.SecurityState.AcceptedOnce:
					case SecurityManager.SecurityState.AcceptedPermanently:
					case SecurityManager.SecurityState.DefaultKeyAccepted:
					case SecurityManager.SecurityState.DefaultLoginAccepted:
						return _loginSuccessful || !_isLoginRequired();
					default:
						return false;
				}
			}
		}

		public void UpdateState()
		{
			var info = SecurityManager.GetInfo(_controller.IpAddress);
			_state = info != null ? info.CurrentState : (SecurityManager.SecurityState?)null;
			_loginSuccessful = info != null && info.IsLoginSuccessful;

			OnPropertyChanged(nameof(State));
			OnPropertyChanged(nameof(StateText));
			OnPropertyChanged(nameof(LoginSuccessful));
			OnPropertyChanged(nameof(IsSecure));
		}

		/// <summary>
		/// Forgets the decision for this controller and connects again, so the host key is
		/// offered anew.
		/// </summary>
		public void HandleAgain()
		{
			SecurityManager.Reset(_controller.IpAddress);
			UpdateState();
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					_controller.Controller.Information.ReadInformation(false, false, true);
				}
				catch (Exception)
				{
				}
				UpdateState();
			});
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
