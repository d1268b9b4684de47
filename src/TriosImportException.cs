/*
 * Exceptions for the import. The two subclasses derive from TriosImportException, so catching the
 * base type catches them both. Neither subclass passes a message to the base constructor, so their
 * Message is the default one; the practice name and id are on separate properties.
 */
using System;

namespace SylaNex.Trios
{
    public class TriosImportException : Exception
    {
        public TriosImportException()
        {
        }

        public TriosImportException(string exMessage)
            : base(exMessage)
        {
        }

        public TriosImportException(string exMessage, Exception innerException)
            : base(exMessage, innerException)
        {
        }
    }

    /// <summary>
    /// PracticeName and ImportedId are set only through this constructor.
    /// </summary>
    public class TriosImportNonUniquePracticeException : TriosImportException
    {
        public string PracticeName { get; private set; }
        public string ImportedId { get; private set; }

        public TriosImportNonUniquePracticeException(string practiceName, string importedId)
        {
            this.PracticeName = practiceName;
            this.ImportedId = importedId;
        }
    }

    /// <summary>
    /// Has no data and no message; the type alone identifies the error.
    /// </summary>
    public class TriosImportScanDataFormatDetectionError : TriosImportException
    {
        public TriosImportScanDataFormatDetectionError()
        {
        }
    }
}
