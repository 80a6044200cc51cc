using System;

namespace SydaRio.ViewModels
{
    /// <summary>
    /// A choice offered on the ready page; Select passes Index to the workflow.
    /// </summary>
    public class ContinueOption
    {
        /// <summary>
        /// The indexes of the application-install options: with the configured licences, or the
        /// application only.
        /// </summary>
        public const int SynchronizeLicenses = 0, ApplicationOnly = 1;

        public ContinueOption(int index, string text, string description)
        {
            Index = index;
            Text = text;
            Description = description;
        }

        /// <summary>
        /// Identifies the option to the workflow; Text and Description are only for display.
        /// </summary>
        public int Index { get; private set; }

        public string Text { get; private set; }
        public string Description { get; private set; }

        public override string ToString()
        {
            return Text;
        }

    }
}
