/*
 * Controls automatic file downloads: a one-off download for a meter id, starting and stopping file
 * monitoring for each IHasFiles, and a global pause and resume.
 */
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
public interface IAutomatedDownloadManager
{

        Task DownloadAll(int id, IFileManagerViewModel fileManager);
        Task StartMonitoringFiles(IHasFiles hasFiles);

        void StopMonitoring(IHasFiles connection);

        void Pause();
        void Resume();

    }
}
