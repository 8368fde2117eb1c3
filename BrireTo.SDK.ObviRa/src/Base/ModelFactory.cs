/*
 * Builds the meter model for a connection by choosing a concrete model class from the connection's
 * meter type and awaiting that model's initialization. For the 730 and x21 families it then
 * attaches and activates a SpartanCommAdapter. Any exception during creation is caught, and the
 * method returns null. After that, unless the connection's host is local, the caller's host and
 * port are copied onto the model's own connection. The only shared state is the utilities bundle
 * given to the constructor, and each model family's factory receives a different part of it.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.ObviRa.Utilities;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.DependencyInjection;

using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
namespace BrireTo.SDK.ObviRa.Base
{
	public class ModelFactory : IModelFactory
	{
		/// <summary>
		/// Different branches receive different parts of this bundle: the whole object,
		/// LogProvider, PlatformUtilities or Options.
		/// </summary>
		private readonly ICommonUtilities _commonUtilities;
		public ModelFactory(ICommonUtilities commonUtilities)
		{
			this._commonUtilities = commonUtilities;
		}
		public async Task<IMeterModel?> GetMeterModelAsync(ILDConnection conn)
		{
			IMeterModel? model = null;
			// Only the 730 and x21 families set this, so only those models receive
			// a SpartanCommAdapter.
			bool addCommAdapter = false;

			try
			{
				switch (conn.MeterType)
				{
					case MeterType.M831C:
						model = await M831CMeterModel.FactoryCreateAsync(conn, _commonUtilities);
						break;
					case MeterType.M831A:
						model = await M831AMeterModel.FactoryCreateAsync(conn, _commonUtilities.LogProvider);
						break;
					case MeterType.M831:
					case MeterType.M831C_Legacy:
						model = await LxTMeterModel.FactoryCreateAsync(conn, _commonUtilities.LogProvider);
						break;
					case MeterType.HVM100:
						model = await Hvm100MeterModel.FactoryCreateAsync(conn);
						break;
					case MeterType.HVM200:
						model = await Hvm200MeterModel.FactoryCreateAsync(conn, _commonUtilities.LogProvider);
						break;
					case MeterType.M730:
					case MeterType.M730IS:
					case MeterType.MWD730:
						// The connected-device helper comes from the global Ioc.Default container,
						// not from the constructor; the null-forgiving operator passes on whatever
						// it returns.
						var h730List = Ioc.Default.GetService<ISpartanConnectedDeviceHelper>();
						model = await M730MeterModel.FactoryCreateAsync(conn, _commonUtilities.LogProvider, _commonUtilities.PlatformUtilities, h730List!, _commonUtilities.Options);
						addCommAdapter = true;
						break;
					case MeterType.M821:
					case MeterType.M721:
					case MeterType.M821SE:
					case MeterType.M721SE:
					case MeterType.Pro616:
						var mxList = Ioc.Default.GetService<ISpartanConnectedDeviceHelper>();
						model = await Mx21MeterModel.FactoryCreateAsync(conn, _commonUtilities, mxList!);
						addCommAdapter = true;
						break;
					case MeterType.MCAL1150:
					case MeterType.MCAL1200:
					case MeterType.MCAL1250:
						model = await CalSirenMeterModel.FactoryCreateAsync(conn, _commonUtilities.LogProvider);
						break;
					default:
						// Every meter type not listed above falls through to NewMeterModel.
						model = await NewMeterModel.FactoryCreateAsync(conn, _commonUtilities.LogProvider);
						break;
				}

				//wait for the InitializationTask of the model
				await ((IAsyncInitialization?)model)!.Initialization!;

				// This runs only after the model's Initialization task has completed, so the
				// adapter always wraps an initialized model. If the model does not implement
				// IAsyncInitialization, the cast throws. That exception lands in the catch, and
				// the method returns null.
				if (addCommAdapter)
				{
					var adapter = new SpartanCommAdapter(model);
					// Activation happens only when the adapter implements
					// IActivatableReactiveObject; otherwise it is attached without being
					// activated.
					if (adapter is IActivatableReactiveObject activatable)
						activatable.Activator.Activate();
					model!.CommAdapter = adapter;
				}
			}
			catch (Exception ex)
			{
				// Exceptions are not rethrown; a failed creation returns no model.
				ex.ToFullExceptionString();
				// Clearing the model here makes the host check below skip, so a failed creation
				// returns null.
				model = null;
			}

			//reassign the original Host:Port to the model's Connection class
			if (model is not null && !conn.Host.ToLower().Contains(LDConstants.LocalhostName) && (!conn.Host.ToLower().Contains(LDConstants.IPv4Localhost)))
			{
				// The host is lowercased before it is checked against LDConstants.LocalhostName
				// and LDConstants.IPv4Localhost. A host containing either value leaves the model's
				// own TcpHost and TcpPort untouched.
				model.Connection.TcpHost = conn.Host;
				model.Connection.TcpPort = conn.Port;
			}
			
			// The result is null when creation or initialization threw.
			return model;
		}
	}
}
