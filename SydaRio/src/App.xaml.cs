/*
 * Sets up the application before any window exists. It upgrades saved settings, shows unhandled
 * exceptions in a message box, and reads the log folder from the current user's registry and
 * writes it back there. It also applies command-line switches and picks the startup window. For
 * assembly loading, the load handler caches every loaded assembly by simple name. The resolve
 * handler tries that cache first, then a DRM folder given on the command line, then DLLs embedded
 * as manifest resources, and finally assemblies already loaded. The set of embedded DLL resource
 * names is built at the end of the constructor and is read only by the resolve handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace SydaRio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            UpgradeSettings();

            // Any exception that reaches the domain unhandled is shown to the user as its full
            // text.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    MessageBox.Show(e.ExceptionObject.ToString());
                };

            // The load handler fills the cache that the resolve handler checks first; both stay
            // subscribed for the life of the domain.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;

            // A log folder stored by an earlier run overrides the log's default; a missing key or
            // an empty value leaves the default in place.
            using (RegistryKey logDirectoryRegistryKey = Registry.CurrentUser.OpenSubKey(_logDirectoryRegistryPath))
            {
                if (logDirectoryRegistryKey != null)
                {
                    string path = (string)logDirectoryRegistryKey.GetValue("LogDirectory");
                    if (!string.IsNullOrEmpty(path))
                    {
                        Log.Instance.LogFilesFolderPath = path;
                    }
                }
            }

            // With /logtemp the folder is never written back, so this run's choice is not kept.
            // Otherwise any property change on the log, not only the folder, rewrites the stored
            // value.
            if (!Environment.GetCommandLineArgs().Contains("/logtemp"))
            {
                Log.Instance.PropertyChanged += (s, e) =>
                    {
                        using (RegistryKey logDirectoryRegistryKey = Registry.CurrentUser.CreateSubKey(_logDirectoryRegistryPath))
                        {
                            logDirectoryRegistryKey.SetValue("LogDirectory", Log.Instance.LogFilesFolderPath, RegistryValueKind.String);
                        }
                    };
            }

            // For example, --drmloadpath=C:\Libs sets the folder to C:\Libs; an empty or
            // nonexistent folder leaves it null, which turns that resolve step off.
            string drmLoadPathParameter = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith("--drmloadpath="));
            if (drmLoadPathParameter != null)
            {
                string newLoadPath = drmLoadPathParameter.Substring("--drmloadpath=".Length);
                if (!string.IsNullOrEmpty(newLoadPath) && Directory.Exists(newLoadPath))
                {
                    _drmAssemblyLoadPath = newLoadPath;
                }
            }

            // Every first-chance exception, even one caught later, is appended with its time to a
            // file in the temp folder, which is opened and closed once per exception.
            if (Environment.GetCommandLineArgs().Contains("--logfirstchanceexceptions"))
            {
                string logFilePath = Path.Combine(Path.GetTempPath(), "SydaRio.FirstChangeExceptions.log");
                AppDomain.CurrentDomain.FirstChanceException +=
                    (s, e) =>
                    {
                        using (StreamWriter w = File.AppendText(logFilePath))
                        {
                            w.WriteLine("[{0}] {1}",
                                DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat),
                                e.Exception);
                        }
                    };
            }

            // /config starts the configuration window instead of the main window.
            if (Environment.GetCommandLineArgs().Contains("/config"))
            {
                StartupUri = new Uri("/SydaRio;component/ConfigurationMode/ConfigurationModeWindow.xaml", UriKind.Relative);
            }
            else
            {
                StartupUri = new Uri("/SydaRio;component/MainWindow.xaml", UriKind.Relative);
            }

            // Only resource names ending in .dll, in any letter case, are kept; the resolve
            // handler matches exact names against this set.
            _assemblyResourceNames =
                new HashSet<string>(Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(x => x.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// MustUpgrade guards the migration: Upgrade copies values from a previous version's
        /// settings, and the flag is then cleared so later calls skip it.
        /// </summary>
        private void UpgradeSettings()
        {
            if (SydaRio.Properties.Settings.Default.MustUpgrade)
            {
                SydaRio.Properties.Settings.Default.Upgrade();
                SydaRio.Properties.Settings.Default.MustUpgrade = false;
            }
        }

        /// <summary>
        /// Read once from the assembly's AssemblyProduct attribute; used as a message-box title.
        /// </summary>
        public static string ProductName
        {
            get { return _productName; }
        }

        /// <summary>
        /// Returns the first source that has the assembly, or null to let the load fail. For
        /// example, a request for Foo, Version=1.2 with nothing cached or embedded returns a loaded
        /// Foo of the same full name, or else any loaded Foo of version 1.2 or higher.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Trace.WriteLine("Resolving assembly " + args.Name);
            var fullAssemblyName = new AssemblyName(args.Name);
            var assemblyName = fullAssemblyName.Name;
            Assembly assembly;

            // The cache is keyed by simple name only, so a cached assembly is returned whatever
            // version or culture was requested.
            if (_assemblyCache.TryGetValue(fullAssemblyName.Name, out assembly))
            {
                Trace.WriteLine("Resolved assembly from cache.");
                return assembly;
            }

            // Only names containing DRM, compared case-sensitively, are looked up in that folder,
            // as <name>.dll.
            if (_drmAssemblyLoadPath != null && assemblyName.Contains("DRM"))
            {
                var path = Path.Combine(_drmAssemblyLoadPath, assemblyName + ".dll");

                if (File.Exists(path))
                {
                    // Loading from bytes leaves the file unlocked; the load also raises
                    // AssemblyLoad, so the result gets cached.
                    assembly = Assembly.Load(File.ReadAllBytes(path));
                    Trace.WriteLine("Resolved from " + _drmAssemblyLoadPath + " as " + assembly.GetName());
                    return assembly;
                }
            }

            // Embedded DLLs use the SydaRio. prefix; for example, Foo becomes SydaRio.Foo.dll.
            string resourceName = string.Format("SydaRio.{0}.dll", assemblyName);
            // A culture-specific resource is tried only when no neutral one exists, and only for
            // de and fr. For example, "Foo" with culture de becomes "SydaRio.Foo.de.dll".
            if (!_assemblyResourceNames.Contains(resourceName) && fullAssemblyName.CultureInfo != null && fullAssemblyName.CultureInfo.Name == "de")
            {
                resourceName = string.Format("SydaRio.{0}.de.dll", assemblyName);
            }
            else if (!_assemblyResourceNames.Contains(resourceName) && fullAssemblyName.CultureInfo != null && fullAssemblyName.CultureInfo.Name == "fr")
            {
                resourceName = string.Format("SydaRio.{0}.fr.dll", assemblyName);
            }

            if (_assemblyResourceNames.Contains(resourceName))
            {
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                // The whole resource is read into memory and loaded as raw bytes, so it too passes
                // through the load handler.
                assembly = Assembly.Load(new BinaryReader(stream).ReadBytes((int)stream.Length));
                Trace.WriteLine("Resolved from SydaRio as " + assembly.GetName());
                return assembly;
            }

            // An exact full-name match is preferred over the version fallback below.
            assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().FullName == fullAssemblyName.FullName);
            if (assembly == null)
            {
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == assemblyName
                    && x.GetName().Version >= fullAssemblyName.Version);
            }

            if (assembly != null)
            {
                Trace.WriteLine("Resolved from loaded assemblies as " + assembly.GetName());
                return assembly;
            }

            return null;
        }

        private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            Trace.WriteLine("Resolve: Caching assembly " + args.LoadedAssembly.GetName());
            // A later load of the same simple name overwrites the entry, so the most recently
            // loaded version is the one served from the cache.
            _assemblyCache[args.LoadedAssembly.GetName().Name] = args.LoadedAssembly;
        }

        private string _drmAssemblyLoadPath;
        private HashSet<string> _assemblyResourceNames;
        /// <summary>
        /// Concurrent because load and resolve events can be raised on any thread.
        /// </summary>
        private ConcurrentDictionary<string, Assembly> _assemblyCache = new ConcurrentDictionary<string, Assembly>();

        /// <summary>
        /// Registry key under the current user that holds the LogDirectory value.
        /// </summary>
        private static string _logDirectoryRegistryPath = @"Software\OBLERIO Software\SydaRio";
        private static string _productName = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false).Cast<AssemblyProductAttribute>().First().Product;
    }
}
