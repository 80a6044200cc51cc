/*
 * Adapts the application's Controller to the firmware update library's IController, so the
 * library's update sequence can run SSH commands and upload files, and supplies readable texts for
 * the library's error and state enums. UseConnection subscribes a host key handler for the life of
 * the connection. That handler accepts a mismatched default key temporarily and denies any other
 * mismatched key by raising an exception. Connection failures become
 * ControllerCommunicationException, and every SSH command and result is appended to a shared log
 * file in the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SydaRio.Communication;
using SydaRio.ViewModels.Dialogs;
using Oblerio.FirmwareUpdate.Series750;
using Oblerio.FirmwareUpdate.Series750.Interfaces;

namespace SydaRio.FirmwareUpdate
{
    public class FwUpdate : Oblerio.FirmwareUpdate.Series750.FwUpdate
    {
        /// <summary>
        /// pokeTimeout is given in milliseconds and converted; the second span passed to the base
        /// is fixed at three seconds.
        /// </summary>
        public FwUpdate(Controller controller, CancellationToken cancel, int pokeTimeout, ISecurityManager security)
            : base(new ControllerImpl(controller, security), cancel, TimeSpan.FromMilliseconds(pokeTimeout), TimeSpan.FromSeconds(3))
        {
        }
    }

    /// <summary>
    /// Connection-level failures become ControllerCommunicationException with MaybeReboot true,
    /// except a mismatch with a non-default host key, which sets it false.
    /// </summary>
    internal class ControllerImpl : IController
    {
        /// <summary>
        /// Read for host key state, and its HandleSecurity event is subscribed by Connector while a
        /// connection is open.
        /// </summary>
        private ISecurityManager _security;
        private readonly int _uploadRetries;

        public ControllerImpl(Controller controller, ISecurityManager security, int? uploadRetries = default)
        {
            Controller = controller;
            Communication = controller.Communication;
            _security = security;
            // Null selects three retries and negative values clamp to zero. For example,
            // uploadRetries 2 allows up to three upload attempts, and -1 allows exactly one.
            _uploadRetries = Math.Max(0, uploadRetries ?? 3);
        }

        private Controller Controller { get; set; }
        private IControllerCommunication Communication { get; set; }

        #region IController Members

        /// <summary>
        /// Opening can fail with SFTP or disposal errors. In the SFTP case a stored non-default key
        /// mismatch raises its own non-reboot exception before the generic one.
        /// </summary>
        public IDisposable UseConnection()
        {
            try
            {
                return new Connector(this);
            }
            catch (EnterpriseDT.Net.Ftp.Ssh.SFTPException e)
            {
                CheckHostKeyMismatch(e);
                throw new ControllerCommunicationException("Error opening connection", e) { MaybeReboot = true };
            }
            catch (ObjectDisposedException e)
            {
                throw new ControllerCommunicationException("Error opening connection", e) { MaybeReboot = true };
            }
        }

        /// <summary>
        /// Acts only while the security manager is in execution, for this controller's address and
        /// a KeyMismatch state. Other events are left untouched and are not marked handled.
        /// </summary>
        private void security_handleSecurity(object sender, HandleSecurityEventArgs e)
        {
            if (_security.IsInExecution && e.Security != null && e.Security.Address == Controller.Address && e.Security.CurrentState == SecurityManager.SecurityState.KeyMismatch)
            {
                // The default key can be accepted without dialog and should be accepted temporarily only (to be accepted after a connection is established to the controller)
                if (_security.IsDefaultOblerioKey(e.Security.KnownKey))
                {
                    e.Choice = AcceptHostKeyChoice.AcceptTemporarily;
                    e.ExceptionToThrow = null;
                }
                // All other host keys should definitely not be accepted, throw an exception
                else
                {
                    e.Choice = AcceptHostKeyChoice.Deny;
                    e.ExceptionToThrow = new ControllerCommunicationException(Properties.Resources.SecurityManager_HostKeyMismatchInExecution) { MaybeReboot = false };
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Called from catch blocks. If the stored state for this address is a mismatch with a
        /// non-default known key, it throws the mismatch exception; otherwise it returns so the
        /// caller throws its generic connection error.
        /// </summary>
        private void CheckHostKeyMismatch(Exception ex)
        {
            if (_security != null)
            {
                var info = _security.GetInfo(Controller.Address);
                if (info != null && info.CurrentState == SecurityManager.SecurityState.KeyMismatch && !_security.IsDefaultOblerioKey(info.KnownKey))
                    throw new ControllerCommunicationException(Properties.Resources.SecurityManager_HostKeyMismatchInExecution, ex) { MaybeReboot = false };
            }
        }

        public string ExecuteSecureShellCommand(string command, TimeSpan timeout)
        {
            try
            {
                // The controller log gets these lines only when the process was started with
                // --updatedebugoutput, while LogSsh writes to the file either way.
                if (_debugOutput)
                    Controller.CreateLogEntry(ViewModels.LogEntryStatus.Info, "Executing: {0}", command);

                LogSsh("Executing: {0}", command);
                // The timeout is cut down to whole milliseconds and cast to int.
                var result = Communication.ExecuteSecureShellCommand(command, (int)timeout.TotalMilliseconds);

                if (_debugOutput) Controller.CreateLogEntry(ViewModels.LogEntryStatus.Info, "Result: {0}", result);
                LogSsh("Result: {0}", result);
                return result;
            }
            catch (EnterpriseDT.Net.Ftp.Ssh.SFTPException e)
            {
                // An SFTPException with ReplyCode -1 does not throw: its message is logged and
                // returned as though it were the command output. Any other code goes through the
                // host key check and then becomes a reboot-eligible connection error.
                if (e.ReplyCode != -1)
                {
                    CheckHostKeyMismatch(e);
                    throw new ControllerCommunicationException("Error opening connection", e) { MaybeReboot = true };
                }

                LogSsh("Exceptional Result: {0}", e.Message);
                return e.Message;
            }
            catch (ObjectDisposedException e)
            {
                throw new ControllerCommunicationException("Error opening connection", e) { MaybeReboot = true };
            }
            catch (IOException e)
            {
                throw new ControllerCommunicationException("Error opening connection", e) { MaybeReboot = true };
            }
        }

        /// <summary>
        /// A thrown OperationCanceledException returns false. Any other failure rethrows as
        /// cancellation if the token was cancelled, so only failures without cancellation are
        /// retried.
        /// </summary>
        public bool UploadFile(Stream source, string targetpath, CancellationToken cancellationToken)
        {
            // The target path is split into a file name and a directory for the controller's
            // upload call.
            var rpath = new ViewModels.FileSystem.RemoteFilePath(targetpath);
            var lastException = default(Exception);
            for (var i = 0; i <= _uploadRetries; ++i)
            {
                try
                {
                    return Controller.UploadFileWithProgress(source, rpath.GetFileName(), rpath.GetDirectory().Path, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                catch (Exception e)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    lastException = e;
                }
            }
            // _uploadRetries is clamped to zero or more, so the loop runs at least once and
            // lastException is set whenever this line is reached.
            throw lastException;
        }

        #endregion

        /// <summary>
        /// Shared by all instances, and the same string also serves as the lock object that
        /// serializes writes.
        /// </summary>
        private static readonly string _logFilePath = Path.Combine(Path.GetTempPath(), "SydaRio.FirmwareUpdate.Ssh.log");

        /// <summary>
        /// Formats the text with string.Format and appends a line stamped with the time and the
        /// controller's string form. Any I/O or format error inside the lock is swallowed, so
        /// logging cannot interrupt an update.
        /// </summary>
        private void LogSsh(string text, params object[] args)
        {
            lock (_logFilePath)
            {
                try
                {
                    // Runs on the first write in the process. A file last written on an earlier
                    // calendar day is deleted first; for example, a last write yesterday at 23:59
                    // gives a difference of 1 day, which is greater than 0. A header line is then
                    // appended.
                    if (!_logCreated)
                    {
                        // Delete log file if it exists, but last write lies more than a day in the past
                        if (File.Exists(_logFilePath))
                            if ((DateTime.Today - File.GetLastWriteTime(_logFilePath).Date).TotalDays > 0)
                                File.Delete(_logFilePath);

                        //header
                        using (var w = File.AppendText(_logFilePath))
                            w.WriteLine("FirmwareUpdate SSH log created {0}.", DateTime.Now);

                        // Set only after the header is written. If deletion or the header fails,
                        // the catch leaves this false and the next call tries again.
                        _logCreated = true;
                    }

                    using (var w = File.AppendText(_logFilePath))
                        w.WriteLine("[{0}][{1}] {2}", DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat), Controller, string.Format(text, args));
                }
                catch { }
            }
        }

        /// <summary>
        /// Static, so the daily reset and the header happen once per process across all
        /// ControllerImpl instances.
        /// </summary>
        private static bool _logCreated;
        /// <summary>
        /// Read from the process command line when each instance is created.
        /// </summary>
        private readonly bool _debugOutput = Environment.GetCommandLineArgs().Contains("--updatedebugoutput");

        /// <summary>
        /// Ties the SSH connection to the host key subscription, so disposing the value returned by
        /// UseConnection ends both.
        /// </summary>
        private class Connector : IDisposable
        {
            private readonly ControllerImpl _impl;
            private readonly IDisposable _connection;

            /// <summary>
            /// The handler is subscribed before the connection opens because host key checks happen
            /// during connect. If UseSsh throws, the handler is unsubscribed again.
            /// </summary>
            internal Connector(ControllerImpl impl)
            {
                impl._security.HandleSecurity += impl.security_handleSecurity;
                try
                {
                    _connection = impl.Communication.UseSsh();
                }
                catch
                {
                    impl._security.HandleSecurity -= impl.security_handleSecurity;
                    throw;
                }
                // Assigned only after UseSsh succeeds, because Dispose reaches the security
                // manager through this field.
                _impl = impl;
            }

            public void Dispose()
            {
                // The handler is removed before the connection is closed, so no host key events
                // reach this instance during teardown.
                _impl._security.HandleSecurity -= _impl.security_handleSecurity;
                if (_connection != null) _connection.Dispose();
            }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Maps each sequence error to a localized message and fills in the nested config tool
        /// error, device state or update error text. NoError gives an empty string, and values not
        /// listed fall back to the enum name.
        /// </summary>
        public static string ToPrettyString(this SequenceErrorInfo error)
        {
            switch (error.SequenceError)
            {
                case SequenceError.NoError:
                    return "";
                case SequenceError.QueryStatusFailed:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_QueryStatusFailed, error.ConfigToolError.ToPrettyString());
                case SequenceError.CannotClearUpdateStatus:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_CannotClearUpdateStatus, error.ConfigToolError.ToPrettyString());
                case SequenceError.CannotStartUpdateBecauseOfControllerStatus:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_CannotStartUpdateBecauseOfControllerStatus, error.DeviceState.ToPrettyString());
                case SequenceError.CannotActivateUpdateMode:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_CannotActivateUpdateMode, error.ConfigToolError.ToPrettyString());
                case SequenceError.UnexpectedStatusWhileActivatingUpdateMode:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_UnexpectedStatusWhileActivatingUpdateMode, error.DeviceState.ToPrettyString());
                case SequenceError.ActivationTimeout:
                    return Properties.Resources.FwUpdate_SequenceError_ActivationTimeout;
                case SequenceError.CouldNotStartUpdate:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_CouldNotStartUpdate, error.ConfigToolError.ToPrettyString());
                case SequenceError.UpdateFailed:
                    // This is the only case that shows the separate numeric UpdateErrorCode, next
                    // to AdditionalInfo.
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_UpdateFailed, error.AdditionalInfo, error.UpdateError.ToPrettyString(error.UpdateErrorCode));
                case SequenceError.CouldNotConfirm:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_CouldNotConfirm, error.ConfigToolError.ToPrettyString());
                case SequenceError.UpdateCompleteButWrongStatus:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_UpdateCompleteButWrongStatus, error.DeviceState.ToPrettyString(), error.AdditionalInfo);
                case SequenceError.UpdateTimeout:
                    return Properties.Resources.FwUpdate_SequenceError_UpdateTimeout;
                case SequenceError.UnexpectedStatus:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_UnexpectedStatus, error.DeviceState.ToPrettyString());
                case SequenceError.CannotSetTimeout:
                    return string.Format(Properties.Resources.FwUpdate_SequenceError_CannotSetTimeout, error.ConfigToolError.ToPrettyString());
                default:
                    return error.SequenceError.ToString();
            }
        }

        public static string ToPrettyString(this ConfigToolError error)
        {
            // The resource key is built from the enum name. A defined value, or any value with a
            // resource, renders as text plus its number, such as "Text (5)". An undefined value
            // without a resource returns its ToString, which for an undefined enum is just the
            // number.
            var prettyName = Properties.Resources.ResourceManager.GetString("FwUpdate_ConfigToolError_" + error, Properties.Resources.Culture);
            if (prettyName != null || Enum.IsDefined(typeof(ConfigToolError), error))
                return string.Format("{0} ({1})", prettyName ?? error.ToString(), (int)error);

            return error.ToString();
        }

        public static string ToPrettyString(this FirmwareUpdateDeviceState state)
        {
            // Unlike the other overloads, no number is appended; the fallback is the plain enum
            // name.
            var prettyName = Properties.Resources.ResourceManager.GetString("FwUpdate_FirmwareUpdateDeviceState_" + state, Properties.Resources.Culture);
            if (prettyName != null)
                return prettyName;

            return state.ToString();
        }

        public static string ToPrettyString(this UpdateError error, int code)
        {
            var prettyName = Properties.Resources.ResourceManager.GetString("FwUpdate_UpdateError_" + error, Properties.Resources.Culture);
            // The number shown is the separate code argument, not the enum value. An unknown error
            // without a resource yields only that code.
            if (prettyName != null || Enum.IsDefined(typeof(UpdateError), error))
                return string.Format("{0} ({1})", prettyName ?? error.ToString(), code);

            return code.ToString();
        }

        public static string ToPrettyString(this SequenceStateInfo info)
        {
            string text = Properties.Resources.ResourceManager.GetString("FwUpdate_SequenceState_" + info.State, Properties.Resources.Culture);
            if (text == null) text = info.State.ToString();

            // For example, percentage 40 gives "text: 40%", while a state without a percentage
            // ends with a period.
            string suffix = info.HasPercentage ? string.Format(": {0}%", info.Percentage) : ".";

            return text + suffix;
        }

        public static FirmwareUpdateTiming GetUpdateTimings(this ConfigurationFile.File file)
        {
            var timings = file.TimingsSection;
            // A zero TimeSpan in the configuration means unset and becomes null. The exception is
            // UpdateTimeout, which defaults to 1500 seconds, that is 25 minutes.
            var timing = new FirmwareUpdateTiming(timings.MinimumPollInterval == TimeSpan.Zero ? (TimeSpan?)null : timings.MinimumPollInterval,
                timings.RebootTimeout == TimeSpan.Zero ? (TimeSpan?)null : timings.RebootTimeout,
                timings.ActivationTimeout == TimeSpan.Zero ? (TimeSpan?)null : timings.ActivationTimeout, 
                timings.UpdateTimeout == TimeSpan.Zero ? TimeSpan.FromSeconds(1500) : timings.UpdateTimeout, 
                timings.ConfirmTimeout == TimeSpan.Zero ? (TimeSpan?)null : timings.ConfirmTimeout, 
                timings.ErrorTimeout == TimeSpan.Zero ? (TimeSpan?)null : timings.ErrorTimeout,
                timings.StatusTimeout == TimeSpan.Zero ? (TimeSpan?)null : timings.StatusTimeout);
            // Set after construction, with the same rule that zero becomes null.
            timing.DeviceUploadTimeout = timings.DeviceUploadTimeout == TimeSpan.Zero ? (TimeSpan?)null : timings.DeviceUploadTimeout;
            return timing;
        }

        public static IFirmwareUpdateDiagnosticsService CreateDiagnosticsService(this Controller controller, FirmwareUpdateTiming timings, Communication.SecurityManager security)
        {
            // Passes a factory instead of an instance, and each ControllerImpl it creates uses the
            // default three upload retries. The second timeout is twice StatusTimeout; for
            // example, 10 seconds gives 20 seconds.
            return new FirmwareUpdateDiagnosticsService(() => new ControllerImpl(controller, security), timings.StatusTimeout, TimeSpan.FromMilliseconds(timings.StatusTimeout.TotalMilliseconds * 2));
        }
    }
}
