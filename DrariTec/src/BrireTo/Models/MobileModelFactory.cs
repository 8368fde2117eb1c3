/*
 * Builds the meter model that matches a connection's meter type, waits for its initialization, and
 * attaches a communication adapter for some types. GetMeterModelAsync picks a per-type async
 * factory. It passes either the whole utilities object or only the pieces that factory takes. For
 * the 730 and x21 families it also pulls the connected-device helper from the default Ioc
 * container. Callers must check for null rather than catch exceptions.
 */
using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ObviRa.Models;
using DrariTec.Utilities;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace BrireTo.Models
{
    public class MobileModelFactory : IModelFactory
    {
        /// <summary>
        /// Supplies the log provider, platform utilities and options that are handed to the meter
        /// factories.
        /// </summary>
        private readonly ICommonUtilities _utilities;

        public MobileModelFactory(ICommonUtilities utilities)
        {
            _utilities = utilities;
        }

        public async Task<IMeterModel> GetMeterModelAsync(ILDConnection conn)
        {
            IMeterModel meter = null;
            try
            {
                bool addCommAdapter = false;
                // Any meter type without its own case falls to the default NewMeterModel factory.
                switch (conn.MeterType)
                {
                    case MeterType.M831C:
                        meter = await M831CMeterModel.FactoryCreateAsync(conn, _utilities);
                        break;
                    case MeterType.M831A:
                        meter = await M831AMeterModel.FactoryCreateAsync(conn, _utilities.LogProvider);
                        break;
                    case MeterType.LxT:
                    case MeterType.M831:
                        meter = await LxTMeterModel.FactoryCreateAsync(conn, _utilities.LogProvider);
                        break;
                    case MeterType.HVM200:
                        meter = await Hvm200MeterModel.FactoryCreateAsync(conn, _utilities.LogProvider);
                        break;
                    case MeterType.M730:
                    case MeterType.M730IS:
                    case MeterType.MWD730:     //purposely falling through here
                        // GetService yields null when no helper is registered, and that value is
                        // passed to the factory unchanged.
                        var sdh = Ioc.Default.GetService<ISpartanConnectedDeviceHelper>();
                        meter = await M730MeterModel.FactoryCreateAsync(conn, _utilities.LogProvider, _utilities.PlatformUtilities, sdh, _utilities.Options);
                        addCommAdapter = true;
                        break;
                    case MeterType.M821:
                    case MeterType.M721:
                    case MeterType.M821SE:
                    case MeterType.M721SE:
                    case MeterType.Pro616:
                        // Switch sections share one scope, so the sdh declared in the 730 case is
                        // only reassigned here.
                        sdh = Ioc.Default.GetService<ISpartanConnectedDeviceHelper>();
                        meter = await Mx21MeterModel.FactoryCreateAsync(conn, _utilities, sdh);
                        addCommAdapter = true;
                        break;
                    default:
                        meter = await NewMeterModel.FactoryCreateAsync(conn, _utilities.LogProvider);
                        break;
                }

                // A meter whose initialization task faults throws here and is discarded by the
                // catch below.
                await meter.Initialization;

                // Only the 730 family (730, 730IS, WD-730) and the x21 family get an adapter, and only
                // after initialization has completed.
                if (addCommAdapter)
                {
                    MobileCommAdapter adapter = new MobileCommAdapter(meter);
                    adapter?.Activator.Activate();
                    meter.CommAdapter = adapter;
                }
            }
            catch
            {
                // This also drops a meter that was built but failed during initialization or
                // adapter setup.
                meter = null;
            }
            // Any exception is swallowed; a failed creation returns no meter.
            return meter;
        }
    }
}
