/*
 * Models one numbered, named command set whose before and after steps are each kept both as a
 * PlcCommand flag value and as a list of selectable entries, with the two kept in step both ways.
 * Assigning CommandPrev or CommandPost marks each entry of the matching list as selected when its
 * command flag is present, and toggling an entry ORs its flag into that value or masks it out. The
 * entry lists are built lazily on first read by cloning the shared templates of
 * SelectCommandForUploadViewModel, so each set owns its own entries. The setters' equality checks
 * end the round trip between a value and its entries.
 */
using PlcHandlerNet;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Oblerio.DRM.Client;

namespace SydaRio.ViewModels
{
    public class CommandSet : INotifyPropertyChanged
    {
        string _name;
        int _number;
        PlcHandlerNet.PlcCommand _commandPrev;
        PlcHandlerNet.PlcCommand _commandPost;
        bool _isDefault;
        List<CommandEntry> _commandsBefore;
        List<CommandEntry> _commandsAfter;

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public int Number
        {
            get { return _number; }
            set
            {
                if (_number != value)
                {
                    _number = value;
                    OnPropertyChanged("Number");
                }
            }
        }

        public PlcHandlerNet.PlcCommand CommandPrev
        {
            get { return _commandPrev; }
            set
            {
                if (_commandPrev != value)
                {
                    _commandPrev = value;
                    OnPropertyChanged("CommandPrev");
                    // Reading CommandsBefore here builds the list on first use. Each entry change
                    // this causes calls cmdPrev_PropertyChanged, which writes CommandPrev back.
                    // That result equals the value just stored, so the equality check above ends
                    // the recursion.
                    SelectCommands(this.CommandsBefore, _commandPrev);
                }
            }
        }

        public PlcHandlerNet.PlcCommand CommandPost
        {
            get { return _commandPost; }
            set
            {
                if (_commandPost != value)
                {
                    _commandPost = value;
                    OnPropertyChanged("CommandPost");
                    SelectCommands(this.CommandsAfter, _commandPost);
                }
            }
        }

        public bool IsDefault
        {
            get { return _isDefault; }
            set
            {
                if (_isDefault != value)
                {
                    _isDefault = value;
                    OnPropertyChanged("IsDefault");
                }
            }
        }

        private void SelectCommands(List<CommandEntry> list, PlcCommand cmd)
        {
            foreach (CommandEntry entry in list)
            {
                // Example: with cmd = A|B, the entries for A and B become selected and an entry
                // for C is cleared. An entry whose Command is zero always reads as selected, since
                // HasFlag of zero is true.
                entry.IsCommandSelected = cmd.HasFlag(entry.Command);
            }
        }

        public List<CommandEntry> CommandsBefore
        {
            get
            {
                if (this._commandsBefore == null)
                {
                    this._commandsBefore = new List<CommandEntry>(SelectCommandForUploadViewModel.CommandsBefore.Select(x => x.Clone()));

                    foreach (var cmdPrev in this._commandsBefore)
                    {
                        // The handler is subscribed before the reset, so a clone that was copied
                        // as selected raises the handler when it is cleared, and that removes its
                        // flags from CommandPrev.
                        cmdPrev.PropertyChanged += cmdPrev_PropertyChanged;
                        cmdPrev.IsCommandSelected = false;
                    }
                }

                return _commandsBefore;
            }
        }

        void cmdPrev_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsCommandSelected")
            {
                var cmd = sender as CommandEntry;
                if (cmd.IsCommandSelected == true)
                {
                    // The result goes through the CommandPrev setter, so it also reselects the
                    // whole list from the new value.
                    this.CommandPrev |= (cmd.Command);
                }
                else
                {
                    this.CommandPrev &= ~(cmd.Command);
                }
            }
        }

        public List<CommandEntry> CommandsAfter
        {
            get
            {
                if (this._commandsAfter == null)
                {
                    // Built the same way as CommandsBefore, but from the after-templates and wired
                    // to cmdPost_PropertyChanged, which updates CommandPost.
                    this._commandsAfter = new List<CommandEntry>(SelectCommandForUploadViewModel.CommandsAfter.Select(x => x.Clone()));

                    foreach (var cmdPost in this._commandsAfter)
                    {
                        cmdPost.PropertyChanged += cmdPost_PropertyChanged;
                        cmdPost.IsCommandSelected = false;
                    }
                }

                return _commandsAfter;
            }
        }

        void cmdPost_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsCommandSelected")
            {
                var cmd = sender as CommandEntry;
                if (cmd.IsCommandSelected == true)
                {
                    this.CommandPost |= (cmd.Command);
                }
                else
                {
                    // Clearing masks out every bit of this entry's command, including any bits
                    // that another selected entry shares.
                    this.CommandPost &= ~(cmd.Command);
                }
            }
        }

        public ObservableCollection<CommandSetString> Names { get; private set; }

        // Constructors.
        public CommandSet(int number)
        {
            // Writes the field directly, so no PropertyChanged is raised during construction;
            // Names starts empty.
            this._number = number;
            this.Names = new ObservableCollection<CommandSetString>();
        }

        // Protected methods.
        protected virtual void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        // Events.
        public event PropertyChangedEventHandler PropertyChanged;

        // Public methods.
        public override string ToString()
        {
            // For example, Number 3 and Name "Main" give "3: Main".
            return string.Format("{0}: {1}", this.Number, this.Name);
        }
    }
}
