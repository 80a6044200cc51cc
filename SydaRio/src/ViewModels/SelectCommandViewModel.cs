/*
 * Base logic for the command-selection pages. On Init it rebuilds the list of command sets and
 * selects the first set marked as default. Entry 0 of that list is built from the limitations
 * section's CommandPrev and CommandPost values, and the other entries come from the configured
 * command-set sections. Choosing a set calls the SelectCommands and UpdateLock hooks, which
 * derived pages override, and then raises change notifications. The lock icon and its tooltip come
 * from locked CommandPrev or CommandPost entries, or from there being more than one set.
 */
using PlcHandlerNet;
using SydaRio.ConfigurationFile;
using SydaRio.Workflow;
using System.Collections.Generic;
using System.Linq;
using SydaRio.Properties;

namespace SydaRio.ViewModels
{
    // ReSharper disable once InconsistentNaming
    public class SelectCommandViewModel : SydaRioPageViewModel
    {
        /// <summary>
        /// The same list instance is kept for the page's lifetime; ReloadCommandSets clears and
        /// refills it in place.
        /// </summary>
        private List<CommandSet> _commandSets = new List<CommandSet>();

        public virtual bool IsFileUpload { get { return true; } }

        public bool IsNoFileUpload { get { return !IsFileUpload; } }

        public bool CanSelectCommandsBefore { get; protected set; }

        public bool CanSelectCommandsAfter { get; protected set; }

        public bool CanSelectAllCommands { get; protected set; }

        public List<CommandSet> CommandSets { get { return _commandSets; } }

        /// <summary>
        /// More than one entry is needed because entry 0 is always the set built from the
        /// limitations section, so only configured sets give a real choice.
        /// </summary>
        public bool CanSelectCommandSet { get { return CommandSets != null && CommandSets.Count > 1; } }

        private CommandSet _selectedCommandSet;
        public CommandSet SelectedCommandSet
        {
            get { return _selectedCommandSet; }
            set
            {
                // Assigning the set that is already selected returns early, so the hooks and
                // notifications do not run again.
                if (_selectedCommandSet == value)
                    return;
                _selectedCommandSet = value;
                // Assigning null stores it but runs no hooks and raises no notifications, so the
                // command checkboxes keep their current state.
                if (_selectedCommandSet != null) 
                { 
                // SelectCommands runs before UpdateLock because derived lock logic reads
                // SelectedCommandSet.Number.
                SelectCommands(_selectedCommandSet);
                UpdateLock();
                OnPropertyChanged("SelectedCommandSet");
                OnPropertyChanged("IsLockIconVisible");
                OnPropertyChanged("CanSkip");
                }
            }
        }

        public string InitWarningMessageText { get; set; }

        protected virtual void UpdateLock() { }

        protected virtual void SelectCommands(CommandSet set) { }

        public override void Init(Step<SydaRioStep> step)
        {
            base.Init(step);
            // The reload comes first because it may select the default set, and the lock state
            // depends on the selected set.
            ReloadCommandSets();
            UpdateLock();
            OnPropertyChanged("IsLockIconVisible");
        }

        private void ReloadCommandSets()
        {
            CommandSets.Clear();
            // Entry 0 mirrors the current limitation values and takes its display name from
            // resources.
            CommandSets.Add(new CommandSet(0) { CommandPost = Workflow.Data.Configuration.LimitationsSection.CommandPost, CommandPrev = Workflow.Data.Configuration.LimitationsSection.CommandPrev, Name = Properties.Resources.CommandPage_CommandSetZero });
            foreach (var set in Workflow.Data.Configuration.GetCommandSetSections())
            {
                var entry = new CommandSet(set.Number) { Name = set.CommandName, CommandPost = (PlcCommand)set.CommandPost, CommandPrev = (PlcCommand)set.CommandPrev, IsDefault = set.IsDefault };
                CommandSets.Add(entry);
            }

            OnPropertyChanged("CommandSets");
            // If several sections are marked default, only the first one in configuration order is
            // selected.
            var setMarkedDefault = CommandSets.FirstOrDefault(x => x.IsDefault);
            // Reset on every reload; derived pages read it after base.Init to decide whether to
            // apply the limitation values themselves.
            WasDefaultSelected = false;
            if (setMarkedDefault != null)
            {
                SelectedCommandSet = setMarkedDefault;
                WasDefaultSelected = true;
            }
        }

        protected bool WasDefaultSelected { get; private set; }

        protected void SelectCommands(List<CommandEntry> list, PlcCommand command)
        {
            foreach (var entry in list)
            {
                // An entry is checked only if all of its bits are in the mask. For example, mask
                // Stop|Start checks the Stop and Start entries and unchecks the rest.
                entry.IsCommandSelected = command.HasFlag(entry.Command);
            }
        }

        private bool HideLoadCommand
        {
            get
            {
                // True when any controller reports an active V3 runtime. Each level is
                // null-checked, and missing workflow data gives false.
                if (Workflow != null && Workflow.Data != null && Workflow.Data.Controllers != null)
                    return Workflow.Data.Controllers.Any(x => x != null && x.Information != null && x.Information.Identification != null && x.Information.Identification.IsV3RuntimeActive);
                return false;
            }
        }

        protected void UpdateLoadCommand(IEnumerable<CommandEntry> entries)
        {
            var loadEntry = entries.FirstOrDefault(x => x.Command == PlcCommand.Load);
            if (loadEntry != null)
            {
                // Hiding is recomputed on each call, and a hidden Load entry is also unchecked so
                // it cannot end up in a command mask built from the checked entries.
                loadEntry.IsHidden = HideLoadCommand;
                if (loadEntry.IsHidden)
                {
                    loadEntry.IsCommandSelected = false;
                }
            }
        }

        public virtual void Skip()
        {
        }

        public virtual bool CanSkip { get { return false; } }

        public override bool IsLockIconVisible
        {
            // Offline or unlocked pages never show the icon.
            get { return !IsOffline && !IsUnlocked && (GetConfigurationEntries().Any(x => x.IsLocked) || this.CommandSets.Count > 1) ; }
        }

        public override string LockIconToolTipText { get { return GetToolTipTextForLockIcon(); } }



        public override string GetToolTipTextForLockIcon()
        {
            var ret = new List<string> { Resources.Command_IconToolTipText };
            if(GetConfigurationEntries().Where(x => x.IsLocked )!=null)
            foreach (var cd in GetConfigurationEntries().Where(x => x.IsLocked))
            {
                // Each locked entry is listed by name and current value.
                ret.Add(string.Format("{0} {1}", cd.EntryName, cd.Entry.Value));
            }
            if (this.CommandSets.Count > 1) 
                foreach (var item in this.CommandSets.Skip(1))
                {
                    ret.Add(string.Format("Command Set: {0}", item.Name));
                }
            return string.Join("\n", ret);
        }

        public override IEnumerable<ConfigurationData> GetConfigurationEntries()
        {
            // Entries are produced lazily, so each enumeration fetches them from the limitations
            // section again.
            yield return new ConfigurationData(Workflow.Data.Configuration.LimitationsSection.GetEntry("CommandPrev"));
            yield return new ConfigurationData(Workflow.Data.Configuration.LimitationsSection.GetEntry("CommandPost"));
        }

        public SelectCommandViewModel()
        { }
    }
}
