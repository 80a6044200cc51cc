using System;
using System.Collections.Generic;
using System.Linq;
using SydaRio.Communication;
using SydaRio.Communication.Drm;
using SydaRio.Communication.Ftp;
using SydaRio.ConfigurationFile;
using SydaRio.Data;
using SydaRio.Remoting;
using SydaRio.ViewModels;

namespace SydaRio.Workflow
{
	/// <summary>
	/// The wizard of the program: the loaded configuration with the data the pages collect, the
	/// communication settings, the login handler and the licence integration. Init (in
	/// SydaRioWorkflow.Steps.cs) builds every step with its page and model.
	/// </summary>
	public partial class SydaRioWorkflow : Workflow<SydaRioStep>, ILoginHandlerWorkflow
	{
		public SydaRioWorkflow()
		{
			var security = new SecurityManager(() => Data.HostValidation, value => Data.HostValidation = value);
			LoginHandler = new LoginHandler(this);
			Data = new WorkflowData(new CommunicationSettings(LoginHandler, new FtpSettings(), security));
			Data.Package = new Package();
			Drm = new DrmIntegration(() => LoginHandler.CanQueryUser);

			// A remote client's Cancel stops a running execution as the Cancel button would,
			// without asking.
			InstanceManager.Instance.CancelAction = CancelExecution;
		}

		public WorkflowData Data { get; private set; }

		public DrmIntegration Drm { get; private set; }

		public LoginHandler LoginHandler { get; private set; }

		public SecurityManager SecurityManager => Data.CommunicationSettings.Security;

		public bool StartedFromConfigurationFile { get; set; }

		public string LoadedConfigurationFilePath { get; private set; }

		public Step ManageLicensesStep { get; private set; }

		/// <summary>
		/// Loads the configuration or package at path. Without a path, or when it can't be read,
		/// an empty configuration takes its place and false is returned.
		/// </summary>
		public bool ReloadPackage(string path)
		{
			Package package = null;
			if (!string.IsNullOrEmpty(path))
			{
				try
				{
					package = Package.Load(path);
				}
				catch (Exception)
				{
				}
			}

			Data.Package = package ?? new Package();
			LoadedConfigurationFilePath = package != null ? path : null;

			// [Common] RunAutomatically=1 runs the configured task without any dialog.
			var runAutomatically = Data.Configuration.CommonSection.GetEntry("RunAutomatically").Value ?? "";
			Data.RunAutomatically = runAutomatically.Trim() == "1" || runAutomatically.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

			return package != null;
		}

		#region ILoginHandlerWorkflow
		public string PlcLoginUsername => Data.Configuration.CommonSection.PlcLoginUsername;

		public string PlcLoginPassword => Data.Configuration.CommonSection.PlcLoginPassword;

		/// <summary>
		/// No FTP login is configured; the login handler then uses its defaults.
		/// </summary>
		public string FtpUsername => null;

		public string FtpPassword => null;

		public bool RunAutomatically => Data.RunAutomatically;

		public bool ParallelUpload => Data.Configuration.CommonSection.ParallelUpload;

		/// <summary>
		/// True while the execution page runs its sequences.
		/// </summary>
		public bool SequenceActive => CurrentModel is LogViewModel log && log.IsBusy;

		/// <summary>
		/// Controller address to the PLC login of its [Controller&lt;n&gt;] section, for every
		/// configured controller that has one.
		/// </summary>
		public Dictionary<string, Credentials> GetConfigurationCredentials()
		{
			var credentials = new Dictionary<string, Credentials>();
			var logins = Data.Configuration.GetControllerLoginSections().ToList();
			foreach (var controller in Data.Configuration.ControllersSection.GetControllers())
			{
				var login = logins.FirstOrDefault(x => x.Name == $"Controller{controller.Key}");
				if (login != null && !string.IsNullOrEmpty(login.PlcLoginUsername) && !credentials.ContainsKey(controller.Value))
				{
					credentials.Add(controller.Value, new Credentials(login.PlcLoginUsername, login.PlcLoginPassword));
				}
			}
			return credentials;
		}
		#endregion

		private bool CancelExecution()
		{
			bool cancelled = false;
			Action cancel = () => cancelled = CurrentModel is LogViewModel log && log.Cancel(true);
			if (Dispatcher == null || Dispatcher.CheckAccess())
				cancel();
			else
				Dispatcher.Invoke(cancel);
			return cancelled;
		}
	}
}
