/*
 * Scans network addresses for controllers. PreparePingExecution builds one Ping per address taken
 * from the EthernetEntry ranges, and StartPing sends them asynchronously 10 ms apart. Replies
 * arrive in ping_Completed and are handled under _resultLock: addresses that do not answer are
 * reported at once, and answering ones get a new thread that identifies them through a fresh
 * ControllerCommunication, filters them by MAC prefix and then reads their full information. Every
 * counted result goes through UpdateProgress, which decrements _remainingPings and signals the
 * caller-supplied Finished event at zero; cancellation and send failures signal it early.
 * Per-address status lines are shared between threads under a lock on the progress list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using SydaRio.ViewModels;

namespace SydaRio.Communication
{
    public class ControllerPing : INotifyPropertyChanged
    {
        /// <summary>
        /// One status line per address; the text shown is always that of the last entry in the
        /// list.
        /// </summary>
        private class ControllerProgress
        {
            public ControllerProgress(string address, string text)
            {
                Address = address;
                Text = text;
            }

            public string Address { get; private set; }
            public string Text { get; set; }
        }

        public CommunicationSettings CommunicationSettings { get; private set; }

        /// <summary>
        /// Serializes result handling: counting, progress, cancellation checks and Finished
        /// signalling in OnPingCompleted, IdentifyNextDevice and ReportNoController.
        /// </summary>
        private readonly Object _resultLock = new Object();
        /// <summary>
        /// A 32-byte payload sent with every echo request and shared by all Ping objects.
        /// </summary>
        private readonly byte[] _buffer = new byte[32];
        private int _progressBarValue;
        private bool _isCancelling = false;

        private List<ControllerProgress> _controllerProgress = new List<ControllerProgress>();

        public int ProgressBarValue { get { return _progressBarValue; } }
        public string ProgressText { get; private set; }

        public event EventHandler<ProgressEventArgs> ProgressChanged;
        public event EventHandler<ControllerRespondedEventArgs> ControllerResponded;

        /// <summary>
        /// Raises a notification only when the value changes. It is checked while entries are
        /// built, before each send, on each completion and before each identification step.
        /// </summary>
        public bool IsCancelling
        {
            get
            {
                return _isCancelling;
            }

            set
            {
                if (_isCancelling != value)
                {
                    _isCancelling = value;
                    OnPropertyChanged("IsCancelling");
                }
            }
        }

        /// <summary>
        /// Must be set by the caller before StartPing, because sends and completions read its
        /// count. It is signalled only while its count is above zero, since signalling at zero
        /// throws InvalidOperationException.
        /// </summary>
        public CountdownEvent Finished { get; set; }
        private List<PingEntry> _pingEntries;
        /// <summary>
        /// Decremented only in UpdateProgress, whose callers here all hold _resultLock.
        /// </summary>
        private int _remainingPings;
        public bool IsRunning { get; private set; }
        public bool RequirePlc { get; set; }
        public bool RequireSecurity { get; set; } // used for SSH check
        public bool RequireSsh { get; set; }

        public ControllerPing(CommunicationSettings settings)
        {
            CommunicationSettings = settings;
        }

        /// <summary>
        /// Resets progress and flags, unhooks the previous run's Ping objects and builds a new
        /// entry list; it returns whether there is work. Example: one entry with 3 matching
        /// addresses and one with none gives 3 pings, _remainingPings is 3, and the result is true.
        /// Any exception, such as IPAddress.Parse rejecting an address, gives false.
        /// </summary>
        public bool PreparePingExecution(params EthernetEntry[] entries)
        {
            try
            {
                ClearProgress();
                IsCancelling = false;
                OnPropertyChanged("IsCancelling");
                IsRunning = true;
                OnPropertyChanged("IsRunning");
                OnProgressChanged(0);

                // Unhooking keeps late completions from an earlier run out of ping_Completed,
                // where they would decrement the new count.
                if (_pingEntries != null)
                {
                    foreach (var pingEntry in _pingEntries)
                    {
                        pingEntry.Ping.PingCompleted -= ping_Completed;
                    }
                }

                _pingEntries = new List<PingEntry>();
                foreach (EthernetEntry entry in entries)
                {
                    var addresses = GetIpAddresses(entry);
                    // The capacity grows per entry by that entry's address count.
                    _pingEntries.Capacity = _pingEntries.Count + addresses.Count;
                    for (int i = 0; i < addresses.Count; i++)
                    {
                        if (IsCancelling)
                        {
                            IsRunning = false;
                            OnPropertyChanged("IsRunning");
                            break;
                        }
                        
                        var pingEntry = new PingEntry {Ping = new Ping(), Address = IPAddress.Parse(addresses[i]), Comment = entry.Name };
                        pingEntry.Ping.PingCompleted += ping_Completed;
                        _pingEntries.Add(pingEntry);
                    }
                }
                _remainingPings = _pingEntries.Count;
                // With no addresses nothing will ever signal completion, so the run ends here and
                // false is returned.
                if (_remainingPings == 0)
                {
                    IsRunning = false;
                    OnPropertyChanged("IsRunning");
                }
            }
            catch
            {
                IsRunning = false;
                OnPropertyChanged("IsRunning");
            }

            return IsRunning;
        }

        /// <summary>
        /// Runs on the caller's thread and sends in list order, pausing 10 ms between sends. It
        /// stops at the first send that SendNextPing refuses, after a cancellation or an unexpected
        /// error.
        /// </summary>
        public void StartPing()
        {
            var pingEntries = _pingEntries;
            if (pingEntries != null)
            {
                foreach (var pingEntry in pingEntries)
                {
                    if (!SendNextPing(pingEntry))
                    {
                        IsRunning = false;
                        OnPropertyChanged("IsRunning");
                        return;
                    }

                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Each request uses a 2000 ms timeout, a TTL of 32 and the don't-fragment flag, and passes
        /// the entry as user state. A PingException is turned into a DestinationNetworkUnreachable
        /// result that is counted normally, and the scan continues. Any other exception signals
        /// Finished and stops the scan.
        /// </summary>
        private bool SendNextPing(PingEntry entry)
        {
            try
            {
                if (IsCancelling)
                {
                    IsCancelling = false;
                    OnPropertyChanged("IsCancelling");
                    IsRunning = false;
                    OnPropertyChanged("IsRunning");

                    if (Finished.CurrentCount > 0)
                    {
                        Finished.Signal();
                    }
                    return false;
                }

                entry.Ping.SendAsync(entry.Address, 2000, _buffer, new PingOptions(32, true), entry);
                return true;
            }
            catch (PingException)
            {
                entry.Status = IPStatus.DestinationNetworkUnreachable;
                OnPingCompleted(entry);
                return true;
            }
            catch
            {
                if (Finished.CurrentCount > 0)
                {
                    Finished.Signal();
                }
                return false;
            }
        }

        private void ping_Completed(object sender, PingCompletedEventArgs e)
        {
            // The user state is the PingEntry passed to SendAsync.
            var entry = (PingEntry) e.UserState;
            // A cancelled or failed send has no reply.
            entry.Status = e.Reply?.Status ?? IPStatus.Unknown;
            OnPingCompleted(entry);
        }

        /// <summary>
        /// Ignores results once Finished has reached zero, and on cancellation signals Finished and
        /// returns. Success hands the entry to an identification thread, which counts it later.
        /// Every other status is reported as a non-controller with FoundBy Manual and counted here.
        /// </summary>
        private void OnPingCompleted(PingEntry ping)
        {
            lock (_resultLock)
            {
                if (Finished.CurrentCount == 0)
                {
                    // We already cancelled - just return
                    return;
                }

                // Has the scan been cancelled? Die.
                if (IsCancelling && Finished.CurrentCount > 0)
                {
                    IsCancelling = false;
                    OnPropertyChanged("IsCancelling");
                    IsRunning = false;
                    OnPropertyChanged("IsRunning");

                    Finished.Signal();
                    return;
                }

                // If ping was successful, identify device in separate thread (can be slow)
                if (ping.Status == IPStatus.Success)
                {
                    if (Finished.CurrentCount > 0)
                    {
                        // Each responding address gets its own thread because identification talks
                        // to the device. IdentifyNextDevice takes _resultLock first, so the thread
                        // waits until this method has released it.
                        var thread = new Thread(IdentifyNextDevice);
                        thread.Start(ping);
                    }
                }
                else
                {
                    OnControllerResponded(new ControllerViewItem()
                    {
                        IsSelected = false, CurrentIpAddress = ping.Address.ToString(),
                        IpAddress = ping.Address.ToString(), FoundBy = ControllerFoundBy.Manual, UserComment = ping.Comment
                    }, false);

                    UpdateProgress();
                }

                // The Ping is disposed once its reply has been handled; the entry still holds the
                // reference.
                if (ping.Ping != null)
                {
                    ping.Ping.Dispose();
                }
            }
        }

        /// <summary>
        /// The format string comes from the resource SelectController_CommunicationEventType_
        /// followed by the type name, with {0} as the address and {1} as the type. Updating an
        /// existing address changes its text, but ProgressText still shows the last entry.
        /// </summary>
        private void AddProgress(string address, CommunicationEventType type)
        {
            lock (_controllerProgress)
            {
                string text = string.Format(Properties.Resources.ResourceManager.GetString(string.Format("SelectController_CommunicationEventType_{0}", type), Properties.Resources.Culture), address, type);

                ControllerProgress existing = _controllerProgress.FirstOrDefault(x => x.Address == address);
                if (existing != null)
                {
                    existing.Text = text;
                    ProgressText = _controllerProgress.Last().Text;
                }
                else
                {
                    _controllerProgress.Add(new ControllerProgress(address, text));
                    ProgressText = text;
                }
            }

            OnPropertyChanged("ProgressText");
        }

        /// <summary>
        /// After removal the last remaining entry's text is shown, or an empty string when none is
        /// left.
        /// </summary>
        private void RemoveProgress(string address)
        {
            lock (_controllerProgress)
            {
                _controllerProgress.RemoveAll(x => x.Address == address);
                if (_controllerProgress.Count > 0)
                {
                    ProgressText = _controllerProgress.Last().Text;
                }
                else
                {
                    ProgressText = "";
                }
            }

            OnPropertyChanged("ProgressText");
        }

        private void ClearProgress()
        {
            lock (_controllerProgress)
            {
                _controllerProgress.Clear();
                ProgressText = "";
            }

            OnPropertyChanged("ProgressText");
        }

        /// <summary>
        /// Reports a device that is not identified as one of the maker's controllers and counts it as done.
        /// </summary>
        private void ReportNoController(PingEntry entry)
        {
            // FoundBy Filter separates devices that answered but were rejected from addresses that
            // did not answer, which are reported with Manual.
            OnControllerResponded(new ControllerViewItem()
            {
                IsSelected = false, CurrentIpAddress = entry.Address.ToString(),
                IpAddress = entry.Address.ToString(), FoundBy = ControllerFoundBy.Filter, UserComment = entry.Comment
            }, false);
            lock (_resultLock)
            {
                UpdateProgress();
            }
        }

        /// <summary>
        /// Every path that runs while Finished is still open counts the entry exactly once, through
        /// ReportNoController or UpdateProgress, so the count can reach zero. Phase one reads only
        /// the identification over a new Ethernet communication; phase two reads the full
        /// information.
        /// </summary>
        private void IdentifyNextDevice(object state)
        {
            var entry = (PingEntry)state;

            lock (_resultLock)
            {
                if (Finished.CurrentCount == 0 || IsCancelling)
                {
                    // We already cancelled - die, counted down like any other result, so Finished
                    // is still signalled.
                    if (Finished.CurrentCount > 0)
                    {
                        UpdateProgress();
                    }
                    return;
                }
            }

            IControllerInformation info;
            // First check, if the controller is an Oblerio one
            EventHandler<CommunicationEventOccuredEventArgs> progressHandler = (s, e) =>
                {
                    AddProgress(e.Source.Address, e.Type);
                };

            var comm = new ControllerCommunication(CommunicationSettings)
            {
                Address = entry.Address.ToString(),
                Type = ControllerConnectionType.Ethernet
            };

            try
            {
                comm.CommunicationEventOccured += progressHandler;
                // Any exception from ReadIdentification leaves info null, so the device is
                // reported as not a controller.
                info = comm.Information;
                info.ReadIdentification();
            }
            catch
            {
                info = null;
            }
            finally
            {
                comm.CommunicationEventOccured -= progressHandler;
                // The status line is removed whatever the outcome of the identification.
                RemoveProgress(comm.Address);
            }

            // Example: a MAC address "00:30:DE:01:02:03" passes, because the comparison ignores
            // case; one starting "00:1A" is reported through ReportNoController.
            if (info == null || info.Identification == null || string.IsNullOrEmpty(info.Identification.MacAddress) 
                || !info.Identification.MacAddress.StartsWith("00:30:de", StringComparison.InvariantCultureIgnoreCase))
            {
                ReportNoController(entry);
                return;
            }

            // If the previous check was ok, fetch information from device
            if (IsCancelling)
            {
                // Counted down like any other result, so Finished is still signalled.
                lock (_resultLock)
                {
                    UpdateProgress();
                }
                return;
            }

            try
            {
                info.Communication.CommunicationEventOccured += progressHandler;
                AddProgress(info.Communication.Address, CommunicationEventType.ReadingInformation);
                // With onlyMissing true the identification just read is not fetched again.
                info.ReadInformation(true, RequirePlc, RequireSecurity);
            }
            catch
            {
                // A device that stops answering is reported and counted like one that can't be
                // identified.
                ReportNoController(entry);
                return;
            }
            finally
            {
                // This also runs after the return in the catch, so the status line is removed in
                // every case.
                info.Communication.CommunicationEventOccured -= progressHandler;
                RemoveProgress(info.Communication.Address);
            }

            // ControllerExists true marks the only results that carry an Information object.
            OnControllerResponded(new ControllerViewItem()
            {
                IsSelected = false,
                CurrentIpAddress = entry.Address.ToString(),
                IpAddress = entry.Address.ToString(),
                FoundBy = ControllerFoundBy.Filter,
                UserComment = entry.Comment,
                Information = info,
            }, true);

            lock (_resultLock)
            {
                UpdateProgress();
            }
        }

        /// <summary>
        /// Callers must hold _resultLock. Example: with 4 pings, the third result leaves
        /// _remainingPings at 1, and (4 - 1) * 100 / 4 gives 75. Reaching zero ends the run and
        /// signals Finished.
        /// </summary>
        private void UpdateProgress()
        {
            _remainingPings--;

            int progress = (_pingEntries.Count() - _remainingPings) * 100 / _pingEntries.Count();
            OnProgressChanged(progress);

            if (_remainingPings == 0)
            {
                IsRunning = false;
                OnPropertyChanged("IsRunning");
                if (Finished.CurrentCount > 0)
                {
                    Finished.Signal();
                }
            }
        }

        private List<string> GetIpAddresses(EthernetEntry entry)
        {
            // The entry's own IpAddress is expanded into every address it matches.
            return entry.GetMatchingAddresses(entry.IpAddress).ToList();
        }

        protected virtual void OnProgressChanged(int progress)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new ProgressEventArgs(progress));
            }
        }

        protected virtual void OnControllerResponded(ControllerViewItem controller, bool controllerExists)
        {
            if (ControllerResponded != null)
            {
                ControllerResponded(this, new ControllerRespondedEventArgs(controller, controllerExists));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
