/*
 * Runs a console importer that configures settings and a work-type catalogue, starts a folder
 * watcher and turns every arriving order into a printed treatment plus a copied project folder.
 * Main sets everything shared before calling watcher.Start, so the first arrival already sees the
 * settings, the catalogue, the one Laboratory and the one LabModel. Each ProjectArrived event
 * calls Import under a single lock. Import builds a fresh converter per file and calls Convert,
 * then CopyTriosProjectFilesToDentalProject when a treatment came back, then CleanUp.
 */
using DentalConfig;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.Import.Common;

namespace SylaNex.Trios.Example
{
    /// <summary>
    /// Does the host's part, and no more: fills the stand-in host, watches a scan folder through the
    /// plug-in's watcher and imports each order that arrives into a dental project folder.
    /// Usage: &lt;watch folder&gt; &lt;dental projects folder&gt; [direct]
    /// </summary>
    class Program
    {
        /// <summary>
        /// Held for a whole import, so if the watcher raises ProjectArrived for two files at once,
        /// their imports and console output run one after another instead of interleaving.
        /// </summary>
        static readonly object ConsoleLock = new object();

        static int Main(string[] args)
        {
            // Both folders are required; returns exit code 1 without touching settings or starting
            // anything.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <watch folder> <dental projects folder> [direct]");
                return 1;
            }
            // Made absolute here, so relative arguments resolve against the current directory at
            // start-up.
            string watchDir = Path.GetFullPath(args[0]);
            string dentalProjectsDir = Path.GetFullPath(args[1]);
            // Only an exact, case-sensitive third argument "direct" counts: "Direct" or "-direct"
            // falls back to the chunked mode.
            bool direct = args.Length > 2 && args[2] == "direct";

            // settings: the shipped mapping database and matrix template lie in ConfigDir
            Config.ApplicationSettings.ScanImport03ScanDataTransformationMatrix = "ScanImport03-matrix.txt";
            // Only the matrix setting is a bare file name; the mapping database path is resolved
            // now against ConfigDir, so changing ConfigDir later does not move it.
            string mappingDBFileName = Path.Combine(Config.ApplicationSettings.ConfigDir, "ScanImport03-mapping.xml");

            // one laboratory, and the catalogue of work types and materials that the mapping database maps to
            var lab = new Laboratory { LaboratoryId = 1 };
            // Passed to every import, so its Practices list is the one the converter's practice
            // lookup searches for the whole run.
            var labModel = new LabModel();
            var zirconia = NewMaterial("Zirconia", "OxideCeramic");
            var lithiumDisilicate = NewMaterial("LithiumDisilicate", "GlassCeramic");
            var leucite = NewMaterial("Leucite", "GlassCeramic");
            var healthy = NewMaterial("Healthy", "Healthy");
            // Appended to the process-wide default catalogue before the watcher starts; Antagonist
            // and Adjacent entries use the converter's own constants so the names match what it
            // looks up, and they offer only the material of class Healthy.
            WorkParamsInfo.Default.WorkTypes.AddRange(new[]
            {
                NewWorkType("Crown", zirconia, lithiumDisilicate, leucite),
                NewWorkType("Pontic", zirconia, lithiumDisilicate),
                NewWorkType(Trios2DentalProjectConverter.ANTAGONIST_WORK_TYPE, healthy),
                NewWorkType(Trios2DentalProjectConverter.ADJACENT_WORK_TYPE, healthy),
            });

            // direct=true gives ImportDocumentationFiles, otherwise
            // ImportDocumentationFilesInChunks; the same flag also controls the archive copy.
            var mode = direct ? ScanImport03ImportMode.ImportDocumentationFiles : ScanImport03ImportMode.ImportDocumentationFilesInChunks;
            var watcher = TriosSystemWatcherFactory.Instance.GetTriosSystemWatcher(watchDir, mode);
            watcher.ProjectArrived += (sender, e) =>
            {
                lock (ConsoleLock)
                {
                    Import(e.ProjectFileName, mappingDBFileName, lab, labModel, dentalProjectsDir, direct);
                }
            };
            watcher.Start();
            // The path is lower-cased for display only; the watcher was given it unchanged.
            Console.WriteLine("Watching {0} ({1}); press Enter to stop.", watchDir.ToLowerInvariant(), mode);
            // Blocks the main thread; ReadLine also returns at end of input, which stops the
            // watcher as well.
            Console.ReadLine();
            watcher.Stop();
            return 0;
        }

