/*
 * Scheduled FluentScheduler job that moves the contents of the data file into a sibling backup
 * file at most once a day. Each run reads the paths and the last-backup time from
 * Setting.Instance. It appends the data to the backup and then truncates the data file, so each
 * record is copied only once. Start and Stop toggle a flag under the same lock as Execute, so a
 * stopped task skips any later runs.
 */
using FluentScheduler;
using SpermAnalyzerApp.Models;
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace SpermAnalyzerApp.Tasks
{
    public class DataBackupTask : ITask
    {
        /// <summary>
        /// Serialises Execute with Start and Stop, so a run never overlaps another run or a change
        /// to the shutdown flag.
        /// </summary>
        private readonly object _lock = new object();
        private bool isShuttingDown;
        private string dataFilePath;
        private string backupFilePath;
        private DateTime lastBackupAt;
        public void Execute()
        {
            lock (_lock)
            {
                if (isShuttingDown)
                {
                    return;
                }

                dataFilePath = Setting.Instance.DataPath;
                // For example, C:\data\cases.csv gives C:\data\Backup_cases.csv in the same
                // folder.
                backupFilePath = Path.Combine(Path.GetDirectoryName(dataFilePath), "Backup_" + Path.GetFileName(dataFilePath));
                lastBackupAt = Setting.Instance.DataLastBackupAt;

                // Only run once a day
                if (DateTime.Now < lastBackupAt.AddDays(1))
                {
                    // The timestamp is only refreshed after a completed copy, so days with a
                    // missing or empty data file are retried on the next run.
                    return;
                }

                if (!File.Exists(dataFilePath))  // No data file
                {
                    return;
                }

                // Append mode creates the backup file when it is absent, which is how the first
                // run gets a zero-length backup and keeps the header line.
                using (FileStream fsBackup = new FileStream(backupFilePath, FileMode.Append, FileAccess.Write, FileShare.None))
                using (FileStream fsData = new FileStream(dataFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                using (StreamReader srData = new StreamReader(fsData, Encoding.UTF8))
                {
                    if (fsData.Length <= 0)  // An empty data file
                    {
                        return;
                    }

                    if (fsBackup.Length > 0)  // Append content, skip the first formatting line 
                    {
                        // Only the first line is dropped, on the assumption that it is the header
                        // already present in the backup.
                        srData.ReadLine();
                    }
                    // Read and written as UTF-8, the data file's encoding.
                    byte[] dataByte = Encoding.UTF8.GetBytes(srData.ReadToEnd());
                    fsBackup.Write(dataByte, 0, dataByte.Length);

                    // Data file must be empty after backup to avoid repeated data backup
                    fsData.SetLength(0);                   
                }

                // Saving the time here, after the streams are closed, marks this day as done; a
                // thrown exception above leaves it unchanged.
                Setting.Instance.DataLastBackupAt = DateTime.Now;
                Setting.Instance.Save();
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                // Clears the flag set by Stop so later Execute calls do their work again.
                isShuttingDown = false;
            }
        }
        public void Stop()
        {
            lock (_lock)
            {
                isShuttingDown = true;
            }
        }
    }    
}
