/*
 * A single async callback that reports update progress for a meter view model.
 */
using System.Threading.Tasks;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface IUpdateProgress
    {
        Task UpdateProgress(IMeterViewModel vm, UpdateProgressEventArgs e);

    }
}
