/*
 * Command page that offers a fixed list of seven commands as checkboxes. The checks come from the
 * selected set's CommandPrev|CommandPost mask, or from the limitations section when no default set
 * was selected. Accept and CommitSelections OR the checked commands into one mask and store it in
 * both CommandPost and CommandPrev. Editing is allowed offline, or online when set 0 or no set is
 * selected and neither limitation entry is locked.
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
    public class SelectFromAllCommandsViewModel : SelectCommandViewModel
    {
        /// <summary>
        /// Static and shared by every instance; the per-instance list copies only the references,
        /// so a checkbox state set on one page shows on every page.
        /// </summary>
        public static readonly List<CommandEntry> AllCommands = new List<CommandEntry>()
        {
            new CommandEntry(Resources.Command_Stop, PlcCommand.Stop, Resources.CommandStop_Tooltip),
            new CommandEntry(Resources.Command_Reset, PlcCommand.Reset, Resources.CommandReset_Tooltip),
            new CommandEntry(Resources.Command_ResetCold, PlcCommand.ResetCold, Resources.CommandResetCold_Tooltip),
            new CommandEntry(Resources.Command_ResetOrigin, PlcCommand.ResetOrigin, Resources.CommandResetOrigin_Tooltip),
            new CommandEntry(Resources.Command_Load, PlcCommand.Load, Resources.CommandLoad_Tooltip),
            new CommandEntry(Resources.Command_Start, PlcCommand.Start, Resources.CommandStart_Tooltip),
            new CommandEntry(Resources.Command_ReStart, PlcCommand.ReStart, Resources.CommandRestart_Tooltip)
        };

        public SelectFromAllCommandsViewModel()
        {
            CanSelectAllCommands = true;
            AddButton(PageButtons.Next);
        }

        private List<CommandEntry> _selectedAllCommands;
        public List<CommandEntry> SelectedAllCommands 
        { 
            // Created on first access as a copy of AllCommands, so the value is never null.
            get { return _selectedAllCommands ?? (_selectedAllCommands = new List<CommandEntry>(AllCommands)); }
        }

        protected override void SelectCommands(CommandSet set)
        {
            // For example, a set with CommandPrev Stop and CommandPost Start checks Stop and
            // Start.
            SelectCommands(SelectedAllCommands, set.CommandPrev | set.CommandPost);
        }

        public override string MainTitle { get { return Resources.Wizard_MainTitle_SelectCommands; } }

        public override bool Cancel(bool withoutAskingUser)
        {
            CommitSelections();
            return base.Cancel(withoutAskingUser);
        }

        public override void CommitSelections()
        {
            if(SelectedAllCommands!=null)
            {
                if (SelectedAllCommands.Any(x => x.IsCommandSelected))
                {
                    // Checked Stop and Start give Stop|Start, which is stored in both entries.
                    // With nothing checked the values stay unchanged, unlike Accept, which writes
                    // 0.
                    Workflow.Data.Configuration.LimitationsSection.CommandPost = SelectedAllCommands.Where(x => x.IsCommandSelected).Select(x => x.Command).Aggregate((a, b) => a | b);
                    Workflow.Data.Configuration.LimitationsSection.CommandPrev = Workflow.Data.Configuration.LimitationsSection.CommandPost;
                }
            }
        }

        public override bool Accept()
        {
            if (SelectedAllCommands != null)
            {               
                if (SelectedAllCommands.Any(x => x.IsCommandSelected))
                {
                    Workflow.Data.Configuration.LimitationsSection.CommandPost = SelectedAllCommands.Where(x => x.IsCommandSelected).Select(x => x.Command).Aggregate((a, b) => a | b);
                    Workflow.Data.Configuration.LimitationsSection.CommandPrev = Workflow.Data.Configuration.LimitationsSection.CommandPost;
                }
                else
                {
                    Workflow.Data.Configuration.LimitationsSection.CommandPost = 0;
                    Workflow.Data.Configuration.LimitationsSection.CommandPrev = 0;
                }
            }
            return true;
        }

        public override void Init(Step<SydaRioStep> step)
        {
            base.Init(step);
            // When a default set was selected, base.Init has already checked its commands through
            // the overridden hook.
            if (!WasDefaultSelected)
            {
                SelectCommands(SelectedAllCommands, Workflow.Data.Configuration.LimitationsSection.CommandPost | Workflow.Data.Configuration.LimitationsSection.CommandPrev);
            }
            // AllCommands holds the same entry objects as SelectedAllCommands, so hiding Load here
            // affects the visible list.
            UpdateLoadCommand(AllCommands);
            UpdateLock();
            OnPropertyChanged("CanSkip");
        }

        protected override void UpdateLock()
        {
            // Online with set 0 and neither entry locked gives true; online with set 1 gives
            // false.
            CanSelectAllCommands = IsOffline || (
                (SelectedCommandSet == null || SelectedCommandSet.Number <= 0) &&
                (!Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("CommandPrev") &&
                 !Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("CommandPost")));
            OnPropertyChanged("CanSelectAllCommands");
        }

        public override bool IsFileUpload { get { return false; } }

        public override bool CanSkip
        {
            get
            {
                // Online, this is true only when no set is selected and neither entry is locked.
                // Offline, it is true for any selection except set 0.
                return (SelectedCommandSet == null || SelectedCommandSet.Number != 0) && CanSelectAllCommands;
            }
        }

        public override void Skip()
        {
            // Clearing every check makes Accept write 0 to both entries. Online the wizard then
            // advances; offline the page stays and the NoCommand mask is applied to the
            // checkboxes.
            foreach (var command in SelectedAllCommands)
            {
                command.IsCommandSelected = false;
            }
            Accept();
            if (IsOnline)
            {
                Workflow.GoNext();
            }
            else
            {
                SelectCommands(SelectedAllCommands, PlcCommand.NoCommand);
            }
        }
    }
}
