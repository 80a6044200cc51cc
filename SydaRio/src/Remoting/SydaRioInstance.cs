using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Windows;
using System.Windows.Threading;

using SydaRio.Remoting.Interface;

namespace SydaRio.Remoting
{
    /// <summary>
    /// Implementation of ISydaRioInstance for IPC.
    /// </summary>
    internal class SydaRioInstance : MarshalByRefObject, ISydaRioInstance
    {
        #region private variables
        private State _state;

        private readonly List<string> _logEntries = new List<string>();
        #endregion

        #region constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="identifier">The instance's identifier</param>
        internal SydaRioInstance(string identifier)
        {
            Identifier = identifier;
        }
        #endregion

        #region ISydaRioInstance implementation
        /// <summary>
        /// Instance's identifier.
        /// </summary>
        public string Identifier { get; set; }

        /// <summary>
        /// Running SydaRio version.
        /// </summary>
        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Progress of the current file transfer.
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// Logfile path.
        /// </summary>
        public string LogFilePath { get; set; }

        /// <summary>
        /// Number of available log entries.
        /// </summary>
        public int LogEntryCount { get; private set; }

        /// <summary>
        /// String result.
        /// </summary>
        public string ResultText { get; set; }

        /// <summary>
        /// Callback for the cancel event.
        /// </summary>
        public Func<bool> CancelAction { get; set; }

        /// <inheritdoc />
        public override object InitializeLifetimeService() => null;
        #endregion

        #region public properties
        /// <summary>
        /// Current state, see <see cref="SydaRio.Remoting.Interface.State"/>.
        /// </summary>
        public State State
        {
            get => _state;
            set
            {
                _state = value;

                // Preparing resets progress to 0, and both end states force it to 100 so clients
                // see completion even after a failure; other states leave it unchanged.
                switch (_state)
                {
                    case State.Preparing:
                        Progress = 0;
                        break;

                    case State.Failed:
                    case State.Succeeded:
                        Progress = 100;
                        break;
                }
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Runs the given action on the dispatched thread.
        /// </summary>
        /// <param name="action">The action</param>
        private void DoDispatched(Action action)
        {
            // Remote calls arrive on remoting threads, so UI work is queued to the WPF dispatcher;
            // BeginInvoke does not wait.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }
        #endregion

        #region public methods
        /// <summary>
        /// Counterpart to Hide. Shows the instance's UI.
        /// </summary>
        /// <returns>true on success</returns>
        public bool Show()
        {
            DoDispatched(() =>
            {
                // Only a MainWindow instance is changed; any other main window is left alone.
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.Visibility = Visibility.Visible;
                }
            });

            // True only means the request was queued, not that the window became visible.
            return true;
        }

        /// <summary>
        /// Hides the UI.
        /// </summary>
        /// <returns>true on success</returns>
        public bool Hide()
        {
            DoDispatched(() =>
            {
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.Visibility = Visibility.Hidden;
                }
            });

            return true;
        }

        /// <summary>
        /// Cancels the transfer.
        /// </summary>
        /// <returns>true on success</returns>
        public bool Cancel()
        {
            // Without a registered callback, cancelling reports false.
            return CancelAction?.Invoke() ?? false;
        }

        /// <summary>
        /// Closes the app.
        /// </summary>
        /// <returns>true on success</returns>
        public bool Close()
        {
           // Shutdown is queued asynchronously, so true returns before the app exits.
           Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);

            return true;
        }

        /// <summary>
        /// Gets a specific log entry.
        /// </summary>
        /// <param name="index">Log entry index</param>
        /// <returns>Log entry text or null</returns>
        public string GetLogEntry(int index)
        {
            // The list is locked because remote reads may run alongside AddLogEntry on other
            // threads.
            lock (_logEntries)
            {
                // An out-of-range index, such as -1 or Count, returns null instead of throwing.
                if (index >= 0 && index < _logEntries.Count)
                {
                    return _logEntries[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a log entry.
        /// </summary>
        /// <param name="entry">The log entry string</param>
        /// <remarks>Increments <see cref="LogEntryCount"/>.</remarks>
        public void AddLogEntry(string entry)
        {
            lock (_logEntries)
            {
                _logEntries.Add(entry);
                // The count is set inside the lock so a client reading it can then fetch indices 0
                // to LogEntryCount - 1.
                LogEntryCount = _logEntries.Count;
            }
        }
        #endregion
    }
}
