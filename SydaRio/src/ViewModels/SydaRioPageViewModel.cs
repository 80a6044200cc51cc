/*
 * Page view model whose Unlock sets IsUnlocked, clears IsLocked on every entry a subclass yields
 * from GetConfigurationEntries, then calls ReInit.
 */
using System.Collections.Generic;

using SydaRio.Workflow;

namespace SydaRio.ViewModels
{
	public class SydaRioPageViewModel : PageViewModel<SydaRioStep>
	{
		public Step<SydaRioStep> Step => base.Step;
		/// <summary>
		/// Null when the step's workflow is not a SydaRioWorkflow.
		/// </summary>
		public SydaRioWorkflow Workflow => Step.Workflow as SydaRioWorkflow;

		/// <summary>
		/// Static, so one offline flag is shared by all pages.
		/// </summary>
		public static bool IsOffline { get; set; }
		public bool IsOnline => !IsOffline;

		public virtual IEnumerable<ConfigurationData> GetConfigurationEntries()
		{
			// No entries by default, so unlocking unlocks no entries here.
			yield break;
		}

		public bool IsUnlocked { get; protected set; }

		public virtual void Unlock()
		{
			IsUnlocked = true;

			UnlockConfigurationEntries();

			ReInit();
		}

		protected void UnlockConfigurationEntries()
		{
			foreach (ConfigurationData entry in GetConfigurationEntries())
			{
				entry.IsLocked = false;
			}
		}

		public SydaRioPageViewModel()
		  : base()
		{
		}
	}
}
