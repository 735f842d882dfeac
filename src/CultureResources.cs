/*
 * Finds which cultures have localized resources for the application's Resources class and switches
 * the UI language at run time. The static constructor probes every known culture once, before the
 * class is first used, and fills SupportedCultures. ChangeCulture then sets the resource culture
 * and refreshes the ObjectDataProvider registered under the key "Resources", so bound strings
 * follow the new culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Windows.Data;

namespace CalvaVo
{
    public class CultureResources
    {
        private static bool bFoundInstalledCultures;
        private static List<CultureInfo> pSupportedCultures;
        public static List<CultureInfo> SupportedCultures => pSupportedCultures;

       static CultureResources()
        {
            bFoundInstalledCultures = false;
            pSupportedCultures = new List<CultureInfo>();

            if (!bFoundInstalledCultures)
            {
                ResourceManager rm = new ResourceManager(typeof(CalvaVo.Properties.Resources));

                foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    try
                    {
                        // tryParents is false, so a culture is listed only when it has a resource
                        // set of its own rather than one inherited from a parent culture.
                        ResourceSet set = rm.GetResourceSet(ci, true, false);
                        string strIsSupported = set == null ? " is not supported" : " is supported";

                        if (set != null)
                        {
                            // The invariant culture reports "iv"; its set is the neutral
                            // resources, so it is listed as English instead.
                            if (ci.TwoLetterISOLanguageName == "iv")
                            {
                                pSupportedCultures.Add(CultureInfo.GetCultureInfo("en"));
                            }
                            else
                            {
                                pSupportedCultures.Add(ci);
                            }

                            System.Console.WriteLine(pSupportedCultures[pSupportedCultures.Count - 1]?.ToString() + strIsSupported);
                        }
                    }
                    catch (CultureNotFoundException ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }
                }

                bFoundInstalledCultures = true;

                rm.ReleaseAllResources();
            }
        }

        public CalvaVo.Properties.Resources GetResourceInstance()
        {
            return new CalvaVo.Properties.Resources();
        }

        #region Window Resource Provider

        public static ObjectDataProvider ResourceProvider
        {
            get
            {
                // Looked up once and cached; FindResource throws when no application resource has
                // this key, so a running Application that defines it is needed.
                m_provider ??= (ObjectDataProvider)System.Windows.Application.Current.FindResource("Resources");
                return m_provider;
            }
        }

        public static void ChangeCulture(CultureInfo culture)
        {
            System.Console.WriteLine($"Change Culture {culture}");
            // Both branches set the culture and refresh, so a culture outside SupportedCultures is
            // applied as well; Refresh makes the provider requery so bindings pick up the new
            // strings.
            if (pSupportedCultures.Contains(culture))
            {
                CalvaVo.Properties.Resources.Culture = culture;
                ResourceProvider.Refresh();
            }
            else
            {
                CalvaVo.Properties.Resources.Culture = culture;
                ResourceProvider.Refresh();
            }
        }

        static ObjectDataProvider m_provider;
        #endregion
    }
}
