/*
 * Reads two import settings from configuration files: the Trios order folder, taken from an XML
 * configuration file via XPath, and a scan-type to file-name mapping from the configuration
 * directory. Both are static properties that read their file again on every access, with nothing
 * cached. A missing folder setting yields null. A missing or unloadable mapping file yields the
 * default mapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using DentalConfig;
using SylaNex.DentalObjects;
using SylaNex.Trios.Model.Mapping;

namespace SylaNex.Trios
{
    public class ThreeShapeConfig
    {
        /// <summary>
        /// Selects the value attribute of the Folder property under the OrderDirectory object
        /// inside MainObject.
        /// </summary>
        private const string XPATH_PROJECT_DIRECTORY = "/ControlPanelCustomization/Object[@name=\"MainObject\"]/Object[@name=\"OrderDirectory\"]/Property[@name=\"Folder\"]/@value";

        public static string ProjectDir
        {
            get
            {
                // read path from Trios configuration file
                string triosConfigFile = Config.ApplicationSettings.ScanImport03ThreeShapeConfigurationFile;
                // No configured path or no such file gives null, so callers must handle a null
                // folder.
                if (string.IsNullOrEmpty(triosConfigFile) || !System.IO.File.Exists(triosConfigFile))
                {
                    return null;
                }

                // A malformed XML file makes XPathDocument throw, and nothing here catches it.
                XPathDocument doc = new XPathDocument(triosConfigFile);
                XPathNavigator nav = doc.CreateNavigator();
                XPathNodeIterator iterator = nav.Select(XPATH_PROJECT_DIRECTORY);
                String dir = null;
                // Only the first match is used; with no match the result stays null.
                if (iterator.MoveNext())
                {
                    dir = iterator.Current.Value;
                }

                return dir;
            }
        }

        public static TriosScanType2DMFileNameMapping TriosScanType2DMFileNameMapping
        {
            get
            {
                string mapXml = Path.Combine(Config.ApplicationSettings.ConfigDir, "ScanImport03-scantype.xml");
                TriosScanType2DMFileNameMapping mapping = null;
                // Without a mapping file the built-in default mapping is used.
                if (!File.Exists(mapXml))
                {
                    mapping = TriosScanType2DMFileNameMapping.GetDefaultMapping();
                }
                else
                {
                    try
                    {
                        mapping = TriosScanType2DMFileNameMapping.Load(mapXml);
                    }
                    catch
                    {
                        // A mapping file that fails to load also falls back to the default, so a
                        // bad file never surfaces as an error here.
                        mapping = TriosScanType2DMFileNameMapping.GetDefaultMapping();
                    }
                }
                return mapping;
            }
        }

    }
}
