/*
 * Tracks and refreshes one controller's firmware-update diagnostics for display, sending every
 * refresh through one static queue so that only one controller is queried at a time. QueueUpdate
 * enqueues the instance and calls Next, which picks the first entry still waiting and runs its
 * Update on a thread-pool thread, calling Next again when it returns. Update reads the optional
 * firmware version and the diagnostics info over an SSH scope and maps the result to a State,
 * which drives the icon, short text and reset link. QueueReset and QueueFetchLog cancel a pending
 * refresh and then work on their own pool thread, outside the queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Oblerio.FirmwareUpdate.Series750;
using Oblerio.FirmwareUpdate.Series750.Interfaces;
using SydaRio.ConfigurationFile;
using SydaRio.FirmwareUpdate;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
    /// <summary>
    /// Bound per controller row; its setters run on pool threads as well as the calling thread, and
    /// each setter raises change notifications for the derived display properties.
    /// </summary>
    public class ControllerUpdateStatus : INotifyPropertyChanged
    {
        #region Nested types

        /// <summary>
        /// Update assigns Unknown, Good, GoodCanBeReset, Bad, NotSupported and NotAvailable, while
        /// QueueReset and QueueFetchLog hold Resetting and FetchingLog only for the length of their
        /// work.
        /// </summary>
        public enum State
        {
            Unknown,
            Good,
            GoodCanBeReset,
            Bad,
            Resetting,
            FetchingLog,
            NotSupported,
            NotAvailable
        }

        #endregion

        /// <summary>
        /// Shared by all instances and also used as the lock object that guards both the queue and
        /// _active.
        /// </summary>
        private static readonly Queue<ControllerUpdateStatus> _updateQueue = new Queue<ControllerUpdateStatus>();

        private File _configurationFile;

        private ControllerViewItem Controller { get; set; }
        /// <summary>
        /// Shared across instances, so a log saved for one controller sets the dialog's starting
        /// folder for the next controller.
        /// </summary>
        private static string _lastSavePath;
        /// <summary>
        /// Assigning this field raises no notification, so IsSupported, UpdateIconSourceUri and
        /// UpdateShortText are re-read only when a later setter raises them. For that reason each
        /// path assigns it before touching those setters.
        /// </summary>
        public State _state;
        /// <summary>
        /// Set by QueueUpdate and read by Update, which calls QueryVersion and then clears the
        /// flag, so a version is fetched once per request.
        /// </summary>
        private bool _queryVersion;
        /// <summary>
        /// This is the instance whose Update is running. While it is set, Next starts nothing, so
        /// only one controller is queried at a time. Next sets it under the queue's lock when it
        /// takes an entry, and Update clears it in its finally.
        /// </summary>
        private static ControllerUpdateStatus _active;
        private bool _waitingForUpdateState;
        private string _updateStateText;
        private bool _isResetUpdateLinkVisible;
        private string _versionText;

        /// <summary>
        /// The version text starts as the software version from the item's identification;
        /// QueryVersion may later replace it with the firmware version.
        /// </summary>
        public ControllerUpdateStatus(ControllerViewItem item, File configurationFile)
        {
            Controller = item;
            VersionText = Controller.SoftwareVersion;
            _configurationFile = configurationFile;
        }

        /// <summary>
        /// True from queuing until Update, a reset or a log fetch finishes. The icon and short text
        /// read it, so its setter raises both.
        /// </summary>
        public bool WaitingForUpdateState
        {
            get { return _waitingForUpdateState; }
            private set
            {
                _waitingForUpdateState = value;
                OnPropertyChanged("WaitingForUpdateState");
                OnPropertyChanged("UpdateIconSourceUri");
                OnPropertyChanged("UpdateShortText");
            }
        }

        public string UpdateStateText
        {
            get { return _updateStateText; }
            private set
            {
                _updateStateText = value;
                OnPropertyChanged("UpdateStateText");
                OnPropertyChanged("UpdateIconSourceUri");
                OnPropertyChanged("UpdateShortText");
            }
        }

        public bool IsResetUpdateLinkVisible
        {
            get { return _isResetUpdateLinkVisible; }
            private set
            {
                _isResetUpdateLinkVisible = value;
                OnPropertyChanged("IsResetUpdateLinkVisible");
                OnPropertyChanged("UpdateIconSourceUri");
                OnPropertyChanged("UpdateShortText");
            }
        }

        public string VersionText
        {
            get { return _versionText; }
            private set
            {
                _versionText = value;
                OnPropertyChanged("VersionText");
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised on whatever thread ran the setter, which in Update, QueueReset and QueueFetchLog
        /// is a pool thread.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// withVersion asks the next Update to fetch the firmware version first.
        /// </summary>
        public void QueueUpdate(bool withVersion = false)
        {
            lock (_updateQueue)
            {
                // An instance is queued at most once. A second call while it is still queued and
                // waiting does nothing, and its withVersion argument is ignored. A queued entry
                // whose waiting flag was cleared by CancelUpdate waits again.
                bool queued = _updateQueue.Contains(this);
                if (!queued || !WaitingForUpdateState)
                {
                    _queryVersion = withVersion;
                    if (!queued)
                        _updateQueue.Enqueue(this);
                    WaitingForUpdateState = true;

                    // Next takes the same lock on this thread, which Monitor allows, so it runs
                    // inside this critical section and sees the queue just changed.
                    Next();
                }
            }
        }

        /// <summary>
        /// Builds a new service for each operation from the configuration file's update timings; it
        /// passes the security manager only when the item has a SecurityState, and null otherwise.
        /// </summary>
        private IFirmwareUpdateDiagnosticsService CreateDiagnosticsService()
        {
            return Controller.Controller.CreateDiagnosticsService(
                _configurationFile.GetUpdateTimings(),
                Controller.SecurityState != null ? Controller.SecurityState.SecurityManager : null);
        }

        /// <summary>
        /// Runs the device reset on a pool thread without going through the queue. Any exception
        /// from the reset is swallowed. Either way, the finally sets the state back to Unknown and
        /// queues a refresh, whose Update then reports the device state after the reset.
        /// </summary>
        public void QueueReset()
        {
            CancelUpdate();
            ThreadPool.QueueUserWorkItem(s =>
            {
                // Resetting is set before WaitingForUpdateState raises its notifications, so
                // UpdateShortText shows the resetting text rather than the querying text.
                _state = State.Resetting;
                WaitingForUpdateState = true;
                IsResetUpdateLinkVisible = false;
                IFirmwareUpdateDiagnosticsService diagnosticsService = CreateDiagnosticsService();
                try
                {
                    // The reset call runs inside the disposable SSH scope, which ends even when
                    // the call throws.
                    using (Controller.Controller.Communication.UseSshWithUnlock())
                    {
                        DeviceDiagnosticsInfo diagnosticsInfo;
                        diagnosticsService.ResetDeviceToDefaultState(out diagnosticsInfo);
                    }
                }
                catch
                {
                }
                finally
                {
                    _state = State.Unknown;
                    QueueUpdate();
                }
            });
        }

        /// <summary>
        /// Picks the next waiting entry and starts its Update on a pool thread. _active is set
        /// under the lock before the work item is queued, so a concurrent Next returns early
        /// instead of starting a second query. Update clears _active in its finally, which lets the
        /// trailing Next call continue with the following entry.
        /// </summary>
        private static void Next()
        {
            ControllerUpdateStatus s = null;
            lock (_updateQueue)
            {
                if (_active != null)
                    return;
                // This loop skips entries whose WaitingForUpdateState was cleared by CancelUpdate
                // and stops at the first one still waiting. If the queue runs out on a cancelled
                // entry, nothing is updated.
                while (_updateQueue.Count > 0 && (s == null || !s.WaitingForUpdateState))
                {
                    s = _updateQueue.Dequeue();
                }
                // The loop can end with s holding a cancelled entry as the last one dequeued, so
                // that entry is dropped here.
                if (s != null && !s.WaitingForUpdateState)
                    s = null;
                _active = s;
            }
            if (s != null)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    s.Update();
                    Next();
                });
        }

        /// <summary>
        /// Asks the diagnostics service for the firmware version and stores it trimmed. If there is
        /// no info, no version, or an exception, it falls back to the controller's own
        /// identification fetch. IsWaitingForIdentification stays true throughout and is cleared in
        /// the finally. Update calls this inside its SSH scope.
        /// </summary>
        public void QueryVersion()
        {
            Controller.IsWaitingForIdentification = true;
            try
            {
                FirmwareRelatedDeviceInfo firmwareRelatedDeviceInfo = CreateDiagnosticsService().GetFirmwareRelatedDeviceInfos();
                if (firmwareRelatedDeviceInfo != null && firmwareRelatedDeviceInfo.FirmwareVersion != null)
                {
                    VersionText = firmwareRelatedDeviceInfo.FirmwareVersion.Trim();
                }
                else
                {
                    Controller.Controller.FetchControllerIdentification();
                }
            }
            catch
            {
                Controller.Controller.FetchControllerIdentification();
            }
            finally
            {
                Controller.IsWaitingForIdentification = false;
            }
        }

        /// <summary>
        /// The mapping from DiagnosticsState is: GoodResetIsPossible gives GoodCanBeReset with the
        /// link shown, Good and NotAvailable hide the link, NotSupported uses its own text, and any
        /// other value gives Bad with the link shown. A null result gives Bad with the link hidden,
        /// while an exception gives Bad with the link shown.
        /// </summary>
        private void Update()
        {
            try
            {
                _active = this;
                _state = State.Unknown;
                // The querying text is shown before the SSH work starts, and the reset link is
                // hidden until a result is known.
                UpdateStateText = Resources.SelectController_Update_ControllerUpdateStatus_State_Querying;
                IsResetUpdateLinkVisible = false;
                DeviceDiagnosticsInfo diagnosticsInfo;
                using (Controller.Controller.Communication.UseSshWithUnlock())
                {
                    if (_queryVersion)
                    {
                        QueryVersion();
                        _queryVersion = false;
                    }
                    IFirmwareUpdateDiagnosticsService diagnosticsService = CreateDiagnosticsService();
                    diagnosticsInfo = diagnosticsService.GetCurrentDiagnosticsInfo();
                }
                if (diagnosticsInfo != null)
                {
                    if (diagnosticsInfo.DiagnosticsState == FirmwareUpdateDiagnosticsState.NotSupported)
                    {
                        _state = State.NotSupported;
                        UpdateStateText = Resources.SelectController_Update_ControllerUpdateStatus_Text_NotSupported;
                    }
                    else
                    {
                        // The detailed text comes from DeviceState, while the icon and link come
                        // from DiagnosticsState.
                        UpdateStateText = diagnosticsInfo.DeviceState.ToPrettyString();
                        switch (diagnosticsInfo.DiagnosticsState)
                        {
                            case FirmwareUpdateDiagnosticsState.GoodResetIsPossible:
                                _state = State.GoodCanBeReset;
                                break;
                            case FirmwareUpdateDiagnosticsState.Good:
                                _state = State.Good;
                                break;
                            case FirmwareUpdateDiagnosticsState.NotAvailable:
                                _state = State.NotAvailable;
                                break;
                            default:
                                _state = State.Bad;
                                break;
                        }
                        IsResetUpdateLinkVisible = (_state != State.Good) && (_state != State.Unknown) && (_state != State.NotAvailable);
                    }
                }
                else
                {
                    UpdateStateText = Resources.SelectController_Update_ControllerUpdateStatus_State_Unknown;
                    _state = State.Bad;
                    IsResetUpdateLinkVisible = false;
                }
            }
            catch
            {
                UpdateStateText = Resources.SelectController_Update_ControllerUpdateStatus_State_Unknown;
                _state = State.Bad;
                IsResetUpdateLinkVisible = true;
            }
            finally
            {
                // Cleared last, so the notifications it raises re-read the icon and short text
                // with the final _state.
                WaitingForUpdateState = false;
                _active = null;
            }
        }

        /// <summary>
        /// True for every state except NotSupported, including Unknown before any query has run.
        /// </summary>
        public bool IsSupported
        {
            get
            {
                return _state != State.NotSupported;
            }
        }

        /// <summary>
        /// Shows the save dialog on the calling thread; the proposed name is the controller's IP
        /// address, then "-UpdateLog-", then today's date as yyyy-MM-dd. If the dialog is
        /// cancelled, only the CancelUpdate has taken effect. Otherwise the log lines are fetched
        /// and written on a pool thread, and failures are reported in a message box.
        /// </summary>
        public void QueueFetchLog()
        {
            CancelUpdate();
            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = Resources.SelectController_Update_SaveLog_Title,
                Filter = Resources.SelectController_Update_SaveLog_Filter,
                FileName = String.Format("{0}-UpdateLog-{1:yyyy-MM-dd}.txt", Controller.IpAddress, DateTime.Today)
            };
            if (!string.IsNullOrEmpty(_lastSavePath))
            {
                dlg.InitialDirectory = _lastSavePath;
            }
            if (dlg.ShowDialog() == true)
            {
                string filename = dlg.FileName;
                // The chosen folder is remembered for all instances even if the write later fails.
                _lastSavePath = System.IO.Path.GetDirectoryName(filename);
                ThreadPool.QueueUserWorkItem(s =>
                {
                    // The prior state and text are restored in the finally after the fetch, but
                    // the reset link is shown afterwards whatever it was before.
                    var oldState = _state;
                    var oldStateText = UpdateStateText;
                    _state = State.FetchingLog;
                    WaitingForUpdateState = true;
                    IsResetUpdateLinkVisible = false;
                    IFirmwareUpdateDiagnosticsService diagnosticsService = CreateDiagnosticsService();
                    try
                    {
                        using (Controller.Controller.Communication.UseSshWithUnlock())
                        {
                            var updateLog = diagnosticsService.GetLogLines();
                            // WriteAllLines creates or overwrites the chosen file with one line
                            // per log entry.
                            System.IO.File.WriteAllLines(filename, updateLog.ToArray());
                        }
                    }
                    catch (ConfigToolQueryException ex)
                    {
                        // A numeric exit code is shown as its ConfigToolError text, and a
                        // non-numeric one is shown as is. Other failures show their message.
                        int exitCode;
                        MessageBox.Show(String.Format("Error retrieving log: {0}",
                            int.TryParse(ex.ExitCode, out exitCode) ? ((ConfigToolError)exitCode).ToPrettyString() : ex.ExitCode),
                            Resources.MessageBox_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(String.Format("Error retrieving log: {0}", ex.Message),
                            Resources.MessageBox_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        _state = oldState;
                        UpdateStateText = oldStateText;
                        WaitingForUpdateState = false;
                        IsResetUpdateLinkVisible = true;
                    }
                });
            }
        }

        /// <summary>
        /// Only clears the waiting flag and leaves the entry in the queue, where Next skips it or
        /// QueueUpdate re-arms it. An instance that is not queued, for example one already dequeued
        /// and running, is left untouched.
        /// </summary>
        public void CancelUpdate()
        {
            lock (_updateQueue)
            {
                if (_updateQueue.Contains(this))
                {
                    WaitingForUpdateState = false;
                }
            }
        }

        /// <summary>
        /// Returns pack URIs into the SydaRio assembly. It gives null while waiting and for
        /// Unknown, Resetting and FetchingLog, so no icon is shown then.
        /// </summary>
        public string UpdateIconSourceUri
        {
            get
            {
                if (WaitingForUpdateState)
                    return null;
                switch (_state)
                {
                    case State.Good:
                        return @"/SydaRio;component/Properties/BackupGood.png";
                    case State.GoodCanBeReset:
                        return @"/SydaRio;component/Properties/BackupPartial.png";
                    case State.Bad:
                    case State.NotSupported:
                    case State.NotAvailable:
                        return @"/SydaRio;component/Properties/BackupNotSupported.png";
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// While waiting it shows the querying text, except during a reset; FetchingLog therefore
        /// also shows querying. GoodCanBeReset, Bad and Unknown return null, leaving the detailed
        /// UpdateStateText to describe them.
        /// </summary>
        public string UpdateShortText
        {
            get
            {
                if (_state != State.Resetting && WaitingForUpdateState)
                    return Resources.SelectController_Update_ControllerUpdateStatus_State_Querying;
                switch (_state)
                {
                    case State.Good:
                        return Resources.SelectController_Update_ControllerUpdateStatus_State_Ready;
                    case State.Resetting:
                        return Resources.SelectController_Update_ControllerUpdateStatus_State_Resetting;
                    case State.NotSupported:
                        return Resources.SelectController_Update_ControllerUpdateStatus_State_NotSupported;
                    case State.NotAvailable:
                        return Resources.SelectController_Update_ControllerUpdateStatus_State_NotAvailable;
                    default:
                        return null;
                }
            }
        }
    }
}
