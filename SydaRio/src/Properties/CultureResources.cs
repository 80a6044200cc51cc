/*
 * Finds which UI cultures have satellite resource assemblies installed beside the executable, and
 * switches the localized Resources class between them at run time. The static constructor builds
 * the culture list once, with the invariant culture first. ChangeCulture maps a requested culture
 * onto that list and, when the result differs, sets Resources.Culture and refreshes the
 * application's ObjectDataProvider so bindings through it re-read their strings.
 */
namespace SydaRio.Properties
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Data;

    public class CultureResources
    {
        private static bool bFoundInstalledCultures;
        private static List<CultureInfo> pSupportedCultures;
        private static ObjectDataProvider m_provider;

        static CultureResources()
        {
            bFoundInstalledCultures = false;
            pSupportedCultures = new List<CultureInfo>();
            if (!bFoundInstalledCultures)
            {
                CultureInfo culture = new CultureInfo("");
                string location = Assembly.GetExecutingAssembly().Location;
                pSupportedCultures.Add(CultureInfo.InvariantCulture);
                // A subdirectory counts only if its name is a culture name and it holds <assembly
                // name>.resources.dll; names that are not cultures throw an
                // ArgumentException-derived error and are skipped.
                foreach (string directory in Directory.GetDirectories(Path.GetDirectoryName(location)))
                {
                    try
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(directory);
                        culture = CultureInfo.GetCultureInfo(directoryInfo.Name);
                        if (directoryInfo.GetFiles(Path.GetFileNameWithoutExtension(location) + ".resources.dll").Length != 0)
                        {
                            pSupportedCultures.Add(culture);
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                bFoundInstalledCultures = true;
            }
        }

        public Resources GetResourceInstance()
        {
            return new Resources();
        }

        public static bool SupportsCulture(CultureInfo ci)
        {
            // This matches on language alone, so fr-CA is supported whenever any French culture,
            // such as fr, was found.
            return SupportedCultures.Any(x => x.TwoLetterISOLanguageName == ci.TwoLetterISOLanguageName);
        }

        public static ObjectDataProvider ResourceProvider
        {
            get
            {
                // The provider is looked up once under the key Resources in the current
                // Application's resources and then cached; FindResource throws if the key is
                // absent.
                if (m_provider == null)
                    m_provider =
                        (ObjectDataProvider)Application.Current.FindResource("Resources");
                return m_provider;
            }
        }

        public static void ChangeCulture(CultureInfo culture)
        {
            CultureInfo resourcecult;
            if (pSupportedCultures.Contains(culture))
            {
                resourcecult = culture;
            }
            else
            {
                // This falls back to the neutral language: for de-AT it finds a culture whose tag
                // is exactly de, while an installed de-DE alone would not match.
                resourcecult = pSupportedCultures.Find(ci => (ci.IetfLanguageTag == culture.TwoLetterISOLanguageName));

                if (resourcecult == null)
                {
                    resourcecult = CultureInfo.InvariantCulture;
                }
            }
            // CultureInfo has no == overload, so this compares references and refreshes only when
            // a different instance is chosen.
            if (Resources.Culture != resourcecult)
            {
                Resources.Culture = resourcecult;
                ResourceProvider.Refresh();
            }
        }

        /// <summary>
        /// This returns the shared list itself, so changes made by callers alter what ChangeCulture
        /// accepts.
        /// </summary>
        public static List<CultureInfo> SupportedCultures
        {
            get
            {
                return pSupportedCultures;
            }
        }
    }
}