        static void Import(string projectFileName, string mappingDBFileName, Laboratory lab, LabModel labModel, string dentalProjectsDir, bool direct)
        {
            Console.WriteLine();
            Console.WriteLine("Arrived: {0}", projectFileName);
            var converter = new Trios2DentalProjectConverter(projectFileName, mappingDBFileName,
                (laboratory, name) => labModel.Practices.Where(p => p.Laboratory == laboratory && p.PracticeName == name).ToList(), false);
            converter.ScanImport03CopyTriosProjectArchiveToDentalprojectDirectory = direct;

            // Convert takes these by ref, so they need values; if Convert throws before setting
            // them, None and null are what get printed.
            ImportStatus status = ImportStatus.None;
            string warnings = null;
            Treatment treatment = null;
            try
            {
                // Only TriosImportException is caught; any other exception leaves Import at this
                // call.
                treatment = converter.Convert(labModel, lab, ref status, ref warnings, null);
            }
            catch (TriosImportException e)
            {
                Console.WriteLine("Import failed: {0} {1}", e.GetType().Name, e.Message);
            }
            Console.WriteLine("Status: {0}", status);
            if (!string.IsNullOrWhiteSpace(warnings))
            {
                Console.WriteLine("Warnings:");
                Console.WriteLine(warnings.TrimEnd());
            }

            // Without a treatment nothing is printed or copied, but CleanUp at the end still runs.
            if (treatment != null)
            {
                Console.WriteLine("Order: {0}", treatment.ImportedOrderId);
                Console.WriteLine("Practice: {0} (id {1}, import ids {2})", treatment.Practice.PracticeName, treatment.Practice.Id.PracticeId, string.Join(", ", treatment.Practice.AllowedImportedIds));
                // Patient may be null; then both names print as empty text.
                Console.WriteLine("Patient: {0} {1}", treatment.Patient?.FirstName, treatment.Patient?.LastName);
                // DueDate is nullable; a null date prints as an empty string.
                Console.WriteLine("Due date: {0:yyyy-MM-dd}", treatment.DueDate);
                Console.WriteLine("Teeth:");
                foreach (ToothWork toothWork in treatment.ToothList)
                {
                    Console.WriteLine("  {0} {1} / {2}{3}", toothWork.ToothId, toothWork.WorkTypeString, toothWork.MaterialString, toothWork.MesialConnector ? " (mesial connector)" : "");
                }
                Console.WriteLine("Notes:");
                Console.WriteLine(treatment.Notes.TrimEnd());

                // Example: project id "A1" gives <projects>/A1/A1.dentalproject; CreateDirectory
                // does nothing if the folder exists.
                string dentalProjectDir = Path.Combine(dentalProjectsDir, converter.TriosProjectId);
                Directory.CreateDirectory(dentalProjectDir);
                converter.CopyTriosProjectFilesToDentalProject(Path.Combine(dentalProjectDir, converter.TriosProjectId + ".dentalproject"), out string error, out _);
                Console.WriteLine("Copied into {0}:", dentalProjectDir);
                // Lists everything below the folder, including files left by earlier imports of
                // the same id, sorted by ordinal-free default string order so repeated runs print
                // alike.
                foreach (string file in Directory.GetFiles(dentalProjectDir, "*", SearchOption.AllDirectories).Order())
                {
                    Console.WriteLine("  {0}", Path.GetRelativePath(dentalProjectDir, file));
                }
                // Copy errors come after the listing, so what was copied before an error still
                // shows.
                if (!string.IsNullOrEmpty(error))
                {
                    Console.WriteLine("Copy errors:");
                    Console.WriteLine(error.TrimEnd());
                }
            }
            converter.CleanUp();
        }

        static Material NewMaterial(string shortName, string materialClass)
        {
            // One name fills all three name fields, and each material belongs to exactly one
            // class.
            return new Material { ShortName = shortName, DisplayName = shortName, FullName = shortName, MaterialClasses = { materialClass } };
        }

        static WorkType NewWorkType(string shortName, params Material[] materials)
        {
            // Builds one WorkDefinition per given material, in argument order, each pointing back
            // to this work type; for example Crown gets three definitions, and Pontic gets two.
            var workType = new WorkType { ShortName = shortName, WorkName = shortName };
            foreach (var material in materials)
            {
                workType.UsedMaterials.Add(new WorkDefinition { WorkType = workType, Material = material });
            }
            return workType;
        }
    }
}
