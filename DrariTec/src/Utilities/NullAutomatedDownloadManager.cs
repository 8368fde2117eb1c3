/*
 * Implements the automated download manager with no effect: downloading and monitoring complete
 * without doing anything, and Pause, Resume and StopMonitoring are empty.
 */
using System;
using System.Threading.Tasks;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace DrariTec.Utilities
{
    public class NullAutomatedDownloadManager
        : IAutomatedDownloadManager
    {
        public async Task DownloadAll(int id, IFileManagerViewModel fileManager)
        {
            // Task.Yield makes the awaiting caller continue asynchronously rather than inline.
            await Task.Yield();
        }

        public void Pause()
        {
        }

        public void Resume()
        {
        }

        public async Task StartMonitoringFiles(IHasFiles hasFiles)
        {
            await Task.Yield();
        }

        public void StopMonitoring(IHasFiles connection)
        {
        }
    }
}
