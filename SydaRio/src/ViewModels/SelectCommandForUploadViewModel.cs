/*
 * A wizard page for choosing PLC commands to run before and after an upload or restore. Static
 * lists define the offered commands, and each page's selection lists are copies of those lists
 * holding the same CommandEntry objects, so checkbox state lives on those shared entries. Accept
 * and CommitSelections join the checked commands with bitwise OR into the CommandPrev and
 * CommandPost flags of the configuration's limitations section; Init turns those flags back into
 * checkboxes. Locking depends on the selected command set and on locked configuration entries.
 * UpdateButtons keeps Next away when INIT is chosen without default files.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SydaRio.Workflow;
using PlcHandlerNet;
namespace SydaRio.ViewModels
{
    public class SelectCommandForUploadViewModel : SelectCommandViewModel
    {
     
        /// <summary>
        /// Commands offered for before the upload. Each PlcCommand value is a flag that is ORed
        /// with the others when committed.
        /// </summary>
        public static readonly List<CommandEntry> CommandsBefore = new List<CommandEntry>()
        {
            new CommandEntry(Properties.Resources.Command_Stop, PlcCommand.Stop, Properties.Resources.CommandStop_Tooltip),
            new CommandEntry(Properties.Resources.Command_Reset, PlcCommand.RESET_COLDSTART, Properties.Resources.CommandReset_Tooltip),        
            new CommandEntry(Properties.Resources.Command_ResetCold, PlcCommand.RESET_COLDSTART_VARIANT, Properties.Resources.CommandResetCold_Tooltip),
            new CommandEntry(Properties.Resources.Command_ResetOrigin, PlcCommand.RESET_ORIGINS, Properties.Resources.CommandResetOrigin_Tooltip),
            
            };
        public static readonly List<CommandEntry> CommandsAfter = new List<CommandEntry>()
        {
            new CommandEntry(Properties.Resources.Command_Init, PlcCommand.INIT, Properties.Resources.CommandInit_Tooltip),
            new CommandEntry(Properties.Resources.Command_Load, PlcCommand.Load, Properties.Resources.CommandLoad_Tooltip),           
            new CommandEntry(Properties.Resources.Command_Reset, PlcCommand.RESET_COLDSTART, Properties.Resources.CommandReset_Tooltip),        
            new CommandEntry(Properties.Resources.Command_ResetCold, PlcCommand.RESET_COLDSTART_VARIANT, Properties.Resources.CommandResetCold_Tooltip),
            new CommandEntry(Properties.Resources.Command_Start, PlcCommand.Run, Properties.Resources.CommandStart_Tooltip),
            new CommandEntry(Properties.Resources.Command_ReStart, PlcCommand.RESET_WARMSTART, Properties.Resources.CommandRestart_Tooltip),
        };

        /// <summary>
        /// Created lazily from the static lists and never reset, so both getters always return a
        /// list.
        /// </summary>
        List<CommandEntry> _selectedCommandsBefore, _selectedCommandsAfter;

        public SelectCommandForUploadViewModel()
        {
            CanSelectCommandsAfter = CanSelectCommandsBefore = true;

            // Only after-commands trigger UpdateButtons when they change, because only the INIT
            // choice among them affects the Next button.
            foreach (var command in CommandsAfter)
            {
                command.UpdateButtonsRequired += command_UpdateButtonsRequired;
            }
        }

        private void command_UpdateButtonsRequired(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        /// <summary>
        /// The copy is a new list over the same CommandEntry objects, so IsCommandSelected is
        /// shared with the static list.
        /// </summary>
        public List<CommandEntry> SelectedCommandsBefore
        {
            get { return _selectedCommandsBefore ?? (_selectedCommandsBefore = new List<CommandEntry>(CommandsBefore)); }
        }

        public List<CommandEntry> SelectedCommandsAfter
        {
            get { return _selectedCommandsAfter ?? (_selectedCommandsAfter = new List<CommandEntry>(CommandsAfter)); }
        }

        protected override void SelectCommands(CommandSet set)
        {
            SelectCommands(SelectedCommandsBefore, set.CommandPrev);
            SelectCommands(SelectedCommandsAfter, set.CommandPost);
        }



        public override string MainTitle
        {
            get { return Properties.Resources.Wizard_MainTitle_SelectCommandsBeforeAfterUpload; }
        }

        /// <summary>
        /// Committing before base cancellation means choices made so far reach the configuration
        /// even when the page is cancelled.
        /// </summary>
        public override bool Cancel(bool withoutAskingUser)
        {
            CommitSelections();
            return base.Cancel(withoutAskingUser);
        }

        /// <summary>
        /// Writes a flag only when something is checked, since Aggregate throws on an empty
        /// sequence. Example: Stop and RESET_ORIGINS checked gives CommandPrev = Stop |
        /// RESET_ORIGINS. With nothing checked, the configured value stays as it was.
        /// </summary>
        public override void CommitSelections()
        {

            if (SelectedCommandsBefore != null)
            {
                if (SelectedCommandsBefore.Any(x => x.IsCommandSelected))
                {
                    Workflow.Data.Configuration.LimitationsSection.CommandPrev = SelectedCommandsBefore
                    .Where(x => x.IsCommandSelected)
                    .Select(x => x.Command)
                    .Aggregate((a, b) => a | b);
                }
                
            }

            
            if (SelectedCommandsAfter != null)
            {
                if (SelectedCommandsAfter.Any(x => x.IsCommandSelected))
                {
                    Workflow.Data.Configuration.LimitationsSection.CommandPost = SelectedCommandsAfter
                .Where(x => x.IsCommandSelected)
                .Select(x => x.Command)
                .Aggregate((a, b) => a | b);
                }
                
            }
        }

        /// <summary>
        /// Always returns true. Unlike CommitSelections, an empty selection is written as
        /// PlcCommand.None, so Accept clears stale flags.
        /// </summary>
        public override bool Accept()
        {
            if (SelectedCommandsBefore != null)
            {
                if(SelectedCommandsBefore.Any(x => x.IsCommandSelected))
                {
                    Workflow.Data.Configuration.LimitationsSection.CommandPrev = SelectedCommandsBefore
                   .Where(x => x.IsCommandSelected)
                   .Select(x => x.Command)
                   .Aggregate((a, b) => a | b);
                }
             
            }

            if (SelectedCommandsAfter != null)
            {
                if(SelectedCommandsAfter.Any(x => x.IsCommandSelected))
                {
                    Workflow.Data.Configuration.LimitationsSection.CommandPost = SelectedCommandsAfter
                   .Where(x => x.IsCommandSelected)
                   .Select(x => x.Command)
                   .Aggregate((a, b) => a | b);
                }
                
            }
            if (!SelectedCommandsBefore.Any(x => x.IsCommandSelected))
            {
                Workflow.Data.Configuration.LimitationsSection.CommandPrev = PlcHandlerNet.PlcCommand.None;
            }

            if (!SelectedCommandsAfter.Any(x => x.IsCommandSelected))
            {
                Workflow.Data.Configuration.LimitationsSection.CommandPost = PlcHandlerNet.PlcCommand.None;
            }
            return true;
        }


        public override void Init(Step<SydaRioStep> step)
        {
            base.Init(step);



            OnPropertyChanged(nameof(CanSelectCommandSet));

            // Unless a default command set was applied, the checkboxes are rebuilt from the
            // configured flags so earlier choices reappear.
            if (!WasDefaultSelected)
            {
                SelectCommands(SelectedCommandsBefore, Workflow.Data.Configuration.LimitationsSection.CommandPrev);
                SelectCommands(SelectedCommandsAfter, Workflow.Data.Configuration.LimitationsSection.CommandPost);
            }

            UpdateLoadCommand(CommandsAfter);


            OnPropertyChanged(nameof(CanSkip));
            UpdateButtons();
        }

        /// <summary>
        /// Offline, both lists stay editable. Online with a command set, a list is editable only if
        /// the set's Number is 0 or less and its entry is unlocked; without a set, only the lock
        /// counts.
        /// </summary>
        protected override void UpdateLock()
        {
            CanSelectCommandsBefore = SydaRioPageViewModel.IsOffline || (SelectedCommandSet != null
            ? (SelectedCommandSet.Number <= 0 && !Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("CommandPrev"))
            : !Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("CommandPrev"));

            CanSelectCommandsAfter = SydaRioPageViewModel.IsOffline || (SelectedCommandSet != null
            ? (SelectedCommandSet.Number <= 0 && !Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("CommandPost"))
            : !Workflow.Data.Configuration.LimitationsSection.IsEntryLocked("CommandPost"));

            OnPropertyChanged(nameof(CanSelectCommandsBefore));
            OnPropertyChanged(nameof(CanSelectCommandsAfter));

            UpdateButtons();
        }

        /// <summary>
        /// A set with Number 0 blocks skipping. Otherwise skipping needs both lists editable.
        /// </summary>
        public override bool CanSkip
        {
            get
            {
                return (SelectedCommandSet == null || SelectedCommandSet.Number != 0) && (CanSelectCommandsAfter && CanSelectCommandsBefore);
            }
        }

        /// <summary>
        /// Skipping clears every checkbox and then calls Accept, which writes None to both flags.
        /// Online the workflow then moves on; offline the page stays, and its checkboxes are set to
        /// match None.
        /// </summary>
        public override void Skip()
        {
            base.Skip();

            foreach (var command in SelectedCommandsBefore.Concat(SelectedCommandsAfter))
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
                SelectCommands(SelectedCommandsBefore, PlcHandlerNet.PlcCommand.None);
                SelectCommands(SelectedCommandsAfter, PlcHandlerNet.PlcCommand.None);
            }
        }

        public override bool IsFileUpload
        {
            get { return true; }
        }

        /// <summary>
        /// Online with a step, choosing INIT after the upload keeps Next only when default files
        /// exist. The restore file is checked for the Restore workflow, and the selected upload
        /// files otherwise. Without default files, Next is removed and the INIT warning is shown.
        /// </summary>
        public override void UpdateButtons()
        {
            if (IsOnline && Step != null)
            {
                if (SelectedCommandsAfter.Any(x => x.Command == PlcCommand.INIT && x.IsCommandSelected))
                {
                    if (Workflow.Data.MainWorkflow == MainWorkflow.Restore ? Workflow.Data.HasDefaultFiles(Workflow.Data.SelectedRestoreFile) : Workflow.Data.HasDefaultFiles(Workflow.Data.SelectedUploadFiles))
                    {
                        AddButton(PageButtons.Next);
                        InitWarningMessageText = "";
                        OnPropertyChanged(nameof(InitWarningMessageText));
                        return;
                    }
                    RemoveButton(PageButtons.Next);
                    InitWarningMessageText = Properties.Resources.CommandPage_InitWarningMessageText;
                    OnPropertyChanged(nameof(InitWarningMessageText));
                    return;
                }
                InitWarningMessageText = "";
                OnPropertyChanged(nameof(InitWarningMessageText));
                AddButton(PageButtons.Next);
            }
            else
            {
                // Otherwise the warning text is only cleared, and no change notification is
                // raised.
                InitWarningMessageText = "";
            }
        }
    }
}
