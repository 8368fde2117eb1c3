/*
 * Declares the queries sent to a meter at an endpoint string: its status, its properties of one
 * PropertyType, its meter type, setting its clock, and disconnecting. Every call takes a secure
 * flag, two of them can measure round-trip time, and RoundTripMilliseconds holds long values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Plain HTTP queries to a meter at host:port.
	/// </summary>
	public interface IDeviceInfoQueryService
	{
		Dictionary<string, long> RoundTripMilliseconds { get; }
		Task Disconnect(string endpoint, bool secure = false);
		Task<JObject> GetMeterStatus(string endpoint, bool secure = false, bool calcRoundTripTime = false);
		Task<JObject> GetProperties(string endpoint, bool secure = false, PropertyType type = PropertyType.System, bool calcRoundTripTime = false);
		Task<MeterType> GetMeterType(string endpoint, bool secure = false);
		Task<JObject> SetMeterTime(string endpoint, bool secure, long milliseconds);
	}
}
