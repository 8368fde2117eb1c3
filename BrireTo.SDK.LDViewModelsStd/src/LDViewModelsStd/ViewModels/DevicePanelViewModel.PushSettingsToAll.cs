/*
 * Copies one meter's settings onto each other connected meter view model of type T that shows the
 * push-settings group. Each target gets a callback that copies the source's BiasAll and is invoked
 * after its upload.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class DevicePanelViewModel
    {
        private async Task PushSettingsToAll<T, M>(T meter)
            where T : ISpartanMeterViewModel<M>
            where M : class, ISpartanMeterModel
        {
            var spartanMeterVMs = ViewModelDictionary
                .Values
                .Where(vm => vm is T)
                .Cast<T>()
                .Where(m => m.IsPushSettingsGroupVisible && !ReferenceEquals(m, meter) && m.ConnectionObj != null);

            foreach (var otherVM in spartanMeterVMs)
            {
                otherVM.Propogate = () =>
                {
                    otherVM.BiasAll = meter.BiasAll;
                };

                // Push settings to all spartan and xcv series meters
                otherVM.ModelSettings = meter.Model.Settings.Copy();

                // Uploads run one after another, so an exception here stops the loop and leaves
                // later meters unchanged.
                await SettingsMigrationHelper.UploadSettingsOverAsync(otherVM);

                otherVM.Propogate?.Invoke();
            }
        }
    }
}
