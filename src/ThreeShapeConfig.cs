/*
 * Provides static settings lookups that re-read their files on every access. ProjectDir pulls the
 * order folder out of the XML customization file named in the application settings.
 * TriosScanType2DMFileNameMapping loads the mapping from scan type to file name that ScanFile uses
 * for the DentalManager and Ag schemas. Each ScanFile name lookup therefore reads the mapping file
 * again.
 */
using DentalConfig;
using DentalConfig.Utils;
using SylaNex.Trios.Model.Mapping;
using log4net;
using System;
using System.IO;
using System.Xml.XPath;

namespace SylaNex.Trios
{
    public class ThreeShapeConfig
    {
        public static string ProjectDir
        {
            get
            {
                // Null when the setting is empty, the file is missing, or the XPath matches
                // nothing. Only the first matching value attribute is used.
                string configFile = Config.ApplicationSettings.ScanImport03ThreeShapeConfigurationFile;
                if (string.IsNullOrEmpty(configFile) || !File.Exists(configFile))
                {
                    return null;
                }

                XPathDocument xdoc = new XPathDocument(configFile);
                XPathNodeIterator xNavigator = xdoc.CreateNavigator().Select("/ControlPanelCustomization/Object[@name=\"MainObject\"]/Object[@name=\"OrderDirectory\"]/Property[@name=\"Folder\"]/@value");
                string result = null;

                if (xNavigator.MoveNext())
                {
                    result = xNavigator.Current.Value;
                }

                return result;
            }
        }

        public static TriosScanType2DMFileNameMapping TriosScanType2DMFileNameMapping
        {
            get
            {
                // A missing file or any exception while loading falls back to the default mapping,
                // so this property never returns the result of a failed load.
                string filename = Path.Combine(Config.ApplicationSettings.ConfigDir, "ScanImport03-scantype.xml");
                TriosScanType2DMFileNameMapping mapping = null;

                if (!File.Exists(filename))
                {
                    mapping = TriosScanType2DMFileNameMapping.GetDefaultMapping();
                }
                else
                {
                    try
                    {
                        mapping = TriosScanType2DMFileNameMapping.Load(filename);
                    }
                    catch
                    {
                        mapping = TriosScanType2DMFileNameMapping.GetDefaultMapping();
                    }
                }
                return mapping;
            }
        }
    }

}
