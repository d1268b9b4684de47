/*
 * Turns an exported scan order, given either as a loose .3ox project file or as a .3oxz/.zip
 * archive, into a Treatment with practice, patient, tooth works, treatment parameters, notes and
 * an import status. Convert does the conversion. It works out the project id, unpacks archives
 * into a temporary folder, loads and validates the order message and deserializes the mapping
 * database. It then resolves the practice and patient and builds tooth works from resolved
 * materials, or full healthy jaws for model orders, plus antagonists. Convert sets the shared
 * state (TriosProject, mappingDB, _daoFactory, _wpInfo2Use) that
 * CopyTriosProjectFilesToDentalProject and the private helpers read, so it must succeed before
 * copying. CleanUp afterwards deletes the extracted folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using SylaNex.Base.WorkParameters.DAO;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.Base.WorkParameters.Model.Treatment;
using SylaNex.Base.WorkParameters.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.DataAccess.Model.Treatment.MaterialParameters;
using SylaNex.DataAccess.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model.Treatment.TreatmentParameters;
using SylaNex.Trios.Model.Mapping;
using SylaNex.Trios.Model.Trios;

namespace SylaNex.Trios
{
  using System.Collections;
  using System.IO.Compression;
  using DentalConfig;
  using DentalConfig.Utils;
  using SylaNex.DentalObjects;
  using SylaNex.Import.Common;
  using SylaNex.Import.Common.Model.Preferences;
  using SylaNex.ToothWorkSelection;
  using SylaNex.Trios.MaterialResolution;
  using log4net;
  using static DentalConfig.ConfigBase;
  using Config = DentalConfig.Config;

  /// <summary>
  /// Holds the state of one project import, so each project to convert gets its own instance,
  /// created with the project file name and mapping database path.
  /// </summary>
  public class Trios2DentalProjectConverter
  {
    /// <summary>
    /// Fallback work type for antagonist teeth, used by ProceedAntagonist when the mapping database
    /// has no DefaultReconstruction RecoType.
    /// </summary>
    public const string ANTAGONIST_WORK_TYPE = "Antagonist";
    /// <summary>
    /// Fallback material paired with ANTAGONIST_WORK_TYPE; it is only used when the RecoType is
    /// missing, never on its own.
    /// </summary>
    public const string ANTAGONIST_MATERIAL = "Healthy";

    /// <summary>
    /// Fallback work type for the healthy teeth that ProceedModelOrderTeeth adds when the mapping
    /// database has no HealthyToothReconstruction RecoType.
    /// </summary>
    public const string ADJACENT_WORK_TYPE = "HealthyTooth";
    /// <summary>
    /// Fallback material paired with ADJACENT_WORK_TYPE under the same RecoType condition.
    /// </summary>
    public const string ADJACENT_MATERIAL = "Healthy";

    /// <summary>
    /// Per-project log created in the constructor for the project directory; abort paths save it at
    /// once, and CopyTriosProjectFilesToDentalProject saves it as import.log in the dental project
    /// folder.
    /// </summary>
    public readonly Customlogger _clog;

    /// <summary>
    /// Deserialized from _mappingDBFileName in Convert and null until then; material resolution,
    /// fallbacks and implant types all read it.
    /// </summary>
    private MappingDB mappingDB;

    private string _mappingDBFileName;

    private string _triosProjectDir;

    /// <summary>
    /// Called by GetPractice only when several practices share the operator name and none carries
    /// PracticeImportedId; a null result aborts the import, and when this delegate is null a
    /// TriosImportNonUniquePracticeException is thrown instead.
    /// </summary>
    public Func<Laboratory, LabModel, string, Practice> QueueForPracticeDelegate;

    /// <summary>
    /// Returns the lab's practices for an operator name; GetPractice treats a null list as a user
    /// abort and an empty list as "create a new practice".
    /// </summary>
    public Func<Laboratory, string, IList<Practice>> PracticeByNameLookup;

    /// <summary>
    /// Changes after archive extraction to the temporary folder, or to the subfolder holding the
    /// found .3ox, so callers must read it after Convert rather than caching the constructor value.
    /// </summary>
    public string TriosProjectDir
    {
      get
      {
        return _triosProjectDir;
      }

      private set
      {
        _logger?.DebugFormat("updating TriosProjectDir from {0} to {1}", _triosProjectDir, value);
        _triosProjectDir = value;
      }
    }

    public string TriosProjectFileName { get; private set; }

    public string TriosProjectId { get; private set; }

    public TriosProject TriosProject { get; private set; }

    public bool RemoveDirectSourceOnConvert { get; set; }

    /// <summary>
    /// When true the original archive is copied (and possibly deleted) by
    /// CopyTriosProjectFilesToDentalProject, and Convert therefore skips deleting it.
    /// </summary>
    public bool ScanImport03CopyTriosProjectArchiveToDentalprojectDirectory { get; set; }

    /// <summary>
    /// True only after Convert has recognised the project file as an archive and stored its path in
    /// _triosProjectDirectSource.
    /// </summary>
    public bool IsDirectImport
    {
      get
      {
        return !string.IsNullOrEmpty(_triosProjectDirectSource);
      }
    }

    public bool IsAutoImport { get; set; }

    /// <summary>
    /// When set, Convert clones it for the conversion; otherwise the default work parameters are
    /// copied.
    /// </summary>
    public WorkParamsInfo EnforcedWorkParamsInfo { get; set; }

    /// <summary>
    /// Set only by ExtractTriosArchive, so CleanUp never deletes the folder of a loose project.
    /// </summary>
    private bool _removeProjectOnCleanup;

    /// <summary>
    /// Set after a successful archive extraction; Convert then forces the Direct scan data storage
    /// schema on the order.
    /// </summary>
    private bool _enforceNativeScanDataFormat;

    /// <summary>
    /// Path of the archive the project came from; null for loose projects, which also disables the
    /// archive copy and delete steps.
    /// </summary>
    private string _triosProjectDirectSource;

    private DAOFactory _daoFactory;
    private ILog _logger;

    /// <summary>
    /// Custom work definitions keyed by WorkDefinition, filled lazily in
    /// CreateToothWorkFromWorkDefinition only for calls that pass a practice, so each work type and
    /// material pair is read from the database once per instance.
    /// </summary>
    private Dictionary<WorkDefinition, CustomWorkDefinition> customWorkDefinitionCache = new();

    /// <summary>
    /// Only stores settings and creates the log; no file is checked here, so missing paths are
    /// reported later by Convert.
    /// </summary>
    public Trios2DentalProjectConverter(string triosProjectFileName, string mappingDBFileName, Func<Laboratory, string, IList<Practice>> practiceByNameLookup, bool unpackZippedScanData)
    {
      // For a bare file name without a folder this yields an empty string, which Convert later
      // rejects as "project dir not specified".
      TriosProjectDir = Path.GetDirectoryName(triosProjectFileName);
      TriosProjectFileName = triosProjectFileName;
      _mappingDBFileName = mappingDBFileName;
      PracticeByNameLookup = practiceByNameLookup;
      _unpackZippedScanData = unpackZippedScanData;

      this._clog = new Customlogger(this.TriosProjectDir);
      this._clog.AppendLine("Initializing ScanImport03 converter for project {0}, using mapping database {1}", triosProjectFileName, mappingDBFileName);
    }

    /// <summary>
    /// The work parameters chosen in Convert; the DAO factory, MaterialSelectionHelper, the
    /// treatment and textual parameter conversion all share this one instance.
    /// </summary>
    private WorkParamsInfo _wpInfo2Use;

    private MaterialSelectionHelper _materialSelectionHelper;

    /// <summary>
    /// Read by CopyTriosProjectFilesToDentalProject to decide whether zipped scan files are
    /// unpacked instead of copied.
    /// </summary>
    private bool _unpackZippedScanData;

    /// <summary>
    /// Returns null after setting importStatus to Error or Aborted and warnings to a translated
    /// message for expected failures. It throws for practice storage problems, container extraction
    /// failures, unresolved teeth and an unknown scan data schema. On success importStatus is
    /// Success or Warning and warnings holds the collected text, which includes any non-empty value
    /// passed in.
    /// </summary>
    public Treatment Convert(LabModel labModel, Laboratory lab2Assign, ref ImportStatus importStatus, ref string warnings, ILog logger)
    {
      // Always true; it is ORed into the warning flag so that an unknown scan type turns the
      // status into Warning.
      bool addUnknownScanFileTypeWarning = true;

      this._logger = logger;

      // Falls back to a named logger so all later logging calls can assume _logger is not null.
      if (this._logger == null)
      {
        this._logger = LogManager.GetLogger("ScanImport03");
      }

      _clog.AppendLine("Beginning conversion");
      _logger.DebugFormat("Beginning conversion TriosProjectFileName={0}, TriosProjectDir={1}", this.TriosProjectFileName, this.TriosProjectDir);

      // project path could end with .3oxz or .zip when coming directly from trios
      string triosProjectFileExt = Path.GetExtension(this.TriosProjectFileName);
      // Case-insensitive comparison, so "Case.3OXZ" and "case.Zip" are both treated as archives.
      if (".3oxz".Equals(triosProjectFileExt, StringComparison.OrdinalIgnoreCase) || ".zip".Equals(triosProjectFileExt, StringComparison.OrdinalIgnoreCase))
      {
        try
        {
          _logger.Debug("Processing archived project");
          //order id is file name without extension
          this.TriosProjectId = Path.GetFileNameWithoutExtension(this.TriosProjectFileName);
          // Stored before extraction so the error message below can name the archive, and so
          // IsDirectImport and the later archive copy or delete see the original path.
          _triosProjectDirectSource = this.TriosProjectFileName;
          // On success TriosProjectFileName and TriosProjectDir point at the extracted .3ox and
          // its folder, so every later step works on the extracted copy.
          ExtractTriosArchive();
          // Reached only after a successful extraction.
          _enforceNativeScanDataFormat = true;
        }
        catch (Exception e)
        {
          // Any extraction failure, including a missing or ambiguous .3ox inside the archive, ends
          // the conversion with Error instead of throwing.
          importStatus = ImportStatus.Error;
          warnings = Translation.StringFormat("ScanImport03.ErrorProcessingDirectFormat", _triosProjectDirectSource, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
          this._clog.AppendLineAndSave("Error extracting trios archive. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
          this._logger.Error("Error extracting trios archive", e);
          return null;
        }
      }
      else
      {
        // A loose project keeps the paths given to the constructor.
        _logger.Debug("Processing 'loose' project");
        // old behaviour
        // order id is last part of directory name
        int lastBackslashIdx = this.TriosProjectDir.LastIndexOf('\\');
        if ((lastBackslashIdx == -1) || (lastBackslashIdx + 1 == this.TriosProjectDir.Length))
        {
          this.TriosProjectId = Path.GetFileNameWithoutExtension(this.TriosProjectFileName);
        }
        else
        {
          this.TriosProjectId = TriosProjectDir.Substring(lastBackslashIdx + 1);
        }
      }

      this._clog.AppendLine("Project id: {0}", this.TriosProjectId);
      this._logger.DebugFormat("Project id: {0}", this.TriosProjectId);
      // Cleared so a failed load or validation leaves no project from an earlier call on this
      // instance.
      this.TriosProject = null;

      // Checked after the archive branch, because extraction replaces TriosProjectDir with the
      // temporary folder.
      if (string.IsNullOrEmpty(this.TriosProjectDir))
      {
        importStatus = ImportStatus.Error;
        warnings = Translation["ScanImport03.TriosProjectFileNotSpecified"];
        this._clog.AppendLineAndSave("Aborting: ProjectDir not specified");
        return null;
      }

      if (!Directory.Exists(this.TriosProjectDir))
      {
        importStatus = ImportStatus.Error;
        warnings = Translation.StringFormat("ScanImport03.TriosProjectFileNotFound", this.TriosProjectDir);
        this._clog.AppendLineAndSave("Aborting: ProjectDir {0} does not exist", this.TriosProjectDir);
        return null;
      }

      XmlSerializer xmlDeserializer = null;

      StringBuilder sbWarnings = new StringBuilder();
      bool hasAnyWarningOccurred = false;

      OrderExchangeMessage orderExchangeMessage = null;
      try
      {
        // Loads the current TriosProjectFileName, which for archives is already the extracted
        // .3ox.
        orderExchangeMessage = OrderExchangeMessage.Load(this.TriosProjectFileName);
        this._clog.AppendLine("Project loaded.");
      }
      catch (Exception e)
      {
        importStatus = ImportStatus.Error;
        warnings = Translation.StringFormat("ScanImport03.TriosProjectLoadError", this.TriosProjectFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
        this._clog.AppendLineAndSave("Aborting: Error loading Project. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
        return null;
      }

      OrderRequest orderRequest = null;
      try
      {
        // Validate yields the OrderRequest whose Order becomes TriosProject; any exception it
        // throws is reported as a validation error.
        orderRequest = orderExchangeMessage.Validate();
        this._clog.AppendLine("Project validated.");
      }
      catch (Exception ex)
      {
        importStatus = ImportStatus.Error;
        warnings = Translation.StringFormat("ScanImport03.TriosProjectValidationError", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
        this._clog.AppendLineAndSave("Aborting: Error validating Project. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
        return null;
      }

      // Setup is given the order and the current project file path before the order is read below.
      orderExchangeMessage.Setup(orderRequest.Order, TriosProjectFileName);

      // From here on every helper reads the order through TriosProject, so this must be set before
      // practice, patient and tooth processing.
      this.TriosProject = orderRequest.Order;

      // Archive imports always use the Direct storage schema, whatever the order itself describes.
      if (_enforceNativeScanDataFormat)
      {
        TriosProject.InnerOrder.RestorationOrder.EnforcedScanDataStorageSchema = ScanDataStorageSchema.Direct;
      }

      // At this point warnings can only hold what the caller passed in, since the earlier error
      // paths all returned; that text is kept as the first warning and makes the status Warning.
      if (!string.IsNullOrEmpty(warnings))
      {
        sbWarnings.AppendLine(warnings);
        hasAnyWarningOccurred = true;
      }

      // check if spec files are available
      if (string.IsNullOrEmpty(this._mappingDBFileName))
      {
        importStatus = ImportStatus.Error;
        warnings = Translation["ScanImport03.TriosMappingDBFileNotSpecified"];
        this._clog.AppendLineAndSave("Aborting: Mapping DB File not specified.");
        return null;
      }

      if (!File.Exists(this._mappingDBFileName))
      {
        importStatus = ImportStatus.Error;
        warnings = Translation.StringFormat("ScanImport03.TriosMappingDBFileNotFound", this._mappingDBFileName);
        this._clog.AppendLineAndSave("Aborting: Mapping DB File {0} does not exist.", this._mappingDBFileName);
        return null;
      }

      xmlDeserializer = new XmlSerializer(typeof(MappingDB));
      this.mappingDB = null;
      try
      {
        // Opened read-only and disposed right after deserializing, so the file is not held during
        // the rest of the import.
        using (FileStream mappingDBStream = new FileStream(this._mappingDBFileName, FileMode.Open, FileAccess.Read))
        {
          this.mappingDB = (MappingDB)xmlDeserializer.Deserialize(mappingDBStream);
        }
        this._clog.AppendLine("mappings loaded");
      }
      catch (Exception e)
      {
        importStatus = ImportStatus.Error;
        warnings = Translation.StringFormat("ScanImport03.TriosMappingDBFileCorrupt", this._mappingDBFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
        this._clog.AppendLineAndSave("Aborting: Error loading mappings. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
        return null;
      }

      //  MAPPING OK! WE CAN START THE IMPORT
      //  *************************************
      importStatus = ImportStatus.None;

      Treatment treatmentFromTrios = new Treatment();
      // Every conversion gets a new GUID, so converting the same project twice gives two distinct
      // treatments.
      treatmentFromTrios.ProjectGUID = Guid.NewGuid();

      // The DAO factory, material helper and treatment all get this same instance, so work types,
      // materials and parameters in this conversion come from one set of work parameters.
      _wpInfo2Use = (WorkParamsInfo)EnforcedWorkParamsInfo?.Clone() ?? WorkParamsInfo.GetDefaultCopy();
      _daoFactory = DAOFactory.CreateFromWorkParams(_wpInfo2Use);
      _materialSelectionHelper = new MaterialSelectionHelper(_wpInfo2Use);
      treatmentFromTrios.WorkParamsInfo = _wpInfo2Use;

      Practice practice = null;
      StringBuilder sbPracticeWarning = new StringBuilder();

      try
      {
        // Warnings about missing operator names go into sbPracticeWarning and later into the
        // treatment notes, not into the import warnings.
        practice = this.GetPractice(lab2Assign, labModel, sbPracticeWarning);
      }
      catch (TriosImportException ex)
      {
        this._clog.AppendLineAndSave("Aborting: error getting practice. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
        // Only TriosImportException is logged here before rethrowing; other exception types
        // propagate without a log entry.
        throw;
      }

      // GetPractice returns null when the name lookup or the practice dialog delegate declined,
      // which counts as a user abort.
      if (practice == null)
      {
        importStatus = ImportStatus.Aborted;
        this._clog.AppendLineAndSave("Aborting: aborted by user (practice == null)");
        return null;
      }

      // new behavior, extract and set project file to inner 3ox
      if (_triosProjectDirectSource == null && Config.ApplicationSettings.ScanImport03ApplyExtractArchiveIfRXFileAvailable)
      {
        // attempt to find 3oxz container
        string triosSourceZippedPath = null;
        try
        {
          // A failed search is only logged; the import continues with the loose files.
          triosSourceZippedPath = this.FindArchivePath();
          _logger.DebugFormat("FindArchivePath returned {0}", triosSourceZippedPath);
        }
        catch (Exception e)
        {
          _logger.Error("Failed to find archive", e);
        }

        if (triosSourceZippedPath != null)
        {
          _logger.InfoFormat("processing 3oxz container because of triosSourceZippedPath: {0}", triosSourceZippedPath);
          DirectoryInfo targetDir = null;
          try
          {
            _logger.DebugFormat("creating directory because of container(3oxz) source {0}", this.TriosProjectDir);

            // Creates the project folder if needed; it normally exists already, because Convert
            // checked it above.
            targetDir = Directory.CreateDirectory(this.TriosProjectDir);
            _logger.DebugFormat("opening 3oxz container {0}", triosSourceZippedPath);

            using (ZipArchive archive = ZipFile.OpenRead(triosSourceZippedPath))
            {
              foreach (ZipArchiveEntry entry in archive.Entries)
              {
                // A null result from JoinPathsSafe makes the entry be skipped with a warning
                // instead of extracted.
                string absoluteEntryPath = FileUtil.JoinPathsSafe(targetDir.FullName, entry.FullName, true);

                if (absoluteEntryPath == null)
                {
                  _logger.WarnFormat("Skipping entry with invalid path '{0}' in archive '{1}'",
                      entry.FullName, triosSourceZippedPath);
                  continue;
                }
                // Entries of zero length and entries carrying the directory attribute are both created
                // as directories and never as files.
                if (entry.Length == 0 || (entry.ExternalAttributes & (int)FileAttributes.Directory) != 0)
                {
                  // directory entry
                  _logger.DebugFormat("creating directory {0}", absoluteEntryPath);
                  Directory.CreateDirectory(absoluteEntryPath);
                  continue;
                }
                // Files already present in the loose project are kept; the container only adds
                // files that are missing.
                if (File.Exists(absoluteEntryPath))
                {
                  _logger.DebugFormat("skipping {0} as already exists", absoluteEntryPath);
                  continue;
                }
                _logger.DebugFormat("extracting to file {0}", absoluteEntryPath);

                // workaround for non existing directories (because of archived empty directories)
                string parentDirectory = Path.GetDirectoryName(absoluteEntryPath);
                // Needed because parent folders are not always listed as entries; without this
                // ExtractToFile would fail for files in folders that were not created beforehand.
                if (parentDirectory != null && parentDirectory.Length > 0 && !Directory.Exists(parentDirectory))
                {
                  _logger.DebugFormat("Creating directory {0} as it does not exist for {1}", parentDirectory, absoluteEntryPath);
                  Directory.CreateDirectory(parentDirectory);
                }

                entry.ExtractToFile(absoluteEntryPath);
              }
            }
          }
          catch (Exception e)
          {
            // Any failure while unpacking ends the conversion with a TriosImportException that
            // wraps the cause.
            _logger.ErrorFormat("failed to proceed extracting items to {0}. Archive {1}. error {2}",
                targetDir?.FullName, triosSourceZippedPath, e);
            throw new TriosImportException($"Failed to extract archive '{triosSourceZippedPath}' into target directory '{TriosProjectDir}'", e);
          }
        }
      }

      treatmentFromTrios.Practice = practice;

      // Runs after the practice is known, because GetPatient searches for existing patients within
      // that practice and lab.
      treatmentFromTrios.Patient = this.GetPatient(practice);

      // Orders with teeth go through material resolution; model orders without teeth get full
      // healthy jaws; any other order gets no tooth works at all.
      if (this.TriosProject.InnerOrder.RestorationOrder.Teeth.Count > 0)
      {
        // The material preference cache shared for TriosImportSettings is passed to the resolver,
        // so earlier material choices can be reused across imports.
        var materialResolutionSelectionCache =
            MaterialPreferenceCacheManager.For<TriosImportSettings>.Instance;
        MaterialResolver materialResolver = new MaterialResolver(mappingDB, _daoFactory.WorkTypeDAO, _wpInfo2Use, _materialSelectionHelper, materialResolutionSelectionCache, IsAutoImport);
        var teethMaterials = materialResolver.ResolveMaterials(this.TriosProject.InnerOrder.RestorationOrder.Teeth);

        // ORed so that a warning recorded earlier, such as incoming warnings text, is not lost.
        hasAnyWarningOccurred |= this.ProceedRestorationOrderTeeth(sbWarnings, treatmentFromTrios, teethMaterials);
      }
      else if (TriosProject.InnerOrder.RestorationOrder.IsModelOrder)
      {
        string errorMessage = null;
        // Unlike restoration teeth, a model order without jaw scans or without a usable healthy
        // work definition is a hard error.
        if (!this.ProceedModelOrderTeeth(treatmentFromTrios, practice, out errorMessage))
        {
          importStatus = ImportStatus.Error;
          warnings = errorMessage;
          _clog.AppendLineAndSave("An Error occurred while processing ModelOrderTeeth: {0}", errorMessage);
          return null;
        }
      }

      // Checked after the tooth works are built; an unknown schema throws rather than returning an
      // Error status.
      var triosScanDataStorageSchema = TriosProject.InnerOrder.RestorationOrder.DetectScanDataStorageSchema();
      if (triosScanDataStorageSchema == ScanDataStorageSchema.Unknown)
      {
        _clog.AppendLineAndSave("Aborting: ScanDataStorageSchema is unknown.");
        throw new TriosImportScanDataFormatDetectionError();
      }

      // Marks every tooth work, including antagonists and healthy jaw teeth, as IsOldWork.
      foreach (ToothWork toothWork in treatmentFromTrios.ToothList)
      {
        toothWork.IsOldWork = true;
      }

      // Runs after the tooth works so that the AntagonistType parameter is set whatever teeth were
      // added.
      this.ProceedTreatmentParameters(treatmentFromTrios, labModel);

      string deliveryDate = TriosProject.InnerOrder.RestorationOrder.OrderInfo.DeliveryDate;

      DateTime deliveryDateTime = new DateTime();

      bool appendDueDateInNotes = false;

      // A parsable date becomes the due date; a non-empty date that cannot be parsed is kept
      // verbatim in the notes instead; an empty value is only logged.
      if (DeliveryDateParser.TryGetDeliveryDate(deliveryDate, out deliveryDateTime))
      {
        treatmentFromTrios.DueDate = deliveryDateTime;
      }
      else if (!string.IsNullOrEmpty(deliveryDate))
      {
        _clog.AppendLine("Delivery date '" + deliveryDate + "' could not be parsed.");
        appendDueDateInNotes = true;
      }
      else
      {
        _clog.AppendLine("No delivery date given (value is null or empty).");
      }

      // Notes are built after the due date decision, because appendDueDateInNotes controls whether
      // the raw date text is added to them.
      CreateNotes(treatmentFromTrios, sbPracticeWarning, appendDueDateInNotes);

      // Combines ImportHelper.TRIOS_ID, the separator and ThreeShapeOrderNo; see
      // GetImportedOrderId.
      treatmentFromTrios.ImportedOrderId = this.GetImportedOrderId(this.TriosProject.InnerOrder.RestorationOrder);

      // For UnknownExo scan files the distinct scan type strings are listed in one warning, for
      // example "TypeA, TypeB".
      if (TriosProject.InnerOrder.RestorationOrder.ContainsScanFileForScanType(ScanType.UnknownExo))
      {
        IEnumerable<string> unknownScanFileTypes = TriosProject.InnerOrder.RestorationOrder.GetDistinctScanFiles()
            .Where(sf => sf.ScanType == ScanType.UnknownExo).Select(sf => sf.ScanTypeString).Distinct();
        string unknownScanFileTypeString = string.Join(", ", unknownScanFileTypes);

        sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.UnknownScanFileTypeDetected", unknownScanFileTypeString));
        hasAnyWarningOccurred |= addUnknownScanFileTypeWarning;
      }

      // Replaces the ref value with all collected warnings, which already include the incoming
      // text.
      warnings = sbWarnings.ToString();

      // The debug block records the source file, format version, scan source and warnings on the
      // treatment for later diagnosis.
      StringBuilder sbImportInfoBlock = new StringBuilder();

      sbImportInfoBlock.AppendLine("ProjectFileName:" + this.TriosProjectFileName);
      sbImportInfoBlock.AppendLine("ExportFormatVersion:" + orderExchangeMessage.Version);
      sbImportInfoBlock.AppendLine("ScannedBy:" + TriosProject.InnerOrder.RestorationOrder.OrderInfo.ScanSource);

      if (!string.IsNullOrEmpty(warnings))
      {
        sbImportInfoBlock.AppendLine("Warnings:" + warnings);
      }

      treatmentFromTrios.ImportDebugInformation = sbImportInfoBlock.ToString();

      if (hasAnyWarningOccurred)
      {
        importStatus = ImportStatus.Warning;
      }
      else
      {
        importStatus = ImportStatus.Success;
      }

      // The archive is deleted here only when removal is requested and it will not be copied
      // later; when copying is enabled, CopyTriosProjectFilesToDentalProject deletes it after
      // copying. Delete failures are ignored.
      if (this.RemoveDirectSourceOnConvert && !ScanImport03CopyTriosProjectArchiveToDentalprojectDirectory && !string.IsNullOrEmpty(_triosProjectDirectSource))
      {
        try
        {
          File.Delete(_triosProjectDirectSource);
        }
        catch
        {
        }
      }

      // Called last, after all tooth works and parameters are on the treatment.
      treatmentFromTrios.UpdateWorkParams();

      // Any status other than Success is logged as "With Warnings".
      this._clog.AppendLine("Import Status: {0}\r\nDebug Information:\r\n{1}", importStatus == ImportStatus.Success ? "Success" : "With Warnings", sbImportInfoBlock.ToString());
      return treatmentFromTrios;
    }

    /// <summary>
    /// Fills whole jaws with healthy-tooth work for model orders: an upper jaw scan adds teeth
    /// 11–18 and 21–28, and a lower jaw scan adds 31–38 and 41–48. Returns false with a translated
    /// errorMessage when neither jaw was scanned or no work definition is found.
    /// </summary>
    private bool ProceedModelOrderTeeth(Treatment treatmentFromTrios, Practice practice, out string errorMessage)
    {
      errorMessage = null;

      bool upper = this.TriosProject.InnerOrder.RestorationOrder.ContainsScanFileForScanType(ScanType.UpperJaw);

      bool lower = this.TriosProject.InnerOrder.RestorationOrder.ContainsScanFileForScanType(ScanType.LowerJaw);

      if (!(upper || lower))
      {
        errorMessage = Translation["ScanImport03.JawModelScanNotDetected"];
        return false;
      }

      WorkDefinition healthyToothWd = null;
      // Both fallbacks hinge on RecoType only: when RecoType is set, the mapping's Material is
      // used as it is, even if that value is null.
      string healthyToothWorkTypeName = this.mappingDB == null || this.mappingDB.HealthyToothReconstruction == null || this.mappingDB.HealthyToothReconstruction.RecoType == null ? ADJACENT_WORK_TYPE : this.mappingDB.HealthyToothReconstruction.RecoType;

      string healthyToothMaterial = this.mappingDB == null || this.mappingDB.HealthyToothReconstruction == null || this.mappingDB.HealthyToothReconstruction.RecoType == null ? ADJACENT_MATERIAL : this.mappingDB.HealthyToothReconstruction.Material;

      // Null message keys make TryGetWorkdefinition use its generic "reconstruction type missing"
      // and "material missing" texts.
      if (!this.TryGetWorkdefinition(healthyToothWorkTypeName, null, healthyToothMaterial, null, out healthyToothWd, out errorMessage))
      {
        return false;
      }

      if (upper)
      {
        // add upper jaw
        for (int arc = 1; arc < 3; arc++)
        {
          for (int pos = 1; pos <= 8; pos++)
          {
            // The practice is passed so that the practice's custom parameter values apply; no situ
            // scan and no implant type are set.
            treatmentFromTrios.ToothList.Add(this.CreateToothWorkFromWorkDefinition(healthyToothWd, (arc * 10) + pos, practice, false, null));
          }
        }
      }

      if (lower)
      {
        // add lower jaw
        for (int arc = 3; arc <= 4; arc++)
        {
          for (int pos = 1; pos <= 8; pos++)
          {
            treatmentFromTrios.ToothList.Add(this.CreateToothWorkFromWorkDefinition(healthyToothWd, (arc * 10) + pos, practice, false, null));
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Adds one tooth work per order tooth from the resolved materials, falling back in turn to the
    /// mapping's per-work-type material, its DefaultMaterial, and the first material of the work
    /// type. Returns true when any tooth or the antagonist step produced a warning.
    /// </summary>
    private bool ProceedRestorationOrderTeeth(StringBuilder sbWarnings, Treatment treatmentFromTrios, IDictionary<MaterialResolver.ToothKey, ToothMaterial> teethMaterials)
    {
      // Always true; ORed into the result when the antagonist step fails.
      bool addCouldNotBeIdentifiableWarning = true;
      bool isAnyWarningLogged = false;

      // handle order teeth
      foreach (ToothWorkInfo triosTooth in this.TriosProject.InnerOrder.RestorationOrder.Teeth)
      {
        ToothMaterial toothMaterial;
        // Every order tooth must have a resolver entry; a missing one aborts the whole import with
        // an exception rather than a warning.
        if (!teethMaterials.TryGetValue(triosTooth, out toothMaterial))
        {
          throw new TriosImportException(Translation.StringFormat("ScanImport03.MaterialResolutionFailed", triosTooth.ToothIdLocalized));
        }

        if (toothMaterial.IsResolved)
        {
          this.AddToothWork(triosTooth, toothMaterial.Material, treatmentFromTrios);
          continue;
        }

        // Every tooth that reaches this point adds at least one warning line.
        isAnyWarningLogged = true;

        // Neither workType nor Material could be resolved, tooth must be skipped
        // Furthermore warning must be logged
        if (toothMaterial.WorkType == null)
        {
          sbWarnings.AppendLine(toothMaterial.Warning);
          sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.ToothSkipped", triosTooth.ToothIdLocalized));
          continue;
        }

        sbWarnings.AppendLine(toothMaterial.Warning);
        sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.MaterialResolutionTryingFallback", triosTooth.ToothIdLocalized));

        // A work type without materials cannot give a work definition, so the tooth is skipped
        // after the warning.
        if (toothMaterial.WorkType.UsedMaterials.Count == 0)
        {
          sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.WorkTypeHasNoMaterialsAssigned", triosTooth.ToothIdLocalized, toothMaterial.WorkType.WorkName));
          continue;
        }

        // try use default material instead
        string materialToFallback = this.mappingDB.GetMaterialFallbackValue(triosTooth.WorkTypeId)?.Material;
        if (materialToFallback == null && mappingDB.DefaultMaterial != null)
        {
          materialToFallback = mappingDB.DefaultMaterial;
          sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.MaterialMissingUsingDefault", triosTooth.ToothIdLocalized, Material.Translate(materialToFallback)));
        }

        WorkDefinition wd;
        if (materialToFallback == null)
        {
          // no material fallback --> use always first work definition
          wd = toothMaterial.WorkType.UsedMaterials[0];
          sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.MaterialMissingAndNoDefaultUsingFirst", triosTooth.ToothIdLocalized, wd.Material.FullName, toothMaterial.WorkType.WorkName));
        }
        else
        {
          // there is material fallback setting, set preferred material
          wd = toothMaterial.WorkType.GetWorkDefinition(materialToFallback);
          if (wd == null)
          {
            // work type does not know specific material --> always first from list
            wd = toothMaterial.WorkType.UsedMaterials[0];
            sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.MaterialMissingUsingFirst", triosTooth.ToothIdLocalized, Material.Translate(materialToFallback), toothMaterial.WorkType.WorkName, wd.Material.FullName));
          }
        }

        if (wd != null)
        {
          this.AddToothWork(triosTooth, wd, treatmentFromTrios);
          continue;
        }
        else
        {
          sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.ToothSkipped", triosTooth.ToothIdLocalized));
          continue;
        }
      }

      string antagonistErrorMessage;
      // Runs after all order teeth are added, because antagonists are derived from the tooth list;
      // a failure only adds a warning.
      if (!this.ProceedAntagonist(treatmentFromTrios, out antagonistErrorMessage))
      {
        isAnyWarningLogged |= addCouldNotBeIdentifiableWarning;
        sbWarnings.AppendLine(antagonistErrorMessage);
      }

      return isAnyWarningLogged;
    }

    /// <summary>
    /// Needs a successful Convert, because it reads TriosProject and TriosProjectDir. Copies the
    /// project file, the archive when configured, scan files, 3D image files, margin line images
    /// and data, and a transformation matrix template into the dental project folder. Failures are
    /// collected in errorMessage instead of thrown, and files missing at the source are listed only
    /// in the log.
    /// </summary>
    public void CopyTriosProjectFilesToDentalProject(string dentalProjectFileName, out string errorMessage, out List<string> filesTransfered)
    {
      _clog.AppendLine("Begin copying Trios Project files...");

      errorMessage = "";
      filesTransfered = new List<string>();

      string dentalProjectDirectory = Path.GetDirectoryName(dentalProjectFileName);
      string dentalProjectName = Path.GetFileNameWithoutExtension(dentalProjectFileName);

      string triosProjectFileNameOnly = Path.GetFileName(this.TriosProjectFileName);
      StringBuilder sbFilesMissing = new StringBuilder();
      StringBuilder sbFilesTransferFailed = new StringBuilder();

      // ########## 3OX PROJEKTDatei ########
      string projectTargetFilePath = Path.Combine(dentalProjectDirectory, triosProjectFileNameOnly);
      try
      {
        if (File.Exists(this.TriosProjectFileName))
        {
          File.Copy(this.TriosProjectFileName, projectTargetFilePath, true);
          filesTransfered.Add(projectTargetFilePath);
        }
        else
        {
          // A missing project file is only listed in the log, not reported in errorMessage.
          sbFilesMissing.AppendLine(this.TriosProjectFileName);
        }
      }
      catch (Exception e)
      {
        sbFilesTransferFailed.AppendLine(Translation.StringFormat("ScanImport03.FileCopyFailed.Project", this.TriosProjectFileName, projectTargetFilePath, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
      }

      // #############################

      if (!string.IsNullOrEmpty(_triosProjectDirectSource) && ScanImport03CopyTriosProjectArchiveToDentalprojectDirectory)
      {
        string triosProjectArchiveFilePath = _triosProjectDirectSource;
        string triosProjectArchiveFileNameOnly = Path.GetFileName(triosProjectArchiveFilePath);
        // copying and deleting the archive may fail temporarily,
        // so the actions are repeated
        DelegateHelper.ExecuteActionUntilCompleteOrTriesExceeded(() =>
        {
          File.Copy(triosProjectArchiveFilePath, FileUtil.Combine(dentalProjectDirectory, triosProjectArchiveFileNameOnly), true);
        }, "copy 3oxz to project folder", 5, 500);
        // Deletion of the archive happens here instead of in Convert whenever archive copying is
        // enabled.
        if (this.RemoveDirectSourceOnConvert)
        {
          DelegateHelper.ExecuteActionUntilCompleteOrTriesExceeded(() =>
          {
            File.Delete(triosProjectArchiveFilePath);
          }, "delete 3oxz file", 5, 500);
        }
      }

      // ########## SCANDATEI-Kram ########
      Dictionary<string, string> fileMapping = this.TriosProject.InnerOrder.RestorationOrder.GetTriosScanFiles2DentalProjectMapping(dentalProjectName);

      foreach (KeyValuePair<string, string> triosTransferFile in fileMapping)
      {
        string source = triosTransferFile.Key;
        string target = Path.Combine(dentalProjectDirectory, triosTransferFile.Value);

        try
        {
          // Unpacking happens only when enabled and the source opens as a zip with no encrypted
          // entries. Only the first entry is written to the target, and an archive with no entries
          // writes nothing while the target is still listed as transferred.
          if (_unpackZippedScanData && IsZipArchive(source))
          {
            using ZipArchive archive = ZipFile.OpenRead(source);
            ZipArchiveEntry entry = archive.Entries.FirstOrDefault();
            if (entry is not null)
            {
              using StreamWriter targetStreamWriter = new StreamWriter(target);
              using Stream sourceEntryStream = entry.Open();
              {
                sourceEntryStream.CopyTo(targetStreamWriter.BaseStream);
              }
            }
          }
          else
          {
            File.Copy(source, target, true);
          }

          filesTransfered.Add(target);
        }
        catch (Exception e)
        {
          sbFilesTransferFailed.AppendLine(Translation.StringFormat("ScanImport03.FileCopyFailed.Data", source, target, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
        }
      }

      // ########## ZUSATZMARKIERUNGS ########

      Dictionary<string, string> trios3DImageFileMapping = this.TriosProject.GetTrios3DImageFiles2DentalProjectMapping(dentalProjectName);

      foreach (KeyValuePair<string, string> trios3DImageFile in trios3DImageFileMapping)
      {
        string source = trios3DImageFile.Key;
        string target = Path.Combine(dentalProjectDirectory, trios3DImageFile.Value);

        if (File.Exists(source))
        {
          try
          {
            File.Copy(source, target, true);

            filesTransfered.Add(target);
          }
          catch (Exception e)
          {
            sbFilesTransferFailed.AppendLine(Translation.StringFormat("ScanImport03.FileCopyFailed.Data", source, target, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
          }
        }
      }

      // #############################
      // ########## MARGIN LINES ########

      string marginDataBaseFileName = this.TriosProject.InnerOrder.RestorationOrder.MarginLineFileName;

      // Margin line data is optional; a missing name or file skips the whole margin section
      // silently.
      if (!string.IsNullOrEmpty(marginDataBaseFileName))
      {
        string triosMarginDataBase = Path.Combine(this.TriosProjectDir, marginDataBaseFileName);
        if (File.Exists(triosMarginDataBase))
        {
          MarginLineData mlData = null;
          try
          {
            // A parse failure is recorded, and mlData stays null, so images and database are then
            // skipped.
            mlData = MarginLineData.Load(triosMarginDataBase);
          }
          catch (Exception e)
          {
            sbFilesTransferFailed.AppendLine(Translation.StringFormat("ScanImport03.MarginDatabaseParseError", triosMarginDataBase, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
          }

          if (mlData != null && mlData.MarginLineInfos != null && mlData.MarginLineInfos.Count > 0)
          {
            string marginImagesDirectory = Path.Combine(dentalProjectDirectory, "MarginImages");

            // A failed folder creation is recorded, and each image copy below then fails and is
            // recorded on its own.
            if (!Directory.Exists(marginImagesDirectory))
            {
              try
              {
                Directory.CreateDirectory(marginImagesDirectory);
              }
              catch (Exception e)
              {
                sbFilesTransferFailed.AppendLine(Translation.StringFormat("ScanImport03.MarginDirCreationFailed", marginImagesDirectory, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
              }
            }

            // copy images
            IEnumerable<string> mlImages = mlData.GetDistinctMarginLineImageFileNames();
            foreach (string mlImage in mlImages)
            {
              string source = Path.Combine(TriosProjectDir, mlImage);
              try
              {
                // Each image path from the margin data must resolve inside the project folder; for
                // example "..\\other\\img.png" is rejected and recorded as a copy failure.
                if (!IsPathInsideDirectory(TriosProjectDir, source))
                {
                  throw new IOException("The margin line image is not located inside the project directory.");
                }

                // Images are flattened into MarginImages by file name, so two images with the same
                // name in different subfolders overwrite each other.
                string targetFileName = Path.GetFileName(source);

                File.Copy(source, Path.Combine(marginImagesDirectory, targetFileName), true);
              }
              catch (Exception e)
              {
                sbFilesTransferFailed.AppendLine(Translation.StringFormat("ScanImport03.MarginImageCopyFailed", source, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
              }
            }

            // copy database
            try
            {
              // strip absolut path info from trios data
              mlData.StripToFileName();

              // create new file in target directory
              mlData.Save(Path.Combine(marginImagesDirectory, "marginLineImageData.xml"));
            }
            catch (Exception e)
            {
              sbFilesTransferFailed.AppendLine(Translation.StringFormat("ScanImport03.MarginDatabaseCopyFailed", triosMarginDataBase, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
            }
          }
        }
      }

      // ########## Scan-data transformation matrix

      var matrixTemplatePath = Config.ApplicationSettings.ScanImport03ScanDataTransformationMatrix;
      if (!string.IsNullOrEmpty(matrixTemplatePath))
      {
        if (!Path.IsPathRooted(matrixTemplatePath))
        {
          matrixTemplatePath = Path.Combine(Config.ApplicationSettings.ConfigDir, matrixTemplatePath);
        }

        if (!File.Exists(matrixTemplatePath))
        {
          sbFilesTransferFailed.AppendLine(Translation.StringFormat("ScanImport03.ScanDataTranformationMatrixTemplateNotFound", matrixTemplatePath));
        }
        else
        {
          var matrixTargetExt = Path.GetExtension(matrixTemplatePath);
          var matrixTargetName = dentalProjectName + matrixTargetExt;

          matrixTargetName = Path.Combine(dentalProjectDirectory, matrixTargetName);

          try
          {
            File.Copy(matrixTemplatePath, matrixTargetName, true);

            filesTransfered.Add(matrixTargetName);
          }
          catch (Exception e)
          {
            sbFilesTransferFailed.AppendLine(Translation.StringFormat("ScanImport03.ScanDataTranformationMatrixCopyFailed", matrixTemplatePath, matrixTargetName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
          }
        }
      }
      // #############################

      // Fehlermeldungen

      errorMessage = sbFilesTransferFailed.ToString();

      this._clog.AppendLine("Copying finished.\r\nErrors: {0}\r\nTransferred Files: {1}\r\nMissed Files: {2}", errorMessage.Length > 0 ? errorMessage : "None", filesTransfered.Any() ? string.Join("\r\n", filesTransfered) : "None", sbFilesMissing.Length > 0 ? sbFilesMissing.ToString() : "None");
      // The import log is written into the dental project folder, next to the copied files.
      this._clog.Save(Path.Combine(dentalProjectDirectory, "import.log"));
    }

    /// <summary>
    /// Deletes TriosProjectDir recursively only for archive imports; errors are ignored. When the
    /// .3ox was found in a subfolder of the temporary folder, only that subfolder is deleted.
    /// </summary>
    public void CleanUp()
    {
      if (this._removeProjectOnCleanup)
      {
        try
        {
          Directory.Delete(TriosProjectDir, true);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Both paths are made absolute, and the base gets a trailing separator, so "C:\\proj" does not
    /// match "C:\\project2\\a.png". The prefix test ignores case.
    /// </summary>
    private static bool IsPathInsideDirectory(string baseDirectory, string path)
    {
      string basePath = Path.GetFullPath(baseDirectory);
      if (!Path.EndsInDirectorySeparator(basePath))
      {
        basePath += Path.DirectorySeparatorChar;
      }

      string fullPath = Path.GetFullPath(path);
      return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when the file opens as a zip archive and none of its entries is encrypted; any
    /// exception, for example for a plain mesh file, gives false.
    /// </summary>
    private static bool IsZipArchive(string path)
    {
      try
      {
        using ZipArchive zip = ZipFile.OpenRead(path);
        return zip.Entries.All(entry => !entry.IsEncrypted);
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Extract the zipped archive (.3oxz) into the temp (directory)
    /// </summary>
    private void ExtractTriosArchive()
    {
      ZipArchive archive = null;

      try
      {
        // Any failure to open the archive is turned into a TriosImportException with the
        // "BadArchive:" prefix, which Convert reports as an error.
        archive = ZipFile.OpenRead(this.TriosProjectFileName);
      }
      catch
      {
        throw new TriosImportException("BadArchive:" + this.TriosProjectFileName);
      }

      string tempDirPath = null;

      try
      {
        tempDirPath = Path.GetTempPath();
      }
      catch (Exception e)
      {
        throw new TriosImportException("Temp:" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
      }

      DateTime now = System.DateTime.Now;

      // Eighteen digits down to ten-thousandths of a second, so repeated imports of the same
      // archive get separate folders.
      string timeExpression = now.ToString("yyyyMMddHHmmssffff", CultureInfo.InvariantCulture);

      string fileNameWoExt = Path.GetFileNameWithoutExtension(this.TriosProjectFileName);

      // Each archive gets its own subfolder of the temp path, named after the archive's file name
      // and the time stamp.
      string projectTempDir = Path.Combine(tempDirPath, string.Format("welnodor\\sylanex\\scanimport03\\{0}-{1}\\", fileNameWoExt, timeExpression));

      _logger.DebugFormat("extracting project {0} to {1}", fileNameWoExt, projectTempDir);
      // Existing files in the folder are overwritten. The archive is closed even when extraction fails.
      try
      {
        // With overwriteFiles set, files already in the folder are replaced instead of failing the
        // extraction.
        archive.ExtractToDirectory(projectTempDir, overwriteFiles: true);
      }
      finally
      {
        archive.Dispose();
      }
      // Set right after extraction, before the project file is searched, so CleanUp removes the
      // temporary folder, and not the archive's folder, even when the search below throws.
      this._removeProjectOnCleanup = true;
      // From here TriosProjectDir is the temporary folder, even if no .3ox is found below.
      TriosProjectDir = projectTempDir;

      // update project name
      // attempt 1: use default 3ox name as old
      string packedProjectDefaultName = fileNameWoExt + ".3ox";
      packedProjectDefaultName = Path.Combine(projectTempDir, packedProjectDefaultName);

      if (File.Exists(packedProjectDefaultName))
      {
        _logger.Debug("using default 3ox project name");
        _logger.DebugFormat("updated project file {0} to {1}", TriosProjectFileName, packedProjectDefaultName);
        this.TriosProjectFileName = packedProjectDefaultName;

        _logger.DebugFormat("updated project location {0} to {1}", TriosProjectDir, projectTempDir);
        TriosProjectDir = projectTempDir;
        return;
      }

      // attempt 2: no default file found, search for .3ox in tempDir
      string[] threeOx = null;

      _logger.Debug("default 3ox project name not found, looking for 3ox files");

      try
      {
        // Searches the top level first; subfolders are searched only when nothing was found there
        // and the configuration allows it.
        threeOx = Directory.GetFiles(projectTempDir, "*.3ox");

        if (threeOx.Length == 0 && Config.ApplicationSettings.ScanImport03For3OXZSearch3OXInsideSubfolders)
        {
          threeOx = Directory.GetFiles(projectTempDir, "*.3ox", SearchOption.AllDirectories);
        }
      }
      catch (Exception e)
      {
        _logger.ErrorFormat("Exception finding .3ox file {0}, Exception: {1}", this.TriosProjectFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
        throw new TriosImportException("FindProjectFile:" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
      }

      if (threeOx.Length == 0)
      {
        _logger.ErrorFormat("Could not find .3ox file {0}", this.TriosProjectFileName);
        throw new TriosImportException(Translation.StringFormat("ScanImport03.3OXFileNotFound", projectTempDir));
      }
      // Several candidates are an error unless the configuration accepts the first one.
      if (threeOx.Length != 1 && !Config.ApplicationSettings.ScanImport03For3OXZAcceptFirst3OX)
      {
        _logger.ErrorFormat("Error, found more than one .3ox file {0} : {1}", this.TriosProjectFileName, string.Join(", ", threeOx));
        throw new TriosImportException(Translation.StringFormat("ScanImport03.NonUniqueProjectFile", projectTempDir));
      }

      // sort by FileName length and FullName so that 'default' project is selected even if more exist
      if (threeOx.Length > 1)
      {
        // Sorts by the length of the full path, then by the path text, so a top-level
        // "C:\\t\\a.3ox" comes before "C:\\t\\sub\\a.3ox".
        threeOx = threeOx
            .OrderBy(f => f.Length)
            .ThenBy(f => f)
            .ToArray();
        _logger.WarnFormat("Found more than one .3ox file {0} : {1}, using first one", this.TriosProjectFileName, string.Join(", ", threeOx));
      }

      _logger.DebugFormat("updated project file {0} to {1}", TriosProjectFileName, threeOx[0]);
      this.TriosProjectFileName = threeOx[0];

      _logger.DebugFormat("updated project location {0} to {1}", TriosProjectDir, Path.GetDirectoryName(TriosProjectFileName));

      // redefine tempDir to on3oxFileLocation (changes TriosProjectDir)
      TriosProjectDir = Path.GetDirectoryName(TriosProjectFileName);
    }

    /// <summary>
    /// Fallback search strategy
    ///  - search in ThreeShapeConfig.ProjectDir for subfolder equals TriosProjectDir[dir last part],
    ///      search there for first 3oxz container after that return current source trios project archive.
    ///      *) ThreeShapeConfig.ProjectDir could be null
    ///      *) ThreeShapeConfig.ProjectDir could not exist
    ///      *) ThreeShapeConfig.ProjectDir could not exist as subfolder
    ///      *) subfolder could exist, but no 3oxz archive inside
    ///  - search first 3oxz archive in curerent TriosProjectDir
    /// </summary>
    /// <returns></returns>
    private string FindArchivePath()
    {
      //attempt 1: parse project folder and search for corresponding archive
      // example:
      // TriosProjectileName: c:\trios\projectFolder\scan.3ox
      // TriosProjectDir: c:\trios\projectFolder
      // TriosProjectDir last folder: projectFolder
      // search recursively in ThreeShapeConfig.ProjectDir for sub folder 'projectFolder' and search for first archive
      string tsConfigProjectDir = ThreeShapeConfig.ProjectDir;
      string foundZipFile = null;

      // Gives the last folder name; for a path ending in a separator it gives an empty string, and
      // the combined path is then the configured folder itself.
      string triosDirLastFolder = Path.GetFileName(this.TriosProjectDir);
      bool isAnyFileFound = false;

      if (!string.IsNullOrEmpty(tsConfigProjectDir))
      {
        string probablyInnerProjectDir = Path.Combine(tsConfigProjectDir, triosDirLastFolder);
        if (Directory.Exists(probablyInnerProjectDir))
        {
          this._logger.DebugFormat("Searching for 3oxz container in {0}", tsConfigProjectDir);

          //Just search in that folder for first trios archive 3oxz file
          string[] files = Directory.GetFiles(probablyInnerProjectDir, "*3oxz", SearchOption.AllDirectories);

          if (files.Length > 0)
          {
            isAnyFileFound = true;
            foundZipFile = files[0];
            this._logger.DebugFormat("found 3oxz container {0}", foundZipFile);
          }
        }
      }

      //attempt 2: just run for first trios archive 3oxz file in project directory
      if (!isAnyFileFound)
      {
        this._logger.DebugFormat("no 3oxz container found in original project dir {0}/{1} (note first part might be null, looking now in {2}",
          tsConfigProjectDir, triosDirLastFolder, this.TriosProjectDir);

        // Throws when TriosProjectDir does not exist; Convert catches that and goes on without a
        // container.
        string[] files = Directory.GetFiles(this.TriosProjectDir, "*3oxz", SearchOption.AllDirectories);

        if (files.Length > 0)
        {
          foundZipFile = files[0];
        }
      }

      return foundZipFile;
    }

    /// <summary>
    /// Builds the tooth work with the tooth's situ scan flag and the implant type taken from the
    /// mapping database, copies the mesial connector, and hands the result to ReplaceToothWork
    /// instead of adding to ToothList directly.
    /// </summary>
    private void AddToothWork(ToothWorkInfo triosTooth, WorkDefinition wd, Treatment treatment)
    {
      // handle ImplantID
      bool situScanIsPresent = triosTooth.ToothWorkBlock.IsSituScanAvail;

      string implantType = triosTooth.GetImplantType(mappingDB);

      ToothWork toothFromTrios = this.CreateToothWorkFromWorkDefinition(wd, triosTooth.ToothNumber, treatment.Practice, situScanIsPresent, implantType);

      toothFromTrios.MesialConnector = triosTooth.MesialConnector;

      treatment.ReplaceToothWork(toothFromTrios);
    }

    /// <summary>
    /// Adds each lab textual parameter that has selectable values and is not yet on the treatment,
    /// using its default value or NO_DEFAULT_VALUE. It then sets AntagonistType to
    /// DigitalImpressionScan whether or not that parameter was already present.
    /// </summary>
    private void ProceedTreatmentParameters(Treatment t, LabModel labModel)
    {
      foreach (TextualTreatmentParameter ttp in labModel.TreatmentParameters)
      {
        // Parameters without selectable values are skipped.
        if (ttp.ParameterValueList.Count > 0)
        {
          // ignore textual tratment params without any selector values

          TextualTreatmentParameterValue defaultValue = null;

          if (ttp.DefaultValue == null)
          {
            defaultValue = TextualTreatmentParameter.NO_DEFAULT_VALUE;
          }
          else
          {
            defaultValue = ttp.DefaultValue;
          }

          // Existing treatment parameters take precedence over lab defaults.
          if (!t.ContainsTreatmentParam(ttp.ShortName))
          {
            // add param only if not already set
            t.TreatmentParameterList.Add(new ValuedTextualTreatmentParameter() { Parameter = ttp, Value = defaultValue });
          }
        }
      }

      var vttp = new ValuedTextualTreatmentParameter()
      {
        ParameterString = "AntagonistType",
        ValueString = "DigitalImpressionScan"
      };
      if (!t.ContainsTreatmentParam(vttp.ShortName))
      {
        t.TreatmentParameterList.Add(vttp);
      }
      else
      {
        // override value to use "DigitalImpressionScan"
        ValuedTextualTreatmentParameter valuedTreatmentParameter =
            t.TreatmentParameterList.First(e => e.ShortName.Equals(vttp.ShortName));

        if (valuedTreatmentParameter != null)
        {
          valuedTreatmentParameter.ValueString = vttp.ValueString;
        }
      }
    }

    /// <summary>
    /// Adds one antagonist tooth work for every tooth already on the treatment, but only when the
    /// order requires antagonists. Returns false with errorMessage when the antagonist work
    /// definition cannot be found, and then no antagonist is added.
    /// </summary>
    private bool ProceedAntagonist(Treatment treatment, out string errorMessage)
    {
      errorMessage = null;
      // handle Antagonists
      if (this.TriosProject.InnerOrder.RestorationOrder.IsAntagonistRequired)
      {
        // As for healthy teeth, both fallbacks depend only on DefaultReconstruction.RecoType being
        // set.
        string antagonistWorkTypeName = this.mappingDB == null || this.mappingDB.DefaultReconstruction == null || this.mappingDB.DefaultReconstruction.RecoType == null ? ANTAGONIST_WORK_TYPE : this.mappingDB.DefaultReconstruction.RecoType;

        string antagonistMaterial = this.mappingDB == null || this.mappingDB.DefaultReconstruction == null || this.mappingDB.DefaultReconstruction.RecoType == null ? ANTAGONIST_MATERIAL : this.mappingDB.DefaultReconstruction.Material;

        // the antagonistWorkType and  antagonistMaterial were specified in the mapping db
        WorkDefinition antagonistWd = null;
        if (!this.TryGetWorkdefinition(antagonistWorkTypeName, "ScanImport03.ReconstructionTypeDefaultValueMissing", antagonistMaterial, "ScanImport03.AntagonistDataInvalid", out antagonistWd, out errorMessage))
        {
          return false;
        }

        // List teeth IDs before adding antagonists, as the tooth list
        // must not be modified while it is enumerated
        List<string> toothIdList = new List<string>(treatment.ToothList.Select(tw => tw.ToothId));

        foreach (string tId in toothIdList)
        {
          // the number of the antagonist tooth must be calculated
          var antagonistToothNumber = solverenScanManager.ToothServices.GetAntagonistToothNumber(tId);
          // No practice is passed, so antagonists get plain defaults and no custom work
          // definition; int.Parse throws if the antagonist number is not numeric.
          ToothWork antagonistWork = this.CreateToothWorkFromWorkDefinition(antagonistWd, int.Parse(antagonistToothNumber), null, false, null);

          treatment.ToothList.Add(antagonistWork);
        }
      }

      return true;
    }

    /// <summary>
    /// Looks up the work type and then its work definition for the material. On failure it sets
    /// errorMessage from the given translation key, or from a generic key when that is null, and
    /// returns false.
    /// </summary>
    private bool TryGetWorkdefinition(string workType, string workTypeMissingMessage, string material, string materialMissingMessage, out WorkDefinition wd, out string errorMessage)
    {
      wd = null;
      errorMessage = null;
      WorkType wt = _daoFactory.WorkTypeDAO.GetItem(workType);
      if (wt == null)
      {
        errorMessage = Translation.StringFormat(workTypeMissingMessage ?? "ScanImport03.ReconstructionTypeMissing", workType);
        return false;
      }

      wd = wt.GetWorkDefinition(material);

      if (wd == null)
      {
        errorMessage = Translation.StringFormat(materialMissingMessage ?? "ScanImport03.MaterialMissing", workType, material);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Builds the notes in a fixed order: practice warnings, model order warning, internal and
    /// external case ids, optional unparsed due date, order notes, then reconstruction, material
    /// and colour summaries.
    /// </summary>
    private void CreateNotes(Treatment t, StringBuilder sbPracticeWarning, bool appendDueDate)
    {
      StringBuilder sbNotes = new StringBuilder();

      if (sbPracticeWarning.Length > 0)
      {
        sbNotes.AppendLine(sbPracticeWarning.ToString());
      }

      if (TriosProject.InnerOrder.RestorationOrder.IsModelOrder)
      {
        sbNotes.AppendLine(Translation["ScanImport03.Warning"]);
        sbNotes.AppendLine(Translation["ScanImport03.ModelOrderWarning"]);
        sbNotes.AppendLine();
      }

      sbNotes.AppendLine(Translation["ScanImport03.Notes.InternalCaseId"] + ":");
      // Null is replaced by an empty line so that the heading above keeps its line.
      sbNotes.AppendLine(TriosProject.InnerOrder.RestorationOrder.OrderInfo.ThreeShapeOrderNo ?? "");

      sbNotes.AppendLine();
      sbNotes.AppendLine(Translation["ScanImport03.Notes.ExternalCaseId"] + ":");
      sbNotes.AppendLine(TriosProject.OrderId.ToString());

      sbNotes.AppendLine();

      if (appendDueDate)
      {
        sbNotes.AppendLine($"{Translation["ScanImport03.Notes.DueDate"]}:");
        sbNotes.AppendLine(TriosProject.InnerOrder.RestorationOrder.OrderInfo.DeliveryDate);
        sbNotes.AppendLine();
      }
      
      sbNotes.AppendLine(Translation["ScanImport03.Notes.Notes"]);
      sbNotes.AppendLine(TriosProject.InnerOrder.RestorationOrder.OrderInfo.Notes ?? "");

      sbNotes.AppendLine();

      StringBuilder sbColors = new StringBuilder();
      StringBuilder sbMaterials = new StringBuilder();
      StringBuilder sbReconstructions = new StringBuilder();

      sbColors.AppendLine(Translation["ScanImport03.Notes.ColorSchema"] + ":");
      sbMaterials.AppendLine(Translation["ScanImport03.Notes.UsedMaterials"] + ":");
      sbReconstructions.AppendLine(Translation["ScanImport03.Notes.UsedReconstructions"] + ":");

      ToothInfo2ToTeethCache materialDescriptionCache = new ToothInfo2ToTeethCache();
      ToothInfo2ToTeethCache typeDescriptionCache = new ToothInfo2ToTeethCache();
      ToothInfo2ToTeethCache colorDescriptionCache = new ToothInfo2ToTeethCache();

      // retrieve data from trios project
      foreach (ToothWorkBlock triosToothBlock in TriosProject.InnerOrder.RestorationOrder.ToothWorkBlocks)
      {
        // Colour and material descriptions belong to the block, while the work type description
        // belongs to each tooth.
        foreach (ToothWorkInfo triosTooth in triosToothBlock.ToothWorkInfos)
        {
          string toothId = triosTooth.ToothIdLocalized;

          // color desp
          if (!string.IsNullOrEmpty(triosToothBlock.ColorDescription))
          {
            colorDescriptionCache.AddToothInfoToothPair(triosToothBlock.ColorDescription, toothId);
          }

          // material desp
          if (!string.IsNullOrEmpty(triosToothBlock.MaterialDescription))
          {
            materialDescriptionCache.AddToothInfoToothPair(triosToothBlock.MaterialDescription, toothId);
          }

          // woktype desp
          if (!string.IsNullOrEmpty(triosTooth.WorkTypeId))
          {
            typeDescriptionCache.AddToothInfoToothPair(triosTooth.WorkTypeDescription, toothId);
          }
        }
      }

      // format those information
      this.FillStringBuilderWithToothInfos(materialDescriptionCache, sbMaterials);
      this.FillStringBuilderWithToothInfos(typeDescriptionCache, sbReconstructions);
      this.FillStringBuilderWithToothInfos(colorDescriptionCache, sbColors);

      // Each summary is added only when at least one tooth had a value for it.
      if (!typeDescriptionCache.IsEmpty)
      {
        sbNotes.AppendLine(sbReconstructions.ToString());
      }

      if (!materialDescriptionCache.IsEmpty)
      {
        sbNotes.AppendLine(sbMaterials.ToString());
      }

      if (!colorDescriptionCache.IsEmpty)
      {
        sbNotes.AppendLine(sbColors.ToString());
      }

      t.Notes = sbNotes.ToString();
    }

    /// <summary>
    /// Format tooth cache
    /// </summary>
    /// <param name="toothInfos"></param>
    /// <param name="stringBuilder"></param>
    private void FillStringBuilderWithToothInfos(ToothInfo2ToTeethCache toothInfos, StringBuilder stringBuilder)
    {
      // Prints one line per distinct description with its teeth joined by "|"; for example teeth
      // 11, 12 and 13 with "Zirconia" give "<Tooth> 11|12|13: Zirconia".
      foreach (string toothInfo in toothInfos.GetToothInfos())
      {
        IList<string> teeth = toothInfos.GetTeethForToothInfo(toothInfo);
        string teethString = "";

        if (teeth.Count == 1)
        {
          teethString = teeth[0];
        }
        else
        {
          foreach (string tooth in teeth)
          {
            teethString += tooth + "|";
          }

          // Removes the trailing "|" appended after the last tooth.
          teethString = teethString.Substring(0, teethString.Length - 1);
        }

        // The tooth label comes from the ScanImport01 translation key, not a ScanImport03 one.
        stringBuilder.AppendLine(string.Format("{0} {1}: {2}", Translation["ScanImport01.Notes.Tooth"], teethString, toothInfo));
      }
    }

    /// <summary>
    /// Creates a tooth work with all numeric, numeric-enum and textual parameters of the work
    /// definition and the material's default parameters. Practice custom values override defaults,
    /// and implant type and situ scan override textual values. A null practice means no custom work
    /// definition is used.
    /// </summary>
    private ToothWork CreateToothWorkFromWorkDefinition(WorkDefinition wd, int toothID, Practice practice, bool situScanIsPresent, string implantType)
    {
      ToothWork toothWork = new ToothWork();

      toothWork.WorkTypeString = wd.WorkType.ShortName;
      toothWork.MaterialString = wd.Material.ShortName;
      toothWork.ToothId = toothID.ToString();

      // get custom work definition for this practice
      // by reading it once into worktype-material key based cache
      CustomWorkDefinition customWorkDefinition = null;
      if (practice != null)
      {
        // The cache key is the work definition only; the first practice that asks for it decides
        // the entry.
        if (!customWorkDefinitionCache.ContainsKey(wd))
        {
          customWorkDefinitionCache[wd] = SylaNex.DataAccess.DAOFactory.CustomWorkDefinitionDAO.GetCustomWorkDefinition(
              wd.WorkType.ShortName, wd.Material.ShortName, practice);
        }
        customWorkDefinition = customWorkDefinitionCache[wd];
      }

      // NUMERIC
      foreach (NumericWorkTypeParameter param in wd.GetNumericParams(false))
      {
        NumericToothWorkParameter tParam = new NumericToothWorkParameter();

        tParam.ParameterString = param.ShortName;

        double? valDefault = param.Value;

        // Apply custom work definition if available.
        if (customWorkDefinition != null)
        {
          NumericToothWorkParameter ntParam = CustomWorkDefinition.FindNumericParameter(param.ShortName, customWorkDefinition.ParamList);
          if (ntParam != null)
          {
            double val = (double)ntParam.Value;
            // A custom numeric value is used only inside the parameter's range; with MinValue 0,
            // MaxValue 2 and a custom 3, the default is kept.
            if (val >= param.MinValue && val <= param.MaxValue)
            {
              valDefault = val;
            }
          }
        }

        tParam.Value = valDefault;

        toothWork.AddItem(tParam);
      }

      // NUMERIC ENUM
      foreach (NumericEnumWorkTypeParameter param in wd.GetNumericEnumParams(false))
      {
        NumericToothWorkParameter tParam = new NumericToothWorkParameter();

        tParam.ParameterString = param.ShortName;

        double? valDefault = param.Value?.Value;

        // Apply custom work definition if available.
        if (customWorkDefinition != null)
        {
          NumericToothWorkParameter ntParam = CustomWorkDefinition.FindNumericParameter(param.ShortName, customWorkDefinition.ParamList);
          if (ntParam != null)
          {
            // Numeric enum custom values are taken without any range check.
            valDefault = (double)ntParam.Value;
          }
        }
        tParam.Value = valDefault;

        toothWork.AddItem(tParam);
      }

      // TEXTUAL PARAMETER
      foreach (TextualWorkTypeParameter param in wd.GetTextualParams(false))
      {
        ParamTextValue paramValue = param.Value;

        // apply implantID
        if (!string.IsNullOrEmpty(implantType) && "ImplantType".Equals(param.Parameter.ShortName, StringComparison.InvariantCultureIgnoreCase))
        {
          ParamTextValue found = param.ParameterList.FirstOrDefault(pv => implantType.Equals(pv.ShortName, StringComparison.InvariantCultureIgnoreCase));
          if (found != null)
          {
            // found specific implantType and replace
            paramValue = found;
          }
        }

        // apply situ scan
        if (situScanIsPresent && "SituScan".Equals(param.Parameter.ShortName, StringComparison.InvariantCultureIgnoreCase))
        {
          // Situ scan sets the value of the "true" entry, and this is null when the list has no
          // such entry.
          paramValue = param.ParameterList.FirstOrDefault(pv => "true".Equals(pv.ShortName, StringComparison.InvariantCultureIgnoreCase));
        }

        TextualToothWorkParameter tParam = ToothWorkSelection.Helper.ConvertTextualWorkTypeParameter(param, wd, paramValue,
            (key, value) =>
            {
              return value;
            }, _wpInfo2Use);

        toothWork.AddItem(tParam);
      }

      // handle material parameters
      foreach (MaterialParameter matParam in wd.Material.MaterialParameters)
      {
        toothWork.MaterialParameterList.Add(new ValuedTextualMaterialParameter() { Parameter = matParam, Value = matParam.DefaultValue });
      }

      return toothWork;
    }

    /// <summary>
    /// Returns null when the order names no patient. It returns an existing patient only when
    /// exactly one has the same first and last name, ignoring case. With none or several matches it
    /// returns a new Patient for the practice.
    /// </summary>
    private Patient GetPatient(Practice practice)
    {
      string firstName = TriosProject.InnerOrder.RestorationOrder.OrderInfo.PatientFirstName;
      string lastName = TriosProject.InnerOrder.RestorationOrder.OrderInfo.PatientLastName;

      if (string.IsNullOrEmpty(firstName) && string.IsNullOrEmpty(lastName))
      {
        return null;
      }

      IList<Patient> patientsFound =
          SylaNex.DataAccess.DAOFactory.PatientDAO.GetPatientList(practice.Id.PracticeId,
              practice.Laboratory.LaboratoryId).Where(p =>
              string.Equals(p.LastName, lastName, StringComparison.InvariantCultureIgnoreCase)
              && string.Equals(p.FirstName, firstName, StringComparison.InvariantCultureIgnoreCase)).ToList();

      if (patientsFound.Count == 1)
        return patientsFound[0];

      //The patient is new, since no patient with the specified name exists
      return new Patient()
      {
        FirstName = firstName,
        LastName = lastName,
        Practice = practice
      };
    }

    private string PracticeImportedId
    {
      get
      {
        // For example with TRIOS_ID "X", separator "#" and ClinicId "42" this would give "X#42";
        // GetPractice uses it to tell apart practices with the same name.
        return string.Format("{0}{1}{2}", ImportHelper.TRIOS_ID, ImportHelper.InternalOrderIdSeparator, TriosProject.InnerOrder.RestorationOrder.OrderInfo.ClinicId);
      }
    }

    /// <summary>
    /// Retrieves the practice for creating the new Treatment class from the import data and the intended lab
    /// </summary>
    /// <param name="lab"></param>
    /// <param name="labModel"></param>
    /// <param name="sbWarnings"></param>
    /// <returns>practice where the treatment is assigned to (could be a newly created practice) </returns>
    private Practice GetPractice(Laboratory lab, LabModel labModel, StringBuilder sbWarnings)
    {
      // catch a weird case of a ill defined trios project
      string operatorName = TriosProject.InnerOrder.RestorationOrder.OrderInfo.LabOperator;

      if (string.IsNullOrEmpty(operatorName))
      {
        operatorName = TriosProject.InnerOrder.RestorationOrder.OrderInfo.OperatorId;
        this._logger.InfoFormat("LabOperator is not defined, falling back to OperatorID '{0}'", operatorName);
        sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.Client.LabOperatorMissing", operatorName));
      }

      // catch a weird case of a ill defined trios project
      if (string.IsNullOrEmpty(operatorName))
      {
        // use hardcoded value, also needed for label printing in certain cases
        operatorName = "Undefined";
        this._logger.InfoFormat("Neither LabOperator nor OperatorID is defined, using hardcoded value instead");
        sbWarnings.AppendLine(Translation.StringFormat("ScanImport03.Client.LabOperatorAndOperatorIdMissing", operatorName));
      }

      // A null lookup delegate gives a null list, which is handled as an abort just like a null
      // result.
      IList<Practice> practices = this.PracticeByNameLookup?.Invoke(lab, operatorName);

      if (practices == null)
      {
        // aborted by user, no practice could be assigned
        return null;
      }

      Practice practice = null;
      if (practices.Count == 0)
      {
        // New practices are marked for data completion and remember PracticeImportedId, so the
        // next import of this clinic finds them directly.
        practice = new Practice();
        practice.PracticeName = operatorName;
        practice.IsDataCompletionRequired = true;

        practice.AllowedImportedIds = new List<string>
                {
                    this.PracticeImportedId
                };

        string errorMessage = null;
        labModel.AddPractice(lab, practice, out errorMessage);
        if (!string.IsNullOrEmpty(errorMessage))
        {
          // A storage error aborts the import by exception rather than returning null.
          throw new TriosImportException("ErrorStoringPractice" + Environment.NewLine + errorMessage);
        }
        return practice;
      }
      else
      {
        // check if there is already a practice with the correct imported id available
        Practice p =
            practices.FirstOrDefault(
                i => i.AllowedImportedIds != null && i.AllowedImportedIds.Contains(PracticeImportedId));

        if (p != null)
        {
          // there is already a practice with the correct operator name and imported practice id
          return p;
        }

        // The practice name is not unique (there is more than one practice for the lab with that name).
        // The matching must be performed via the supplied (unique) practice ID, namely trios ClinicId.

        if (QueueForPracticeDelegate != null)
        {
          try
          {
            // A practice returned here gets PracticeImportedId added, so later imports with the
            // same clinic match it directly.
            practice = QueueForPracticeDelegate(lab, labModel, operatorName);

            if (practice == null)
            {
              // no practice was created
              return null;
            }
            else
            {
              if (practice.AllowedImportedIds == null)
              {
                practice.AllowedImportedIds = new List<string>();
              }

              if (!practice.AllowedImportedIds.Contains(PracticeImportedId))
              {
                practice.AllowedImportedIds.Add(PracticeImportedId);
              }
            }
          }
          catch (Exception e)
          {
            // The practice dialog could not be created because of an error, possibly due to database issues
            // we swallow the exception an abort the sequence
            ExoMessageBox.Show(e.Message);
          }
        }
        else
        {
          throw new TriosImportNonUniquePracticeException(operatorName, this.PracticeImportedId);
        }

        return practice;
      }
    }

    private string GetImportedOrderId(RestorationOrder restorationOrder)
    {
      // Same prefix and separator as PracticeImportedId, but with the order number, for example
      // TRIOS_ID, the separator and "ORD1".
      return ImportHelper.TRIOS_ID + ImportHelper.InternalOrderIdSeparator + restorationOrder.OrderInfo.ThreeShapeOrderNo;
    }
  }
}
