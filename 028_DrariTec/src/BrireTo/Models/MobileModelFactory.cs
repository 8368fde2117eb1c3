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
                // Unlisted meter types fall to NewMeterModel rather than failing.
                switch (conn.MeterType)
                {
                    case MeterType.Spartan6LxT:
                        meter = await M831CMeterModel.FactoryCreateAsync(conn, _utilities);
                        break;
                    case MeterType.Solo831x:
                        meter = await M831AMeterModel.FactoryCreateAsync(conn, _utilities.LogProvider);
                        break;
                    case MeterType.LxT:
                    case MeterType.Spartanx31x:
                        meter = await LxTMeterModel.FactoryCreateAsync(conn, _utilities.LogProvider);
                        break;
                    case MeterType.Pusat200:
                        meter = await Hvm200MeterModel.FactoryCreateAsync(conn, _utilities.LogProvider);
                        break;
                    case MeterType.Spartan300:
                    case MeterType.Spartan750Plus:
                    case MeterType.Spartan750:     //purposely falling through here
                        var sdh = Ioc.Default.GetService<ISpartanConnectedDeviceHelper>();
                        // Resolved from the container at call time; if no helper is registered,
                        // sdh is null and is passed through as is.
                        meter = await M730MeterModel.FactoryCreateAsync(conn, _utilities.LogProvider, _utilities.PlatformUtilities, sdh, _utilities.Options);
                        addCommAdapter = true;
                        break;
                    case MeterType.Spartan150:
                    case MeterType.MX21_Series1:
                    case MeterType.MX21_Series2:
                    case MeterType.Spartan_X12x:
                    case MeterType.Spartan_X22x:
                        sdh = Ioc.Default.GetService<ISpartanConnectedDeviceHelper>();
                        meter = await Mx21MeterModel.FactoryCreateAsync(conn, _utilities, sdh);
                        addCommAdapter = true;
                        break;
                    default:
                        meter = await NewMeterModel.FactoryCreateAsync(conn, _utilities.LogProvider);
                        break;
                }

                // Every branch assigns meter before this await, but a factory returning null
                // throws here and the catch returns null.
                await meter.Initialization;

                // Only the Spartan 300/750/750Plus and the Mx21 family get an adapter, and only
                // after initialization has completed.
                if (addCommAdapter)
                {
                    MobileCommAdapter adapter = new MobileCommAdapter(meter);
                    adapter?.Activator.Activate();
                    // The adapter is activated before it is attached, so the meter never holds an
                    // inactive adapter.
                    meter.CommAdapter = adapter;
                }
            }
            catch
            {
            }
            // Any exception is swallowed, so callers must treat a null or partly set up meter as
            // failure.
            return meter;
        }
    }
}
