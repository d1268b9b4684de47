/*
 * Converts an exported scan order project into a Treatment for the lab's data model. The project
 * can be a loose .3ox file in its own folder or a .3oxz zip archive. Convert must run first: it
 * unpacks an archive to a temp folder, then loads and validates the order. It reads the XML
 * mapping database, resolves or creates the practice and patient, and maps each ordered tooth to a
 * work type and material, collecting warnings that set the returned ImportStatus. The
 * TriosProject, mappingDB and _daoFactory it leaves behind are then used by
 * CopyTriosProjectFilesToDentalProject, which copies scan, preview, margin and matrix files beside
 * a target project file, and by CleanUp, which deletes an extracted temp folder.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Windows;
using SylaNex.Base.WorkParameters.DAO;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.Base.WorkParameters.Model.Treatment;
using SylaNex.Base.WorkParameters.Model.Treatment.Parameters;
using SylaNex.DataAccess;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.DataAccess.Model.Treatment.MaterialParameters;
using SylaNex.DataAccess.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model.Treatment.TreatmentParameters;
using SylaNex.DentalObjects;
using SylaNex.ToothWorkSelection.Util;
using SylaNex.ToothWorkSelection.Views;
using WPFToothSelectionControlv2.Utils.ToothNumbering;
using Ionic.Zip;
using DentalConfig;
using DentalConfig.Utils;
using SylaNex.Trios.Model.Trios;

namespace SylaNex.Trios
{
	public class Trios2DentalProjectConverter
	{
		/// <summary>
		/// Work type used for antagonist teeth when the mapping database gives no
		/// DefaultReconstruction or its RecoType is null.
		/// </summary>
		public const string ANTAGONIST_WORK_TYPE = "Antagonist";
		public const string ANTAGONIST_MATERIAL = "Healthy";

		/// <summary>
		/// Work type and material given to every tooth of a full-jaw model order when the mapping
		/// database has no HealthyToothReconstruction with a RecoType.
		/// </summary>
		public const string ADJACENT_WORK_TYPE = "HealthyTooth";
		public const string ADJACENT_MATERIAL = "Healthy";

		#region Properties and Fields

		/// <summary>
		/// A directory in which the trios-project accepted on conversion is located.
		/// </summary>
		public string TriosProjectDir { get; private set; }

		/// <summary>
		/// filename of the trios-project accepted on conversion.
		/// </summary>
		public string TriosProjectFileName { get; private set; }

		/// <summary>
		/// Id of the trios-project accepted on conversion.
		/// </summary>
		public string TriosProjectId { get; private set; }

		/// <summary>
		/// the loaded trios project.
		/// </summary>
		public TriosProject TriosProject { get; private set; }

		/// <summary>
		/// The product mappings loaded from the mapping database file.
		/// </summary>
		private Trios.Model.Mapping.MappingDB mappingDB;

		/// <summary>
		/// Path of the XML mapping database; Convert checks that it is set and exists before
		/// deserializing it into mappingDB.
		/// </summary>
		private String _mappingDBFileName;
		/// <summary>
		/// Called when several practices share the order's name and none carries this order's
		/// imported id; a null result means the user cancelled. Left null, that case throws
		/// TriosImportNonUniquePracticeException instead.
		/// </summary>
		private Func<Laboratory, LabModel, string, Practice> _queueForPracticeDelegate;
		/// <summary>
		/// Set only by ExtractTriosArchive, so CleanUp deletes the project directory only when it
		/// is a temp folder created from an archive.
		/// </summary>
		private bool _removeProjectOnCleanup = false;
		/// <summary>
		/// Set after a successful archive extraction; Convert then forces the project's scan data
		/// storage schema to Direct.
		/// </summary>
		private bool _enforceNativeScanDataFormat = false;
		/// <summary>
		/// Path of the original .3oxz archive; it stays null for loose projects. It is deleted
		/// after a successful conversion when RemoveDirectSourceOnConvert is set.
		/// </summary>
		private string _triosProjectDirectSource = null;

		public bool RemoveDirectSourceOnConvert { get; set; }
		/// <summary>
		/// Work parameters to use instead of the defaults; Convert works on a clone of it, not on
		/// this instance.
		/// </summary>
		public WorkParamsInfo EnforcedWorkParamsInfo { get; set; }


		#endregion

		#region Constructor

		/// <summary>
		/// Without a delegate, an ambiguous practice name cannot be resolved by the user and
		/// Convert throws.
		/// </summary>
		public Trios2DentalProjectConverter(string triosProjectFileName, string mappingDBFileName)
			: this(triosProjectFileName, mappingDBFileName, null)
		{ }

		public Trios2DentalProjectConverter(string triosProjectFileName, string mappingDBFileName, Func<Laboratory,LabModel,string, Practice> queueForPracticeDelegate)
		{
			// Only paths are stored here; nothing is read until Convert. ExtractTriosArchive later
			// replaces both the directory and the file name with the extracted location.
			this.TriosProjectDir = Path.GetDirectoryName(triosProjectFileName);
			this.TriosProjectFileName = triosProjectFileName;
			this._mappingDBFileName = mappingDBFileName;
			this._queueForPracticeDelegate = queueForPracticeDelegate;

			// The custom log is created on the original project directory. Abort paths save it
			// through AppendLineAndSave, and CopyTriosProjectFilesToDentalProject saves it as
			// import.log in the target folder.
			_clog = new DentalConfig.Utils.Customlogger(TriosProjectDir);

			_clog.AppendLine("Initializing ScanImport03 converter for project {0}, using mapping database {1}", triosProjectFileName, mappingDBFileName);
		}

		/// <summary>
		/// Shared by every step of Convert and by the file copy, so one log holds the whole import.
		/// </summary>
		public readonly DentalConfig.Utils.Customlogger _clog;

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns the proposed Treatment, or null with importStatus and warnings describing the
		/// failure. A null result with status Cancelled means no practice was obtained. On success
		/// the status is SuccessAndComplete, or SuccessButNeedsVerification when any warning arose,
		/// and warnings holds the collected warning text. TriosImportException from the practice
		/// lookup and a scan-data format detection error are thrown rather than returned. The
		/// logger argument may be null.
		/// </summary>
		public Treatment Convert(LabModel labModel, Laboratory lab2Assign, ref ImportStatus importStatus, ref string warnings, log4net.ILog logger)
		{
			_logger = logger;
			if (_logger == null)
			{
				_logger = log4net.LogManager.GetLogger("ScanImport03");
			}

			_clog.AppendLine("Beginning conversion");
			_logger.DebugFormat("begging conversion {0}", this.TriosProjectFileName);

			// A .3oxz file is unpacked to a temp folder first. The project id comes from the
			// archive name before TriosProjectFileName is switched to the extracted .3ox.
			if(".3oxz".Equals(Path.GetExtension(TriosProjectFileName), StringComparison.InvariantCultureIgnoreCase))
			{
				try
				{
					_logger.Debug("Processing archived project");
					TriosProjectId = Path.GetFileNameWithoutExtension(TriosProjectFileName);
					_triosProjectDirectSource = TriosProjectFileName;
					ExtractTriosArchive();
					_enforceNativeScanDataFormat = true;
				}
				catch (Exception ex)
				{
					importStatus = ImportStatus.Failed;
					// Extraction errors do not reach the directory checks below; the message names
					// the archive path and every inner exception message.
					warnings = ConfigBase.Translation.StringFormat("ScanImport03.ErrorProcessingDirectFormat", _triosProjectDirectSource, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)); 
					_clog.AppendLineAndSave("Error extracting trios archive. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
					_logger.Error("Error extracting trios archive", ex);
					return null;
				}
			}
			else
			{
				_logger.Debug("Processing 'loose' project");
				// The id is the last folder name of the project directory; e.g.
				// C:\cases\A17\order.3ox gives A17. With no backslash, or a root such as C:\ where
				// the backslash is the last character, the file name without extension is used
				// instead.
				var idx = TriosProjectDir.LastIndexOf("\\");
				if (idx == -1 || idx + 1 == TriosProjectDir.Length)
				{
					TriosProjectId = Path.GetFileNameWithoutExtension(TriosProjectFileName);
				}
				else
				{
					TriosProjectId = TriosProjectDir.Substring(idx + 1);
				}
			}

			_clog.AppendLine("Project id: {0}", TriosProjectId);
			_logger.DebugFormat("Project id: {0}", this.TriosProjectId);

			// Reset so a converter reused after a failed call exposes no project from an earlier
			// run.
			TriosProject = null;

			// After an archive extraction these checks apply to the extracted temp folder, not to
			// the archive's folder.
			if (String.IsNullOrEmpty(TriosProjectDir))
			{
				importStatus = ImportStatus.Failed;
				warnings = ConfigBase.Translation["ScanImport03.TriosProjectFileNotSpecified"];
				_clog.AppendLineAndSave("Aborting: ProjectDir not specified");
				return null;
			}

			if( !Directory.Exists(TriosProjectDir))
			{
				importStatus = ImportStatus.Failed;
				warnings = ConfigBase.Translation.StringFormat("ScanImport03.TriosProjectFileNotFound", TriosProjectDir);
				_clog.AppendLineAndSave("Aborting: ProjectDir {0} does not exist", TriosProjectDir);
				return null;
			}
			
			XmlSerializer xmlSerializer = null;
			
			StringBuilder warningStringBuilder = new StringBuilder();
			bool warningsPresent = false;

			// deserialize trios project:
			OrderExchangeMessage orderExchangeMessage = null;

			try
			{
				// Load and Validate failures abort with different translated messages, so they are
				// kept in separate try blocks.
				orderExchangeMessage = OrderExchangeMessage.Load(TriosProjectFileName);
				_clog.AppendLine("Project loaded.");
			}
			catch (Exception e)
			{
				importStatus = ImportStatus.Failed;
				warnings = ConfigBase.Translation.StringFormat("ScanImport03.TriosProjectLoadError", TriosProjectFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
				_clog.AppendLineAndSave("Aborting: Error loading Project. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
				return null;
			}

			try
			{
				orderExchangeMessage.Validate();
				_clog.AppendLine("Project validated.");
			}
			catch (Exception e)
			{
				importStatus = ImportStatus.Failed;
				warnings = ConfigBase.Translation.StringFormat("ScanImport03.TriosProjectValidationError", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
				_clog.AppendLineAndSave("Aborting: Error validating Project. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
				return null;
			}

			orderExchangeMessage.Setup(TriosProjectFileName); // inferschemas if not given

			// From here on the rest of the class reads the order through TriosProject, so this
			// assignment must precede every tooth, note and copy step.
			TriosProject = orderExchangeMessage.Command.AddOrderRequest.Order;
			// Archived projects get the Direct storage schema regardless of what the file layout
			// would suggest.
			if( _enforceNativeScanDataFormat )
			{
				TriosProject.InnerOrder.RestorationOrder.EnforcedScanDataStorageSchema = Trios.Model.Trios.ScanDataStorageSchema.Direct;
			}

			// At this point warnings still holds the caller's incoming value, because every
			// earlier path that writes it also returns. A non-empty value is carried into the
			// builder and marks the result as needing verification.
			if( ! String.IsNullOrEmpty(warnings) )
			{
				warningStringBuilder.AppendLine(warnings);
				warningsPresent = true;
			}

			if( String.IsNullOrEmpty(_mappingDBFileName))
			{
				importStatus = ImportStatus.Failed;
				warnings = ConfigBase.Translation["ScanImport03.TriosMappingDBFileNotSpecified"];
				_clog.AppendLineAndSave("Aborting: Mapping DB File not specified.");
				return null;
			}

			if (!File.Exists(_mappingDBFileName))
			{
				importStatus = ImportStatus.Failed;
				warnings = ConfigBase.Translation.StringFormat("ScanImport03.TriosMappingDBFileNotFound", _mappingDBFileName);
				_clog.AppendLineAndSave("Aborting: Mapping DB File {0} does not exist.", _mappingDBFileName);
				return null;
			}

			// The mapping database is read anew on each call; the mappingDB field is cleared first
			// so a corrupt file leaves no mappings from a previous run.
			xmlSerializer = new XmlSerializer(typeof(Trios.Model.Mapping.MappingDB));
			mappingDB = null;
			try
			{
				using (var mappingDBStream = new FileStream(_mappingDBFileName, FileMode.Open, FileAccess.Read))
				{
					mappingDB = (Trios.Model.Mapping.MappingDB)xmlSerializer.Deserialize(mappingDBStream);
				}
				_clog.AppendLine("mappings loaded");
			}
			catch (Exception e)
			{
				importStatus = ImportStatus.Failed;
				warnings = ConfigBase.Translation.StringFormat("ScanImport03.TriosMappingDBFileCorrupt", _mappingDBFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
				_clog.AppendLineAndSave("Aborting: Error loading mappings. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
				return null;
			}

			// lab and work params:
			importStatus = default(ImportStatus);

			Treatment treatmentFromTrios = new Treatment();
			// A fresh GUID is created on each call, so repeated imports of the same order yield
			// distinct projects.
			treatmentFromTrios.ProjectGUID = Guid.NewGuid();
			
			//Workparameters:
			var enforcedWorkParaceInfo = EnforcedWorkParamsInfo;
			if(enforcedWorkParaceInfo != null )
			{
				// Cloning keeps changes made during this conversion away from the
				// EnforcedWorkParamsInfo instance itself.
				enforcedWorkParaceInfo = (WorkParamsInfo) enforcedWorkParaceInfo.Clone();
			}
			var workParamsInfo = enforcedWorkParaceInfo ?? WorkParamsInfo.GetDefaultCopy();
			// The DAO factory must exist before tooth processing, because work types and their
			// work definitions are looked up through it.
			_daoFactory = Base.WorkParameters.DAO.DAOFactory.CreateFromWorkParams(workParamsInfo);
			treatmentFromTrios.WorkParamsInfo = workParamsInfo;
			
			// check if practice is available:
			Practice practice = null;

			try
			{
				// GetPractice can store a new practice or ask the user through the delegate; a
				// TriosImportException is logged and rethrown to the caller.
				practice = GetPractice(lab2Assign, labModel);
			}
			catch(TriosImportException tie)
			{
				_clog.AppendLineAndSave("Aborting: error getting practice. Exception: {0}", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(tie));
				throw tie;
			}
			// A null practice comes from a failed practice query or from a delegate that returned
			// null, and is reported as Cancelled.
			if (practice == null)
			{
				importStatus = ImportStatus.Cancelled;
				_clog.AppendLineAndSave("Aborting: aborted by user (practice == null)");
				return null;
			}

			ZipFile archive = null;
			try
			{
				// Any archive found next to the project only fills in missing files
				// (DoNotOverwrite); errors while locating it are ignored.
				archive = FindArchive();
			}
			catch
			{
				// not critical
			}
			if(archive != null)
			{
				try
				{
					ExtractArchiveEntries(archive, TriosProjectDir, ExtractExistingFileAction.DoNotOverwrite);
				}
				finally
				{
					// The archive is disposed even if extraction throws; such an exception still
					// propagates out of Convert.
					archive.Dispose();
				}
			}

			treatmentFromTrios.Practice = practice;
			// GetPatient returns null when the order carries no patient name.
			treatmentFromTrios.Patient = GetPatient(practice);

			// convert teeth:
			if (TriosProject.InnerOrder.RestorationOrder.Teeth.Count > 0)
			{
				// Clicked-in teeth take precedence; the full-jaw model-order path runs only when
				// the tooth list is empty. Antagonists are added inside the restoration path but
				// not for model orders.
				warningsPresent |= ProceedRestorationOrderTeeth(warningStringBuilder, treatmentFromTrios);
			}
			else if (TriosProject.InnerOrder.RestorationOrder.IsModelOrder)
			{
				string modelOrderTeethProceedErrorMessage = null;
				// Unlike restoration teeth, whose problems are only warnings, a model order that
				// cannot be built aborts the import.
				if (!ProceedModelOrderTeeth(treatmentFromTrios, practice, out modelOrderTeethProceedErrorMessage))
				{
					importStatus = ImportStatus.Failed;
					warnings = modelOrderTeethProceedErrorMessage;
					_clog.AppendLineAndSave("An Error occurred while processing ModelOrderTeeth: {0}", modelOrderTeethProceedErrorMessage);
					return null;
				}
			}

			// Checked after the teeth are built, so an unknown format throws rather than returning
			// a partial treatment.
			if (TriosProject.InnerOrder.RestorationOrder.DetectScanDataStorageSchema() == ScanDataStorageSchema.Unknown)
			{
				_clog.AppendLineAndSave("Aborting: ScanDataStorageSchema is unknown.");
				throw new TriosImportScanDataFormatDetectionError();
			}

			foreach (ToothWork tw in treatmentFromTrios.ToothList)
			{//set as old type to not copy OldTypeStlFileName from OldTypeStlFile
				tw.IsOldWork = true;
			}

			//proceed treatment parameters 
			ProceedTreatmentParameters(treatmentFromTrios, labModel);

			// fill notes:
			CreateNotes(treatmentFromTrios);

			// The imported order id is the TRIOS_ID prefix, the separator and the order number, so
			// it is built from the same parts as PracticeImportedId.
			treatmentFromTrios.ImportedOrderId = ImportHelper.TRIOS_ID + ImportHelper.InternalOrderIdSeparator + TriosProject.InnerOrder.RestorationOrder.OrderInfo.ThreeShapeOrderNo;

			// warn if scan files of unknown type are present:
			if (TriosProject.InnerOrder.RestorationOrder.ContainsScanFileForScanType(ScanType.UnknownExo))
			{
				// Lists each unrecognised raw scan type string once, joined with ", ", in the
				// translated warning.
				var distinctUnknownScanFiles = TriosProject.InnerOrder.RestorationOrder.GetDistinctScanFiles().Where(sf => sf.ScanType == ScanType.UnknownExo).Select(sf => sf.ScanTypeString).Distinct();
				var exoIds = string.Join(", ", distinctUnknownScanFiles);
				warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.UnknownScanFileTypeDetected", exoIds));
				warningsPresent = true;
			}
			warnings = warningStringBuilder.ToString(); // append mapping warnings to warnings from deserialization

			// Debug text stored on the treatment: project file, export format version, scan source
			// and, if present, the full warning text.
			StringBuilder declarationActions = new StringBuilder();

			// log filename at top
			declarationActions.AppendLine("ProjectFileName:" + TriosProjectFileName);

			// log tf version
			declarationActions.AppendLine("ExportFormatVersion:" + orderExchangeMessage.Version);

			// log tf user
			declarationActions.AppendLine("ScannedBy:" + TriosProject.InnerOrder.RestorationOrder.OrderInfo.ScanSource);
			
			// log mapping warnings:
			if (!String.IsNullOrEmpty(warnings))
			{
				declarationActions.AppendLine("Warnings:" + warnings);
			}
			treatmentFromTrios.ImportDebugInformation = declarationActions.ToString();

			// return proposed treatment and success state:
			if (warningsPresent)
			{
				// Any warning, including one carried in from the caller, downgrades success to
				// needing verification.
				importStatus = ImportStatus.SuccessButNeedsVerification;
			}
			else
			{
				importStatus = ImportStatus.SuccessAndComplete;
			}

			// cleanup:
			if (this.RemoveDirectSourceOnConvert && !string.IsNullOrEmpty(_triosProjectDirectSource))
			{
				try
				{
					// The original archive is removed only after a successful conversion; failures
					// to delete it are ignored.
					File.Delete(_triosProjectDirectSource);
				}
				catch
				{
					// do not care
				}
			}

			// Runs after all tooth and treatment parameters are in place.
			treatmentFromTrios.UpdateWorkParams();

			_clog.AppendLine("Import Status: {0}\r\nDebug Information:\r\n{1}", 
				importStatus == ImportStatus.SuccessAndComplete ? "Success" : "With Warnings",
				declarationActions.ToString());
			return treatmentFromTrios;
		}

		/// <summary>
		/// Builds a full-jaw selection for an order without clicked-in teeth: all 16 tooth
		/// positions of each jaw that has a scan get the healthy-tooth work definition. Fails with
		/// a translated message when neither jaw was scanned or the work definition cannot be
		/// resolved.
		/// </summary>
		private bool ProceedModelOrderTeeth(Treatment treatmentFromTrios, Practice practice, out string errorMessage)
		{
			errorMessage = null;

			bool containsUpper = TriosProject.InnerOrder.RestorationOrder.ContainsScanFileForScanType(ScanType.UpperJaw);
			bool containsLower = TriosProject.InnerOrder.RestorationOrder.ContainsScanFileForScanType(ScanType.LowerJaw);

			if (!containsUpper && !containsLower)
			{
				errorMessage = ConfigBase.Translation["ScanImport03.JawModelScanNotDetected"];
				return false;
			}

			WorkDefinition adjacentWorkMaterialWorkDefinition = null;

			// Both values fall back to the constants when the mapping database lacks a
			// healthy-tooth reconstruction or its RecoType is null.
			var reconstructionType = mappingDB == null || mappingDB.HealthyToothReconstruction == null || mappingDB.HealthyToothReconstruction.RecoType == null ?
				ADJACENT_WORK_TYPE
				: mappingDB.HealthyToothReconstruction.RecoType;
			var material = mappingDB == null || mappingDB.HealthyToothReconstruction == null || mappingDB.HealthyToothReconstruction.RecoType == null?
				ADJACENT_MATERIAL
				: mappingDB.HealthyToothReconstruction.Material;

			// Passing null message keys makes TryGetWorkdefinition use its generic "missing"
			// messages.
			if (!TryGetWorkdefinition(
					reconstructionType, 
					null,
					material,
					null,
					out adjacentWorkMaterialWorkDefinition,
					out errorMessage)
				)
			{
				return false;
			}

			// add honeycomb selection:
			if (containsUpper)
			{
				// Upper jaw: quadrants 1 and 2, teeth 11–18 and 21–28; e.g. i = 2, j = 5 gives
				// tooth 25.
				for (int i = 1; i < 3; i++)
				{
					for (int j = 1; j <= 8; j++)
					{
						treatmentFromTrios.ToothList.Add(
							CreateToothWorkFromWorkDefinition(
								adjacentWorkMaterialWorkDefinition, 
								i * 10 + j,
								practice, 
								false, null)
						);
					}
				}
			}

			if (containsLower)
			{
				// Lower jaw: quadrants 3 and 4, teeth 31–38 and 41–48.
				for (int i = 3; i <= 4; i++)
				{
					for (int j = 1; j <= 8; j++)
					{
						treatmentFromTrios.ToothList.Add(
							CreateToothWorkFromWorkDefinition(
								adjacentWorkMaterialWorkDefinition,
								i * 10 + j, 
								practice,
								false, null)
						);
					}
				}
			}


			return true;
		}

		/// <summary>
		/// Maps each ordered tooth to a work definition and adds it to the treatment; then adds
		/// antagonists. A tooth that cannot be mapped is skipped with a warning instead of failing
		/// the import. Returns true when any warning was written to warningStringBuilder.
		/// </summary>
		private bool ProceedRestorationOrderTeeth(StringBuilder warningStringBuilder, Treatment treatmentFromTrios)
		{
			bool warningsPresent = false;

			// a tooth can either be determined to be model order (in this case treat as default Restoration with adjacents) or be part of a clicked-in order
			foreach (ToothWorkInfo tWInfo in TriosProject.InnerOrder.RestorationOrder.Teeth)
			{
				// get mapping for reco type:
				Trios.Model.Mapping.RecoTypeMapping recoTypeMapping = mappingDB.GetRecoTypeMapping(tWInfo.WorkTypeId);
				
				// The reconstruction type comes from the work-type mapping first; only when that
				// is missing is the fallback table consulted, using the tooth's
				// ReconstructionTypeString.
				string recoTypeString = null;

				// if no recotype is present then second chance as given in mapping:
				if(recoTypeMapping != null)
				{
					recoTypeString = recoTypeMapping.TargetRecoTypeId;
				}
				else if (! String.IsNullOrEmpty(tWInfo.ReconstructionTypeString))
				{
					Trios.Model.Mapping.TypeClassMapping reconstructionTypeMapping = mappingDB.GetRecoFallbackValue(tWInfo.ReconstructionTypeString);
					if (reconstructionTypeMapping != null)
					{
						recoTypeString = reconstructionTypeMapping.RecoType;
					}
				}

				// No reconstruction type found: the tooth is skipped and both the missing mapping
				// and the skipped tooth are reported.
				if (recoTypeString == null)
				{
					warningsPresent = true;
					warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.ReconstructionTypeMappingMissing", tWInfo.WorkTypeId));
					warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.ToothSkipped", tWInfo.ToothIdLocalized));
				}
				else
				{
					// check if there is a reco type with this name:
					WorkType wt = _daoFactory.WorkTypeDAO.GetItem(recoTypeString);

					// The mapped name must also exist as a work type in the current work
					// parameters, otherwise the tooth is skipped.
					if (wt == null)
					{
						warningsPresent = true;
						warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.ReconstructionTypeMissingInProjectFileDB", recoTypeString));
						warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.ToothSkipped", tWInfo.ToothIdLocalized));
					}
					else
					{
						// treat as new tooth:
						String materialString = null;

						// Material lookup depends on whether the tooth block names a material: a
						// named one goes through the material mapping, an empty one through the
						// fallback keyed by work type id.
						bool materialIdSet = !String.IsNullOrEmpty(tWInfo.ToothWorkBlock.Material);

						if (materialIdSet)
						{
							Trios.Model.Mapping.MaterialMapping mappin = mappingDB.GetMaterialMapping(tWInfo.ToothWorkBlock.Material);

							if (mappin != null)
							{
								materialString = mappin.TargetMaterialId;
							}
						}
						else
						{
							var materialFallback = mappingDB.GetMaterialFallbackValue(tWInfo.WorkTypeId);
							if (materialFallback != null)
							{
								materialString = materialFallback.Material;
							}
						}

						// if material still not determined assign default material:
						if (materialString == null && mappingDB.DefaultMaterial != null)
						{
							// The default material is used only when both lookups yielded nothing,
							// and it always produces a warning.
							materialString = mappingDB.DefaultMaterial;
							warningsPresent = true;

							var transkatedMaterial = Material.Translate(materialString);

							if (materialIdSet)
							{
								warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.MaterialMappingMissingUsingDefault", tWInfo.ToothIdLocalized, tWInfo.ToothWorkBlock.Material, transkatedMaterial));
							}
							else
							{
								warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.MaterialMissingUsingDefault", tWInfo.ToothIdLocalized, transkatedMaterial));
							}
						}

						WorkDefinition wd = null;

						// With no material at all, the work type's first used material is taken; a
						// work type without materials skips the tooth via continue.
						if (materialString == null)
						{
							if (wt.UsedMaterials.Count > 0)
							{
								wd = wt.UsedMaterials[0];

								warningsPresent = true;
								warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.MaterialMissingAndNoDefaultUsingFirst", tWInfo.ToothIdLocalized, wd.Material.FullName, wt.WorkName));
							}
							else
							{
								// Mapping Failed:
								warningsPresent = true;
								warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.WortTypeHasNoMaterialsAssigned", tWInfo.ToothIdLocalized, wt.WorkName));
								continue;
							}
						}
						else
						{
							// check if mapping is supported by the potentially custom workdefinition
							wd = wt.GetWorkDefinition(materialString);
							// A mapped material the work type does not support is replaced by its
							// first used material, with a warning naming both materials.
							if (wd == null && wt.UsedMaterials.Count > 0)
							{
								wd = wt.UsedMaterials[0];
								warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.MaterialMissingUsingFirst",
																													tWInfo.ToothIdLocalized,									// ...tooth x:..
																													Material.Translate(materialString),					// ...material ...
																													wt.WorkName,												// ...on work type ...
																													wd.Material.FullName));										// ...using first supported material ...
																																												// wd will not be null at this point:
								warningsPresent = true;
							}
						}

						// wd is still null only when the mapped material was unsupported and the
						// work type has no materials at all.
						if (wd != null)
						{
							AddToothWork(tWInfo, wd, treatmentFromTrios);
						}
						else
						{
							warningStringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.ToothSkipped", tWInfo.ToothIdLocalized));
							warningsPresent = true;
						}
					}
				}
			}

			string errorMessage = null;
			// A failed antagonist lookup is only a warning; the teeth already added stay in the
			// treatment.
			if(! ProceedAntagonist(treatmentFromTrios, out errorMessage))
			{
				warningsPresent = true;
				warningStringBuilder.AppendLine(errorMessage);
			}

			return warningsPresent;
		}

		/// <summary>
		/// Copies all of the project's referenced files to the directory of the given
		/// dental project file.
		/// </summary>
		/// <param name="dentalProjectFileName"></param>
		/// <param name="errorMessage"></param>
		/// <param name="filesTransfered"></param>
		public void CopyTriosProjectFilesToDentalProject(string dentalProjectFileName, out string errorMessage, out List<string> filesTransfered)
		{
			// Copies everything the converted project references into the folder of
			// dentalProjectFileName and saves the import log there as import.log. Needs a prior
			// successful Convert, because TriosProject is read. Copy failures are gathered into
			// errorMessage and do not stop later files; filesTransfered lists each successfully
			// copied target.
			_clog.AppendLine("Begin copying Trios Project files...");
			errorMessage = "";
			filesTransfered = new List<string>();

			var folder = Path.GetDirectoryName(dentalProjectFileName);
			var projectName = Path.GetFileNameWithoutExtension(dentalProjectFileName);

			//
			// copy Project file:
			//

			var triosProjectFile = Path.GetFileName(this.TriosProjectFileName);

			StringBuilder missedCopiedFilesErrorBuilder = new StringBuilder();
			StringBuilder failedCopyFileErrorBuilder = new StringBuilder();
			
			// The project file keeps its own name in the target folder, and an existing copy is
			// overwritten.
			var destinationFileName = folder + "\\" + triosProjectFile;
			try
			{
				if (File.Exists(this.TriosProjectFileName))
				{
					File.Copy(this.TriosProjectFileName, destinationFileName, true);
					filesTransfered.Add(destinationFileName);
				}
				else
				{
					// A missing project file is recorded only for the log; it does not appear in
					// errorMessage.
					missedCopiedFilesErrorBuilder.AppendLine(this.TriosProjectFileName);
				}
			}
			catch (Exception e)
			{
				failedCopyFileErrorBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.FileCopyFailed.Project", this.TriosProjectFileName, destinationFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
			}

			// Keys are source scan files and values are target file names derived from
			// projectName; a missing source fails the copy and is reported.
			var tdmList = this.TriosProject.InnerOrder.RestorationOrder.GetTriosScanFiles2DentalProjectMapping(projectName);

			foreach (var triosFile2DentalFileMapping in tdmList)
			{
				var sourceFileName = triosFile2DentalFileMapping.Key;

				var targetFileName = Path.Combine(folder, triosFile2DentalFileMapping.Value);

				try
				{
					File.Copy(sourceFileName, targetFileName, true);
					filesTransfered.Add(targetFileName);
				}
				catch (Exception e)
				{
					failedCopyFileErrorBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.FileCopyFailed.Data", sourceFileName, targetFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
					// if you do not consider the file as copied it will be obsolete garbage in the archive ...
				}
			}

			// add 3d previews:
			tdmList = this.TriosProject.GetTrios3DImageFiles2DentalProjectMapping(projectName);

			foreach (var triosFile2DentalFileMapping in tdmList)
			{
				var sourceFileName = triosFile2DentalFileMapping.Key;

				var targetFileName = Path.Combine(folder, triosFile2DentalFileMapping.Value);

				// Preview images are copied only if they exist; missing ones are neither copied
				// nor reported.
				if (File.Exists(sourceFileName))
				{
					try
					{
						File.Copy(sourceFileName, targetFileName, true);
						filesTransfered.Add(targetFileName);
					}
					catch (Exception e)
					{
						failedCopyFileErrorBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.FileCopyFailed.Data", sourceFileName, targetFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
						// do not consider a failed copy as fatal ...
					}
				}
				// missed files not listed ...
			}

			/*
			 * copy margin line data
			 */

			var marginLineFileRelativePath = this.TriosProject.InnerOrder.RestorationOrder.MarginLineFileName;

			// Margin line data is handled only when the order names a margin file and that file
			// exists in the project directory.
			if (!String.IsNullOrEmpty(marginLineFileRelativePath))
			{
				string marginLineDBFileName = Path.Combine(this.TriosProjectDir, marginLineFileRelativePath);
				if (File.Exists(marginLineDBFileName))
				{
					DentalConfig.MarginLineData marginLineData = null;
					try
					{
						marginLineData = DentalConfig.MarginLineData.Load(marginLineDBFileName);
					}
					catch (Exception e)
					{
						failedCopyFileErrorBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.MarginDatabaseParseError", marginLineDBFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
					}

					// A parse error leaves marginLineData null, so nothing is copied but the error
					// is already recorded.
					if (marginLineData != null && marginLineData.MarginLineInfos != null && marginLineData.MarginLineInfos.Count > 0)
					{
						// copy data:
						var outputDir = Path.Combine(folder, "MarginImages");

						if (!Directory.Exists(outputDir))
						{
							try
							{
								Directory.CreateDirectory(outputDir);
							}
							catch (Exception e)
							{
								failedCopyFileErrorBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.MarginDirCreationFailed", outputDir, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
							}
						}

						// acquire list of referenced files:
						var marginImageFileNames = marginLineData.GetDistinctMarginLineImageFileNames();
						// Images are flattened to their file names inside MarginImages, so two
						// images with the same name in different subfolders end up as one file.
						foreach (var marginFileNameRelativePath in marginImageFileNames)
						{
							var marginFileName = Path.Combine(TriosProjectDir, marginFileNameRelativePath);

							try
							{
								var outputFileName = Path.GetFileName(marginFileName);

								File.Copy(marginFileName, Path.Combine(outputDir, outputFileName), true);
							}
							catch (Exception e)
							{
								failedCopyFileErrorBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.MarginImageCopyFailed", marginFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
							}
						}

						// remove path for output
						try
						{
							// Paths in the data are reduced to file names to match the flattened
							// copies before it is written as marginLineImageData.xml.
							marginLineData.StripToFileName();
							marginLineData.Save(Path.Combine(outputDir, "marginLineImageData.xml"));
						}
						catch (Exception e)
						{
							failedCopyFileErrorBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.MarginDatabaseCopyFailed", marginLineDBFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
						}
					}
				}
			}

			/*
			 * copy transformation matrix:
			 */

			var scanDataTransformationMatrixFileName = Config.ApplicationSettings.ScanImport03ScanDataTransformationMatrix;
							
			// The transformation matrix template comes from application settings; a relative
			// setting is resolved against the config directory.
			if ( ! string.IsNullOrEmpty(scanDataTransformationMatrixFileName))
			{
				if( ! Path.IsPathRooted(scanDataTransformationMatrixFileName))
				{
					scanDataTransformationMatrixFileName = Path.Combine(Config.ApplicationSettings.ConfigDir, scanDataTransformationMatrixFileName);
				}

				if ( ! File.Exists(scanDataTransformationMatrixFileName))
				{
					failedCopyFileErrorBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.ScanDataTranformationMatrixTemplateNotFound", scanDataTransformationMatrixFileName));
				}
				else
				{
					var transFileExtension = Path.GetExtension(scanDataTransformationMatrixFileName);
					// The copy is renamed after the project; e.g. project Case1 with template
					// matrix.xml becomes Case1.xml.
					var transOutputFileName = projectName + transFileExtension;

					transOutputFileName = Path.Combine(folder, transOutputFileName);

					try
					{
						File.Copy(scanDataTransformationMatrixFileName, transOutputFileName, true);
						filesTransfered.Add(transOutputFileName);
					}
					catch(Exception ex)
					{
						failedCopyFileErrorBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport03.ScanDataTranformationMatrixCopyFailed", scanDataTransformationMatrixFileName, transOutputFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)));
					}
				}
			}

			// Only copy and parse failures reach the caller; missed project files appear just in
			// the saved log.
			errorMessage = failedCopyFileErrorBuilder.ToString();
			_clog.AppendLine("Copying finished.\r\nErrors: {0}\r\nTransferred Files: {1}\r\nMissed Files: {2}",
							errorMessage.Length > 0 ? errorMessage : "None",
							filesTransfered.Any() ? String.Join("\r\n", filesTransfered ) : "None",
							missedCopiedFilesErrorBuilder.Length > 0 ? missedCopiedFilesErrorBuilder.ToString() : "None");
			_clog.Save(Path.Combine(folder, "import.log"));
		}

		/// <summary>
		/// should be called if archived project import was successfull.
		/// </summary>
		public void CleanUp()
		{
			// Deletes the whole temp folder of an extracted archive, recursively; for loose
			// projects nothing is removed. Deletion errors are ignored.
			if (_removeProjectOnCleanup)
			{
				try
				{
					Directory.Delete(this.TriosProjectDir, true);
				}
				catch
				{
					// nice to have..
				}
			}
		}

		#endregion

		#region Private Methods
		/// <summary>
		/// Unpacks the archive named by TriosProjectFileName into a new temp subfolder and repoints
		/// TriosProjectFileName and TriosProjectDir at the .3ox inside it. Every failure is raised
		/// as TriosImportException, which Convert turns into a Failed status.
		/// </summary>
		private void ExtractTriosArchive()
		{
			string tmpDir;
			Ionic.Zip.ZipFile zipFile = null;
			try
			{
				// Any error opening the zip is reported as a bad archive, with the original
				// exception discarded.
				zipFile = new Ionic.Zip.ZipFile(TriosProjectFileName);
			}
			catch
			{
				throw new TriosImportException("BadArchive:" + TriosProjectFileName);
			}

			try
			{
				tmpDir = Path.GetTempPath();
			}
			catch (Exception e)
			{
				throw new TriosImportException("Temp:" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
			}

			// A timestamp down to ten-thousandths of a second keeps repeated extractions of the
			// same archive in separate folders.
			var suffix = DateTime.Now.ToString("yyyyMMddHHmmssffff", CultureInfo.InvariantCulture);
			var projectName = Path.GetFileNameWithoutExtension(TriosProjectFileName);
			var extractDir = Path.Combine(tmpDir, string.Format(@"welnodor\sylanex\scanimport03\{0}-{1}\", projectName, suffix));

			_logger.DebugFormat("extracting project {0} to {1}", projectName, extractDir);
			try
			{
				ExtractArchiveEntries(zipFile, extractDir, ExtractExistingFileAction.OverwriteSilently);
			}
			finally
			{
				zipFile.Dispose();
			}

			// Set right after extraction, before the project file search, so CleanUp removes the
			// temp folder even if that search fails.
			_removeProjectOnCleanup = true;

			// check if project file name present:
			var defaultProjectFileName = projectName + ".3ox";
			defaultProjectFileName = Path.Combine(extractDir, defaultProjectFileName);

			// A .3ox with the archive's own name is preferred; TriosProjectDir then becomes the
			// extraction root.
			if (File.Exists(defaultProjectFileName))
			{
				_logger.Debug("using default 3ox project name");
				_logger.DebugFormat("updated project file {0} to {1}", TriosProjectFileName, defaultProjectFileName);
				this.TriosProjectFileName = defaultProjectFileName;
				_logger.DebugFormat("updated project location {0} to {1}", TriosProjectDir, extractDir);
				this.TriosProjectDir = extractDir;
				return;
			}

			string[] files = null;
			_logger.Debug("default 3ox project name not found, looking for 3ox files");
			try
			{
				// Only the top level of the extraction folder is searched.
				files = Directory.GetFiles(extractDir, "*.3ox");
			}
			catch (Exception e)
			{
				throw new TriosImportException("FindProjectFile:" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
			}

			// Zero or several candidate .3ox files make the project ambiguous and abort the
			// import.
			if (files.Length != 1)
			{
				throw new TriosImportException(ConfigBase.Translation.StringFormat("ScanImport03.NonUniqueProjectFile", extractDir));
			}

			_logger.DebugFormat("updated project file {0} to {1}", TriosProjectFileName, files[0]);
			this.TriosProjectFileName = files[0];
			_logger.DebugFormat("updated project location {0} to {1}", TriosProjectDir, Path.GetDirectoryName(TriosProjectFileName));
			this.TriosProjectDir = Path.GetDirectoryName(TriosProjectFileName);
		}

		/**
		* Extracts all entries of the archive whose target lies inside the given directory.
		*/
		private void ExtractArchiveEntries(ZipFile zipFile, string targetDir, ExtractExistingFileAction action)
		{
			// The full base path gets a trailing separator so the prefix test below cannot match a
			// sibling folder; e.g. base C:\tmp\abc\ does not accept C:\tmp\abc2\x.
			var baseDir = Path.GetFullPath(targetDir);
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseDir += Path.DirectorySeparatorChar;
			}

			// Each entry name is resolved against the base directory first; one whose full path
			// leaves it, such as one containing "..", is logged and not extracted.
			foreach (ZipEntry entry in zipFile.Entries.ToList())
			{
				var entryName = entry.FileName.Replace('/', Path.DirectorySeparatorChar);
				var entryPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
				if (!entryPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
				{
					_logger.WarnFormat("skipping archive entry {0} located outside of {1}", entry.FileName, baseDir);
					continue;
				}
				entry.Extract(baseDir, action);
			}
		}

		/**
		* Checks if an archive of the current project exists and returns it.
		*/
		private ZipFile FindArchive()
		{
			// Looks for a .3oxz archive for this project, first recursively in the folder of the
			// same name under ThreeShapeConfig.ProjectDir, and only if none is found there
			// recursively in the project directory. The first match is opened; null means none was
			// found.
			var projectDir = ThreeShapeConfig.ProjectDir;
			string archive = null;
			var dir = Path.GetFileName(TriosProjectDir);
			var checkForArchive = false;
			if (!string.IsNullOrEmpty(projectDir))
			{
				var pDir = Path.Combine(projectDir, dir);
				if (Directory.Exists(pDir))
				{
					string[] files = Directory.GetFiles(pDir, "*3oxz", SearchOption.AllDirectories);
					if (files.Length > 0)
					{
						checkForArchive = true;
						archive = files[0];
					}
				}
			}

			if (!checkForArchive)
			{
				var files = Directory.GetFiles(TriosProjectDir, "*3oxz", SearchOption.AllDirectories);
				if (files.Length > 0)
				{
					archive = files[0];
				}
			}

			if (archive == null)
			{
				return null;
			}
			return new ZipFile(archive);
		}

		private void AddToothWork(ToothWorkInfo triosTooth, WorkDefinition wd, Treatment treatment)
		{
			// Copies the tooth's situ-scan flag, implant type and mesial connector into the new
			// ToothWork before handing it to ReplaceToothWork.
			bool situScanPresent = triosTooth.ToothWorkBlock.IsSituScanAvail;

			String implantType = triosTooth.GetImplantType(mappingDB);

			ToothWork newToothWork = CreateToothWorkFromWorkDefinition(wd, triosTooth.ToothNumber, treatment.Practice, situScanPresent, implantType);

			newToothWork.MesialConnector = triosTooth.MesialConnector;
			
			treatment.ReplaceToothWork(newToothWork);
		}

		private void ProceedTreatmentParameters(Treatment t, LabModel labModel)
		{
			// Every lab treatment parameter that has selectable values is added with its default,
			// or NO_DEFAULT_VALUE when none is set, unless the treatment already holds it.
			foreach (TextualTreatmentParameter ttp in labModel.TreatmentParameters)
			{
				if (ttp.ParameterValueList.Count > 0)
				{
					TextualTreatmentParameterValue defaultValue;
					{ //fallback solution because when there is no default value, the value removal can't be tracked properly
						if (ttp.DefaultValue == null)
						{
							defaultValue = TextualTreatmentParameter.NO_DEFAULT_VALUE;
						}
						else
						{
							defaultValue = ttp.DefaultValue;
						}
					}

					if ( ! t.ContainsTreatmentParam(ttp.ShortName))
					{
						t.TreatmentParameterList.Add(new ValuedTextualTreatmentParameter()
						{
							Parameter = ttp,
							ValueParameter = defaultValue
						});
					}
				}
			}


			// AntagonistType is forced to DigitalImpressionScan: added when absent, otherwise its
			// value is overwritten.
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
				var param = t.TreatmentParameterList.First(e => e.ShortName.Equals(vttp.ShortName));
				if (param != null)
				{
					param.ValueString = vttp.ValueString;
				}
			}
		}

		private bool ProceedAntagonist(Treatment treatment, out string errorMessage)
		{
			errorMessage = null;
			// Antagonists are added only when the order requires them. Each tooth already in the
			// treatment gets its opposite tooth with the default reconstruction, or with
			// Antagonist/Healthy when the mapping gives none.
			if (TriosProject.InnerOrder.RestorationOrder.IsAntagonistRequired)
			{
				var reconstructionType = mappingDB == null
											|| mappingDB.DefaultReconstruction == null 
											|| mappingDB.DefaultReconstruction.RecoType == null?
					ANTAGONIST_WORK_TYPE
					: mappingDB.DefaultReconstruction.RecoType;
				var material = mappingDB == null
											|| mappingDB.DefaultReconstruction == null
											|| mappingDB.DefaultReconstruction.RecoType == null ?
					"Healthy"
					: mappingDB.DefaultReconstruction.Material;
				
				WorkDefinition workDefinition = null;

				if (! TryGetWorkdefinition(
						reconstructionType,
						"ScanImport03.ReconstructionTypeDefaultValueMissing",
						material,
						"ScanImport03.AntagonistDataInvalid",
						out workDefinition,
						out errorMessage)
					)
				{
					return false;
				}

				// Tooth ids are copied before the loop because ToothList grows inside it; only
				// teeth present at this point get antagonists.
				var toothIds = new List<string>(treatment.ToothList.Select(tw => tw.ToothId));
				foreach (var tId in toothIds)
				{
					// The opposite tooth number is parsed back to an int, and no practice is
					// passed, so antagonists get no practice-specific parameter values.
					var targetToothId = ToothNumberingUtil.GetAntagonistToothNumber(tId);
					var antagonistToothWork = CreateToothWorkFromWorkDefinition(
						workDefinition, 
						Int32.Parse(targetToothId), 
						null, 
						false, null);
					treatment.ToothList.Add(antagonistToothWork);
				}
			}

			return true;
		}

		private bool TryGetWorkdefinition(string workType, String workTypeMissingMessage, string material, String materialMissingMessage, out WorkDefinition wd, out string errorMessage)
		{
			wd = null;
			errorMessage = null;

			// Resolves a work type by name and then its work definition for the material. A null
			// message key selects the generic ReconstructionTypeMissing or MaterialMissing
			// message; either failure returns false with wd left null when the type is missing.
			WorkType wt = _daoFactory.WorkTypeDAO.GetItem(workType);
			if (wt == null)
			{
				errorMessage = ConfigBase.Translation.StringFormat(workTypeMissingMessage ?? "ScanImport03.ReconstructionTypeMissing", workType);
				return false;
			}

			wd = wt.GetWorkDefinition(material);
			if (wd == null)
			{
				errorMessage = ConfigBase.Translation.StringFormat(materialMissingMessage ?? "ScanImport03.MaterialMissing", workType, material);
				return false;
			}
			return true;
		}

		private void CreateNotes(Treatment t)
		{
			// Builds the treatment notes: a model-order warning when applicable, the internal and
			// external case ids, the order notes, and grouped lists of reconstructions, materials
			// and shades per tooth.
			StringBuilder declarationActions = new StringBuilder();
			if (TriosProject.InnerOrder.RestorationOrder.IsModelOrder)
			{
				declarationActions.AppendLine(ConfigBase.Translation["ScanImport03.Warning"]);
				declarationActions.AppendLine(ConfigBase.Translation["ScanImport03.ModelOrderWarning"]);
				declarationActions.AppendLine();
			}
			declarationActions.AppendLine(ConfigBase.Translation["ScanImport03.Notes.InternalCaseId"] + ":");
			declarationActions.AppendLine(TriosProject.InnerOrder.RestorationOrder.OrderInfo.ThreeShapeOrderNo ?? "");
			declarationActions.AppendLine();

			declarationActions.AppendLine(ConfigBase.Translation["ScanImport03.Notes.ExternalCaseId"] + ":");
			declarationActions.AppendLine(TriosProject.OrderId + "");
			declarationActions.AppendLine();

			declarationActions.AppendLine(ConfigBase.Translation["ScanImport03.Notes.Notes"]);
			declarationActions.AppendLine(TriosProject.InnerOrder.RestorationOrder.OrderInfo.Notes ?? "");
			declarationActions.AppendLine();

			StringBuilder shadeGuideTeeth = new StringBuilder();
			StringBuilder usedMaterialInfos = new StringBuilder();
			StringBuilder usedReconstructionInfos = new StringBuilder();

			shadeGuideTeeth.AppendLine(ConfigBase.Translation["ScanImport03.Notes.ColorSchema"] + ":");
			usedMaterialInfos.AppendLine(ConfigBase.Translation["ScanImport03.Notes.UsedMaterials"] + ":");
			usedReconstructionInfos.AppendLine(ConfigBase.Translation["ScanImport03.Notes.UsedReconstructions"] + ":");

			// Each cache groups tooth ids under one description, so teeth sharing a material, work
			// type or shade are listed on one line.
			ToothInfo2ToTeethCache usedMaterials = new ToothInfo2ToTeethCache();
			ToothInfo2ToTeethCache usedReconstructionTypes = new ToothInfo2ToTeethCache();
			ToothInfo2ToTeethCache shadeGuideCache = new ToothInfo2ToTeethCache();

			foreach (ToothWorkBlock triosToothWorkBlock in this.TriosProject.InnerOrder.RestorationOrder.ToothWorkBlocks)
			{
				foreach (ToothWorkInfo info in triosToothWorkBlock.ToothWorkInfos)
				{
					var toothId = info.ToothIdLocalized;

					if (!string.IsNullOrEmpty(triosToothWorkBlock.ColorDescription))
					{
						shadeGuideCache.AddToothInfoToothPair(triosToothWorkBlock.ColorDescription, toothId);
					}

					// The test uses Material but the stored key is MaterialDescription, so a block
					// with a material is listed under its readable description.
					if (!string.IsNullOrEmpty(triosToothWorkBlock.Material))
					{
						usedMaterials.AddToothInfoToothPair(triosToothWorkBlock.MaterialDescription, toothId);
					}

					if (!string.IsNullOrEmpty(info.WorkTypeId))
					{
						usedReconstructionTypes.AddToothInfoToothPair(info.WorkTypeDescription, toothId);
					}

				}
			}

			FillStringBuilderWithToothInfos(usedMaterials, usedMaterialInfos);
			FillStringBuilderWithToothInfos(usedReconstructionTypes, usedReconstructionInfos);
			FillStringBuilderWithToothInfos(shadeGuideCache, shadeGuideTeeth);

			// A section is appended only if at least one tooth contributed to it.
			if (!usedReconstructionTypes.IsEmpty)
				declarationActions.AppendLine(usedReconstructionInfos.ToString());
			if (!usedMaterials.IsEmpty)
				declarationActions.AppendLine(usedMaterialInfos.ToString());
			if (!shadeGuideCache.IsEmpty)
				declarationActions.AppendLine(shadeGuideTeeth.ToString());

			t.Notes = declarationActions.ToString();
		}

		/// <summary>
		/// // appends <tooth-label>:<info-label> to string builder:
		// translated to e.g.:
		// MatId1: 3Z
		// MatId2: 14 24 
		// MatId3: 35 45
		// will multiple ToothLabels:
		// MatId4: 17|16
		/// </summary>
		/// <param name="toothInfos"></param>
		/// <param name="stringBuilder"></param>
		private void FillStringBuilderWithToothInfos(ToothInfo2ToTeethCache toothInfos, StringBuilder stringBuilder)
		{
			// For each description one line "<Tooth label> <teeth>: <description>" is written,
			// with several teeth joined by "|"; e.g. teeth 14 and 24 give "14|24".
			foreach (string info in toothInfos.GetToothInfos())
			{
				IList<string> teeth = toothInfos.GetTeethForToothInfo(info);
				string s = "";
				if (teeth.Count == 1)
				{
					s = teeth[0];
				}
				else
				{
					foreach (string tooth in teeth)
					{
						s += tooth + "|";
					}
					// Drops the trailing "|" left by the loop.
					s = s.Substring(0, s.Length - 1);
				}

				stringBuilder.AppendLine(
					string.Format("{0} {1}: {2}",
					ConfigBase.Translation["ScanImport01.Notes.Tooth"],	// "Tooth"
					s,													// Nr(s)
					info)												// description
					);
			}
		}

		private ToothWork CreateToothWorkFromWorkDefinition(WorkDefinition wd, int toothID, Practice practice, bool situScanIsPresent, String implantType)
		{
			// Builds a ToothWork carrying the work definition's numeric, numeric-enum, textual and
			// material parameters. With a practice, its custom work definition can override
			// numeric values; implantType and the situ-scan flag can change the textual values.
			ToothWork toothWork = new ToothWork();

			toothWork.WorkTypeString = wd.WorkType.ShortName;
			toothWork.MaterialString = wd.Material.ShortName;

			toothWork.ToothId = "" + toothID;

			CustomWorkDefinition customWorkDefinition = null;
			// Custom work definitions are looked up once per work definition and cached for the
			// converter's lifetime; a null result is cached too.
			if (practice != null)
			{
				if (!cwdCache.ContainsKey(wd))
				{ 
					cwdCache[wd] = DataAccess.DAOFactory.CustomWorkDefinitionDAO.GetCustomWorkDefinition(wd.WorkType.ShortName, wd.Material.ShortName, practice);
				}
				customWorkDefinition = cwdCache[wd];
			}

			foreach (NumericWorkTypeParameter wtp in wd.GetNumericParams(false))
			{
				NumericToothWorkParameter twtp = new NumericToothWorkParameter();
				twtp.ParameterString = wtp.ShortName;

				// Starts from the work type's default.
				double? value = wtp.Value; //default Value

				if (customWorkDefinition != null)
				{
					NumericToothWorkParameter presetValueFromCustomWorkdefinition = CustomWorkDefinition.FindNumericParameter(wtp.ShortName, customWorkDefinition.ParamList);

					if (presetValueFromCustomWorkdefinition != null)
					{
						double customValue = (double)presetValueFromCustomWorkdefinition.Value;
						// A custom value is used only within the parameter's range; e.g. with Min
						// 0, Max 1 a custom 1.5 keeps the default.
						if (wtp.MinValue <= customValue && customValue <= wtp.MaxValue)
						{
							value = customValue;
						}
					}
				}

				twtp.Value = value;
				toothWork.AddItem(twtp);
			}

			foreach (NumericEnumWorkTypeParameter wtp in wd.GetNumericEnumParams(false))
			{
				NumericToothWorkParameter twtp = new NumericToothWorkParameter();
				twtp.ParameterString = wtp.ShortName;
				double? value = wtp.Value == null ? (double?)null : wtp.Value.Value;
				if (customWorkDefinition != null)
				{
					NumericToothWorkParameter presetValueFromCustomWorkdefinition = 
						CustomWorkDefinition.FindNumericParameter(wtp.ShortName, customWorkDefinition.ParamList);

					if (presetValueFromCustomWorkdefinition != null)
					{
						// Enum parameters take a custom value without any range check.
						value = (double)presetValueFromCustomWorkdefinition.Value;
					}
				}

				twtp.Value = value;
				toothWork.AddItem(twtp);
			}

			foreach (TextualWorkTypeParameter wtp in wd.GetTextualParams(false))
			{
				TextualToothWorkParameter twtp = new TextualToothWorkParameter();
				ParamTextValue selectedTextValue = wtp.Value;

				// change to specific implant type if given:
				if (!String.IsNullOrEmpty(implantType) && "ImplantType".Equals(wtp.Parameter.ShortName, StringComparison.InvariantCultureIgnoreCase))
				{
					var implantTextValue = wtp.ParameterList.FirstOrDefault(pv => implantType.Equals(pv.ShortName, StringComparison.InvariantCultureIgnoreCase));
					if (implantTextValue != null)
					{
						selectedTextValue = implantTextValue;
					}
				}
				
				// With a situ scan, SituScan takes its "true" value; if no such value exists the
				// selection becomes null.
				if (situScanIsPresent && "SituScan".Equals(wtp.Parameter.ShortName, StringComparison.InvariantCultureIgnoreCase))
				{
					selectedTextValue = wtp.ParameterList.FirstOrDefault(pv => "true".Equals(pv.ShortName, StringComparison.InvariantCultureIgnoreCase));
				}

				TextParamController textParamController = new TextParamController(_daoFactory, wtp, wd, selectedTextValue);

				// The controller is hosted in an invisible, zero-sized, off-screen window that is
				// shown and closed at once; CurrentValue and DependentParameterValues are read
				// from it only afterwards.
				Window win = new Window();
				win.Content = textParamController;
				win.Visibility = Visibility.Hidden;
				win.ShowInTaskbar = false;
				win.ShowActivated = false;
				win.WindowStyle = WindowStyle.None;
				win.Width = 0.0;
				win.Height = 0.0;
				win.Top = -10000;

				win.Show();
				win.Close();

				TextualToothWorkParameter textualToothWorkParameterWithDependentParams = null;
				
				// Dependent parameters point back to this parent through ParentParameter and are
				// added in the order the controller returns them.
				textualToothWorkParameterWithDependentParams = new TextualToothWorkParameter()
				{
					TextParameter = wtp.Parameter,
					ValueParameter = textParamController.CurrentValue,
				};
				textualToothWorkParameterWithDependentParams.DependentParameterList = new List<TextualDependentToothWorkParameter>();

				foreach(KeyValuePair<string, string> pair in textParamController.DependentParameterValues)
				{
					var key = pair.Key;
					var value = pair.Value;
					var dependent = new TextualDependentToothWorkParameter()
					{
						ParentParameter = textualToothWorkParameterWithDependentParams,
						DependentParameterString = key,
						DependentParamValueString = value,
					};

					textualToothWorkParameterWithDependentParams.AddDependentParameter(dependent);
				}

				toothWork.AddItem(textualToothWorkParameterWithDependentParams);
			}

			// Every material parameter starts at its default value.
			foreach (MaterialParameter mp in wd.Material.MaterialParameters)
			{
				toothWork.MaterialParameterList.Add(
					new ValuedTextualMaterialParameter()
					{
						Parameter = mp,
						ValueParameter = mp.DefaultValue
					}
				);
			}

			return toothWork;
		}

		#endregion

		#region Patient management

		/// <summary>
		/// Reuses a practice patient only when exactly one has the same first and last name,
		/// compared case-insensitively. With no name at all the treatment gets no patient;
		/// otherwise a new, unsaved patient is linked to the practice.
		/// </summary>
		private Patient GetPatient(Practice practice)
		{
			//find if similar patient already exists:
			var firstName = TriosProject.InnerOrder.RestorationOrder.OrderInfo.PatientFirstName;
			var lastName = TriosProject.InnerOrder.RestorationOrder.OrderInfo.PatientLastName;

			if (string.IsNullOrEmpty(firstName) && string.IsNullOrEmpty(lastName))
			{
				return null;
			}

			var sameNamePatient = practice.PatientList.Where(p =>
				string.Equals(p.LastName, lastName, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(p.FirstName, firstName, StringComparison.InvariantCultureIgnoreCase)).ToList();

			if (sameNamePatient.Count == 1)
			{
				return sameNamePatient[0];
			}

			var patient = new Patient { FirstName = firstName, LastName = lastName, Practice = practice };
			return patient;
		}
		#endregion

		#region Practice management

		private string PracticeImportedId
		{
			get
			{
				// Combines the TRIOS_ID prefix, the separator and the order's ClinicId; it ties a
				// practice to the clinic that sent the order.
				return string.Format("{0}{1}{2}", ImportHelper.TRIOS_ID, ImportHelper.InternalOrderIdSeparator, TriosProject.InnerOrder.RestorationOrder.OrderInfo.ClinicId);
			}
		}

		/*	Finds a practice with specified id for specified laboratory.
		 *	if there is more than one practice with this id, and a QueueForPracticeDelegate was set
		 *	it will ask the user to manually select the correct practice from a list of practices with that
		 *	name. If no queue for practice delegate was set, a TriosImportNonUniquePracticeException with
		 *	affected name and exoIds will be thrown.
		 */
		private Practice GetPractice(Laboratory lab, LabModel labModel)
		{
			// The practice is matched by the order's LabOperator name within the given laboratory.
			string practiceName = TriosProject.InnerOrder.RestorationOrder.OrderInfo.LabOperator;
			var practicesWithDedicatedName = GetPracticesWithName(lab, practiceName);
			// Null here means the practice query threw; the error was already shown to the user.
			if (practicesWithDedicatedName == null) //canceled
			{
				return null;
			}

			Practice practice = null;

			// if practice is not found: create new
			if (practicesWithDedicatedName.Count == 0)
			{
				// A missing practice is created, flagged for data completion, bound to this
				// clinic's imported id and stored through labModel; a storing error aborts with
				// TriosImportException.
				practice = new Practice();

				practice.PracticeName = practiceName;
				practice.IsDataCompletionRequired = true;

				practice.AllowedImportedIds = new List<String>() { PracticeImportedId };

				string errorMessage = null;
				labModel.AddPractice(lab, practice, out errorMessage);
				if (!String.IsNullOrEmpty(errorMessage))
				{
					throw new TriosImportException("ErrorStoringPractice" + Environment.NewLine + errorMessage);
				}
				return practice;
			}
			else // practices with that name exist: look for the one with the matching imported id
			{
				
				// Among same-named practices, the one already bound to this clinic's imported id
				// wins.
				var practiceWithDedicatedImportedId = practicesWithDedicatedName.FirstOrDefault(e =>
				{
					return e.AllowedImportedIds != null && e.AllowedImportedIds.Contains(PracticeImportedId);
				});
				if (practiceWithDedicatedImportedId != null)
				{
					return practiceWithDedicatedImportedId;
				}
				else if (_queueForPracticeDelegate != null)
				{
					try
					{
						// if practice is not found: query manually
						practice = _queueForPracticeDelegate(lab, labModel, practiceName);

						// A null from the delegate is returned as is, which Convert reports as
						// Cancelled.
						if (practice == null)
						{
							// user cancelled:
							return null;
						}

						//assume that any practice received via duplicate resolving task is based practice for current import and update List thus:
						if (practice.AllowedImportedIds == null)
						{
							// The chosen practice is bound to this clinic's imported id so later
							// imports from the same clinic find it directly.
							practice.AllowedImportedIds = new List<String>();
						}

						if (!practice.AllowedImportedIds.Contains(PracticeImportedId))
						{
							practice.AllowedImportedIds.Add(PracticeImportedId);
						}

					}
					catch (Exception ex)
					{
						ExoMessageBox.Show(ex.Message);
					}
				}
				else
				{
					// can not get a wrong practice as long as user account data is filled correctly:
					throw new TriosImportNonUniquePracticeException(practiceName, PracticeImportedId);
				}

				// After a delegate exception the message is shown and practice is returned as it
				// stands.
				return practice;
			}
		}

		/// <summary>
		/// Runs the name query in its own NHibernate transaction and always closes the session. On
		/// failure the transaction is rolled back, the message shown and null returned.
		/// </summary>
		private static System.Collections.Generic.IList<Practice> GetPracticesWithName(Laboratory lab, string practiceName)
		{
			// aqcuire session data:
			NHibernate.ISession session = HibernateUtil.Instance.GetSession();
			NHibernate.ITransaction transaction = null;
			System.Collections.Generic.IList<Practice> practiceList = null;
			try
			{
				transaction = session.BeginTransaction();

				practiceList = GetPracticesWithName(lab, practiceName, session);
				transaction.Commit();
			}
			catch (Exception e)
			{
				try
				{
					if (transaction != null)
						transaction.Rollback();
				}
				catch { }
				ExoMessageBox.Show(e.Message);
			}
			finally
			{
				HibernateUtil.Instance.CloseSession();
			}

			return practiceList;
		}

		private static System.Collections.Generic.IList<Practice> GetPracticesWithName(Laboratory lab, string practiceName, NHibernate.ISession session)
		{
			//query laboratory list for similar practice in this session:
			NHibernate.IQuery query = session.CreateQuery("FROM Practice p WHERE p.PracticeName = :practiceName AND p.Id.LaboratoryId = :labId");
			// Name and laboratory id are bound as query parameters, not concatenated into the HQL.
			query.SetString("practiceName", practiceName);
			query.SetInt32("labId", lab.LaboratoryId);

			return query.List<Practice>();
		}
		#endregion

		#region Fields

		/// <summary>
		/// Keyed by work definition; filled lazily by CreateToothWorkFromWorkDefinition.
		/// </summary>
		private Dictionary<Base.WorkParameters.Model.Materials.WorkDefinition, CustomWorkDefinition> cwdCache = new Dictionary<WorkDefinition, CustomWorkDefinition>();
		/// <summary>
		/// Set at the start of Convert, falling back to the ScanImport03 logger;
		/// ExtractTriosArchive and ExtractArchiveEntries rely on it being set.
		/// </summary>
		private log4net.ILog _logger;
		/// <summary>
		/// Created in Convert from the chosen work parameters; every work-type lookup and text
		/// parameter controller uses it.
		/// </summary>
		private Base.WorkParameters.DAO.DAOFactory _daoFactory;

		#endregion
	}
}
