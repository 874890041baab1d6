using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace NordeRia
{
    /// <summary>
    /// Saves what can be saved of the open workflow when the program crashes, as a JSON
    /// RecoveryFile, and lists those files so the next start can offer them back.
    /// </summary>
    public static class PanicSaveUtility
    {
        private static readonly string RecoveryFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordeRia", "Recovery");

        /// <summary>
        /// Writes the workflow's steps to a new recovery file. Nothing is written without a
        /// workflow, and a failure here is only logged, so it never hides the crash being handled.
        /// </summary>
        public static void PanicSave(Library.Workflow workflow, Exception ex)
        {
            try
            {
                if (workflow == null)
                {
                    return;
                }

                // The steps belong to the editor's document, which only its own thread may read;
                // the crash may be reported on another one.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                Func<RecoveryFile> read = () => new RecoveryFile
                {
                    Name = workflow.Name,
                    Steps = workflow.All.Select(step => new RecoveryStep { Key = step.Key, Text = step.Text }).ToList()
                };
                RecoveryFile recovery = dispatcher == null || dispatcher.CheckAccess() ? read() : dispatcher.Invoke(read);

                string path = Write(recovery);
                AppLogger.Logger?.Information("Panic save of '{name}' after {exception} written to {path}", recovery.Name, ex?.GetType().Name, path);
            }
            catch (Exception saveEx)
            {
                AppLogger.Logger?.Error(saveEx, "Panic save failed.");
            }
        }

        /// <summary>
        /// Writes the recovery file under a name holding its time, so the newest one sorts last.
        /// </summary>
        public static string Write(RecoveryFile recovery)
        {
            Directory.CreateDirectory(RecoveryFolder);
            string path = Path.Combine(RecoveryFolder, $"Recovery_{DateTime.Now:yyyyMMdd_HHmmssfff}.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(recovery, Formatting.Indented));
            return path;
        }

        /// <summary>
        /// Paths of the recovery files waiting to be restored or discarded.
        /// </summary>
        public static string[] GetRecoveryFiles()
        {
            return Directory.Exists(RecoveryFolder) ? Directory.GetFiles(RecoveryFolder, "*.json") : new string[0];
        }
    }
}
