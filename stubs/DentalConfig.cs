// A plain stand-in of the host program's configuration (DentalConfig), not the host itself:
// only the members that the plug-in calls.
using System.Xml.Serialization;
using DentalConfig.Utils;

namespace DentalConfig
{
    public class ConfigBase
    {
        /// <summary>
        /// No translations here: every text is its key.
        /// </summary>
        public static Translator Translation { get; } = new Translator();

        public static XmlSerializer GetXmlSerializer(Type type)
        {
            return new XmlSerializer(type);
        }
    }

    public class Translator
    {
        public string this[string key]
        {
            get { return key; }
        }

        /// <summary>
        /// The key followed by its arguments, so that a message still carries its data.
        /// </summary>
        public string StringFormat(string key, params object[] args)
        {
            return args == null || args.Length == 0 ? key : key + ": " + string.Join(", ", args);
        }

        /// <summary>
        /// Leaves the value as it is.
        /// </summary>
        public bool TryTranslate(string key, ref string value)
        {
            return false;
        }
    }

    public class Config
    {
        public static ApplicationSettingsProviderBase ApplicationSettings { get; set; } = new ApplicationSettingsProviderBase();
    }

    public class I18nProvider
    {
        /// <summary>
        /// Universal numbering 1..32 to FDI: 1..8 -> 18..11, 9..16 -> 21..28, 17..24 -> 38..31,
        /// 25..32 -> 41..48.
        /// </summary>
        public static int GetToothNumberFDI(int uNN)
        {
            if (uNN >= 1 && uNN <= 8) return 19 - uNN;
            if (uNN >= 9 && uNN <= 16) return 12 + uNN;
            if (uNN >= 17 && uNN <= 24) return 55 - uNN;
            if (uNN >= 25 && uNN <= 32) return 16 + uNN;
            throw new ArgumentOutOfRangeException(nameof(uNN), uNN, "universal tooth numbers run from 1 to 32");
        }

        public static string GetToothNumberForDisplay(int fdi)
        {
            return fdi.ToString();
        }
    }

    /// <summary>
    /// The scanner's margin line database: an XML file whose entries each name an image file.
    /// </summary>
    [XmlRoot("MarginLineData")]
    public class MarginLineData
    {
        [XmlElement("MarginLineInfo")]
        public List<MarginLineInfo> MarginLineInfos { get; set; }

        public static MarginLineData Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (MarginLineData)ConfigBase.GetXmlSerializer(typeof(MarginLineData)).Deserialize(stream);
            }
        }

        public IEnumerable<string> GetDistinctMarginLineImageFileNames()
        {
            return MarginLineInfos.Select(info => info.ImageFileName).Distinct();
        }

        public void StripToFileName()
        {
            foreach (var info in MarginLineInfos)
            {
                info.ImageFileName = Path.GetFileName(info.ImageFileName);
            }
        }

        public void Save(string path)
        {
            using (var stream = File.Create(path))
            {
                ConfigBase.GetXmlSerializer(typeof(MarginLineData)).Serialize(stream, this);
            }
        }
    }

    public class MarginLineInfo
    {
        [XmlAttribute("imageFile")]
        public string ImageFileName { get; set; }
    }

    /// <summary>
    /// A class here, because DentalConfig.Utils.FileUtil is a namespace.
    /// </summary>
    public class FileUtil
    {
        /// <summary>
        /// The full joined path, or null when it would leave baseDir (or, without
        /// allowSubdirectories, lie below it).
        /// </summary>
        public static string JoinPathsSafe(string baseDir, string relativePath, bool allowSubdirectories)
        {
            string basePath = Path.GetFullPath(baseDir);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            string relative = Path.GetRelativePath(basePath, fullPath);
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            {
                return null;
            }
            if (!allowSubdirectories && relative.Contains(Path.DirectorySeparatorChar))
            {
                return null;
            }
            return fullPath;
        }

        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }
    }

    [Flags]
    public enum ScanImport03ImportMode
    {
        ImportDocumentationFiles = 1,
        ImportDocumentationFilesInChunks = 2,
    }
}
