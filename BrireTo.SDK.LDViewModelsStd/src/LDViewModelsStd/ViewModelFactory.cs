/*
 * Builds the view models a device panel needs. GetMeterViewModelAsync switches on the model's
 * meter type and awaits the async factory of the matching view model class. It then awaits that
 * view model's Initialization task, so the caller gets back an instance whose setup has finished.
 * GetTabViewModelAsync works the same way for tab types, but returns null when a type has no case.
 * TabHeaderItem is a serializable set of properties that describes one tab's header and its
 * connection settings.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd
{
    public static class ViewModelFactory
    {
        #region Public Static Methods

        /// <summary>
        /// Creates and initializes the meter view model matching the model's meter type.
        /// </summary>
        /// <param name="model"></param> 
        /// <param name="commonUtilities"></param>
        /// <param name="container"></param>
        /// <returns></returns>
        public static async Task<IMeterViewModel> GetMeterViewModelAsync(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container)
        {
            // The message is a resource string, read before the check even when the model is
            // valid.
            string message = Resources.GIDS_CannotBeNullOrEmpty;
            // Only the model is checked; commonUtilities and container go to the factories as
            // given.
            if (model is null)
            {
                throw new ArgumentNullException(nameof(model), message);
            }

            IMeterViewModel vm;

            // Several meter types share one view model class: M831 and M831C_Legacy both use
            // LxTMeterViewModel, and the three MCAL types all use CalSirenMeterViewModel.
            switch (model.MeterType)
            {
                case MeterType.M831C:

                    vm = await M831CMeterViewModel.FactoryCreateAsync(model, commonUtilities, container);
                    break;

                case MeterType.M831A:

                    vm = await M831AMeterViewModel.FactoryCreateAsync(model, commonUtilities, container);
                    break;

                case MeterType.M831:
                case MeterType.M831C_Legacy:

                    vm = await LxTMeterViewModel.FactoryCreateAsync(model, commonUtilities, container);
                    break;

                case MeterType.HVM100:

                    vm = await Hvm100MeterViewModel.FactoryCreateAsync(model, commonUtilities, container);
                    break;

                case MeterType.HVM200:

                    vm = await Hvm200MeterViewModel.FactoryCreateAsync(model, commonUtilities, container);
                    break;

                case MeterType.M730:
                case MeterType.M730IS:
                case MeterType.MWD730:

                    // The M730 and Mx21 factories take a narrower model interface, so the model is
                    // converted with as before the call.
                    vm = await M730MeterViewModel.FactoryCreateAsync(model as IM730MeterModel, commonUtilities, container);
                    break;

                case MeterType.M821:
                case MeterType.M721:
                case MeterType.M821SE:
                case MeterType.M721SE:
                case MeterType.Pro616:

                    vm = await Mx21MeterViewModel.FactoryCreateAsync(model as IMx21MeterModel, commonUtilities, container);
                    break;

                case MeterType.MCAL1150:
                case MeterType.MCAL1200:
                case MeterType.MCAL1250:

                    vm = await CalSirenMeterViewModel.FactoryCreateAsync(model, commonUtilities, container);
                    break;

                // A meter type with no case of its own gets the generic NewMeterViewModel rather
                // than an exception.
                default:
                    vm = await NewMeterViewModel.FactoryCreateAsync(model, commonUtilities, container);
                    break;
            }

            // Because Initialization is awaited here, a caller never receives a view model whose
            // async setup is still running, and an exception from that setup surfaces from this
            // method.
            await vm.Initialization;

            return vm;
        }

        /// <summary>
        /// Only the two connection tab types produce a view model; any other type returns null, so
        /// callers must check the result.
        /// </summary>
        public static async Task<ITabViewModel> GetTabViewModelAsync(TabType type, DevicePanelViewModel devicePanelVM)
        {
            ITabViewModel vm = null;

            switch (type)
            {
                case TabType.NewMeterConnection:
                    vm = await CollectionTabViewModel.FactoryCreateAsync(devicePanelVM);
                    break;

                case TabType.NewProjectConnection:
                    vm = await ProjectTabViewModel.FactoryCreateAsync(devicePanelVM);
                    break;

                default:
                    //no-op
                    break;
            }

            return vm;
        }

        #endregion
    }

    /// <summary>
    /// Serializable marks the type for runtime serialization, so every property type it holds has
    /// to be serializable as well.
    /// </summary>
    [Serializable]
    public class TabHeaderItem
    {
        public int TabId { get; set; }
        public TabType TabType { get; set; }
        public ImageId MeterIcon { get; set; }
        public ImageId FilesIcon { get; set; }
        public string HeaderText { get; set; }
        public int ProjectId { get; set; }
        public string Nickname { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// Port is a ushort, so it ranges from 0 to 65535; UseDefaultPort is a separate flag stored
        /// next to it.
        /// </summary>
        public ushort Port { get; set; }
        public bool UseSecure { get; set; }
        public bool UseDefaultPort { get; set; }
        public ConnectionType LastConnectionType { get; set; }
        public bool IsExpanded { get; set; }
    }
}
