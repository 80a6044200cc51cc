/*
 * Runs a wizard-style sequence of pages, keeping the path taken as a stack of steps whose top is
 * the current one. Begin clears the history and pushes FirstStep. GoNext asks the current model to
 * accept, then moves to the step named by its NextStep. GoBack asks the model to cancel, commits
 * its selections and pops back one step. Each move binds the new page to its view model and raises
 * change notifications, so a bound window shows the new page, title and back-button state.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using SydaRio.ViewModels;
using System.Windows.Threading;
using System.ComponentModel;

namespace SydaRio.Workflow
{
    public class Workflow<TStepEnum> : INotifyPropertyChanged
        where TStepEnum : struct
    {
        public void Begin()
        {
            // Clearing drops any earlier path, so GoBack cannot return into a previous run.
            StepStack.Clear();
            GoToStep(FirstStep);
        }

        public void GoToStep(Step step)
        {
            StepStack.Push(step);
            UpdateCurrentStep();

        }

        public void GoNext()
        {
            // A null model skips the check; a model whose Accept returns false keeps the user on
            // the current page.
            if (CurrentModel != null && !CurrentModel.Accept()) return;
            // The next step is found by searching from FirstStep for the enum value the current
            // model reports as NextStep.
            GoToStep(GetStep(CurrentStep.PageViewModel.NextStep));

        }

        public bool Cancel()
        {
            // Reads CurrentModel without a null check, so it needs a step to have been entered, as
            // Begin does.
            return CurrentModel.Cancel(false);
        }


        public void Finish()
        {
        }

        private bool _isLogVisible;

        public bool IsLogVisible
        {
            get
            {
                return _isLogVisible;
            }
            set
            {
                if (_isLogVisible != value)
                {
                    _isLogVisible = value;
                    OnPropertyChanged("IsLogVisible");
                }
            }
        }

        public virtual string WindowTitle
        {
            get
            {
                return "";
            }
        }


        private void UpdateCurrentStep()
        {
            // The workflow and dispatcher are set before Init, so they are already in place while
            // the model initializes.
            Step current = StepStack.Peek();
            current.Workflow = this;
            current.PageViewModel.Dispatcher = Dispatcher;
            current.PageViewModel.Init(current);
            CurrentModel = current.PageViewModel;
            current.Page.DataContext = CurrentModel;
            CurrentPage = current.Page;

            OnPropertyChanged("WindowTitle");
            OnPropertyChanged("CurrentStep");
            OnPropertyChanged("CurrentPage");
            OnPropertyChanged("CurrentModel");

            // FinishInit runs last, after the page is bound and listeners have been told of the
            // new step.
            CurrentModel.FinishInit();
        }


        public bool CanGoBack
        {
            get
            {
                // With a single step there is nothing to pop, so this is false whatever the model
                // says.
                return StepStack.Count > 1 && CurrentModel.CanGoBack;
            }
        }

        public bool GoBack()
        {
            // A false answer from the model leaves the stack untouched and reports failure to the
            // caller.
            if (!CurrentModel.Cancel(false)) return false;

            // Commit any selections made on the current page
            CurrentModel.CommitSelections();

            // On the first step nothing is popped, yet true is still returned.
            if (StepStack.Count > 1)
            {
                StepStack.Pop();
                UpdateCurrentStep();
            }
            return true;
        }


        public Dispatcher Dispatcher
        {
            get;
            set;
        }

        public Step GetStep(TStepEnum type)
        {
            // The cast yields null when FindStep's result is not this workflow's nested Step type.
            return FirstStep.FindStep(type) as Step;
        }
        public Step FirstStep
        {
            get;
            protected set;
        }

        public Step CurrentStep
        {
            get
            {
                if (StepStack.Count > 0)
                    return StepStack.Peek();
                return null;
            }
        }

        public Page CurrentPage
        {
            get;
            protected set;
        }

        private PageViewModel<TStepEnum> _currentModel = null;
        public PageViewModel<TStepEnum> CurrentModel
        {
            get
            {
                return _currentModel;
            }

            protected set
            {
                if (_currentModel != value)
                {
                    // The handler moves from the old model to the new one, so only the current
                    // model's CanGoBack changes are passed on.
                    if (_currentModel != null)
                        _currentModel.PropertyChanged -= _currentModel_PropertyChanged;

                    _currentModel = value;

                    if (_currentModel != null)
                        _currentModel.PropertyChanged += _currentModel_PropertyChanged;

                    // CanGoBack depends on the model, so it is announced again on every swap.
                    OnPropertyChanged("CanGoBack");
                }
            }
        }

        void _currentModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CanGoBack")
                OnPropertyChanged("CanGoBack");
        }

        #region NotifyPropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        /// <summary>
        /// The bottom entry is the first step entered and the top is the current one; GoBack pops
        /// one entry at a time.
        /// </summary>
        private System.Collections.Generic.Stack<Step>  StepStack    = new Stack<Step>();


        /// <summary>
        /// Fixes the type argument, so members of this workflow can refer to steps simply as Step.
        /// </summary>
        public class Step : SydaRio.Workflow.Step<TStepEnum>
        {
            public Step(TStepEnum step, Page page, PageViewModel<TStepEnum> model) : base(step, page, model) { }
        }

    }
}
