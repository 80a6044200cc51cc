using System;
using System.ComponentModel;
using System.Windows.Threading;
using SydaRio.Workflow;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// The model of one wizard page: its step, the next step, the buttons it offers and a busy
	/// count. Buttons start as Back and Cancel; pages add Next when their input is valid. Buttons
	/// and the busy count may change from any thread.
	/// </summary>
	public class PageViewModel<T> : INotifyPropertyChanged
		where T : struct
	{
		private readonly object _lock = new object();
		private PageButtons _buttons = PageButtons.Back | PageButtons.Cancel;
		private int _busyCount;
		private string _nextToolTip;

		public Step<T> Step { get; private set; }

		/// <summary>
		/// Preset by the workflow that builds the step; pages that branch set it themselves.
		/// </summary>
		public T NextStep { get; set; }

		public Dispatcher Dispatcher { get; set; }

		/// <summary>
		/// Pages update their buttons at the end of their own Init, once their state is built.
		/// </summary>
		public virtual void Init(Step<T> step)
		{
			Step = step;
		}

		public virtual void FinishInit()
		{
		}

		/// <summary>
		/// Builds the page again, as when it is entered.
		/// </summary>
		protected void ReInit()
		{
			Init(Step);
			FinishInit();
			// The window reads the page's state again, such as its lock icon.
			OnPropertyChanged(string.Empty);
		}

		public virtual bool Accept()
		{
			return true;
		}

		public virtual bool Cancel(bool withoutAskingUser)
		{
			return true;
		}

		public virtual void CommitSelections()
		{
		}

		public virtual void PrepareClosing()
		{
		}

		public virtual string MainTitle => "";

		public virtual bool IsLockIconVisible => false;

		public virtual string LockIconToolTipText => GetToolTipTextForLockIcon();

		public virtual string GetToolTipTextForLockIcon()
		{
			return "";
		}

		#region Buttons
		public PageButtons Buttons
		{
			get { return _buttons; }
		}

		public virtual void UpdateButtons()
		{
		}

		public void AddButton(PageButtons button)
		{
			SetButtons(_buttons | button);
		}

		public void RemoveButton(PageButtons button)
		{
			SetButtons(_buttons & ~button);
		}

		public void SetButton(PageButtons button, bool on)
		{
			if (on)
				AddButton(button);
			else
				RemoveButton(button);
		}

		private void SetButtons(PageButtons buttons)
		{
			lock (_lock)
			{
				if (_buttons == buttons)
					return;
				_buttons = buttons;
			}
			OnPropertyChanged(nameof(Buttons));
			OnPropertyChanged(nameof(CanGoBack));
			OnPropertyChanged(nameof(CanGoNext));
			OnPropertyChanged(nameof(CanCancel));
			OnPropertyChanged(nameof(CanFinish));
			OnPropertyChanged(nameof(CanGoBackToMainMenu));
		}

		public bool CanGoBack => _buttons.HasFlag(PageButtons.Back);
		public bool CanGoNext => _buttons.HasFlag(PageButtons.Next);
		public bool CanCancel => _buttons.HasFlag(PageButtons.Cancel);
		public bool CanFinish => _buttons.HasFlag(PageButtons.Finish);
		public bool CanGoBackToMainMenu => _buttons.HasFlag(PageButtons.BackToMainMenu);

		/// <summary>
		/// Why Next is not offered.
		/// </summary>
		public string NextToolTip
		{
			get { return _nextToolTip; }
			set
			{
				if (_nextToolTip != value)
				{
					_nextToolTip = value;
					OnPropertyChanged(nameof(NextToolTip));
				}
			}
		}
		#endregion

		#region Busy
		public bool IsBusy => _busyCount > 0;

		public void AddBusy()
		{
			lock (_lock)
			{
				_busyCount++;
			}
			OnPropertyChanged(nameof(IsBusy));
		}

		/// <summary>
		/// Never goes below zero, so an unmatched call leaves the page idle.
		/// </summary>
		public void RemoveBusy()
		{
			lock (_lock)
			{
				if (_busyCount > 0)
					_busyCount--;
			}
			OnPropertyChanged(nameof(IsBusy));
		}
		#endregion

		/// <summary>
		/// Runs the action on the dispatcher thread and waits for it, so callers can read its
		/// results right after.
		/// </summary>
		public void DoDispatched(Action action)
		{
			if (Dispatcher == null || Dispatcher.CheckAccess())
				action();
			else
				Dispatcher.Invoke(action);
		}

		#region NotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
		#endregion
	}
}
