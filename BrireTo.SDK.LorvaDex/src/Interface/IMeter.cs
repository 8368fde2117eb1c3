/*
 * A meter with type, serial number and model key; both GetJSON forms take a command and key, one
 * also a body, returning a bool with the JSON in an out parameter.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IMeter
{
	MeterType MeterType { get; set; }
	string SerialNumber { get; set; }
	string DevicePanelParent { get; set; }
	string HldVersion { get; set; }
	string ModelKey { get; }

	bool GetJSON(string command, string key, out JObject jsonObject);
	bool GetJSON(string command, byte[] body, string key, out JObject jsonObject);
}
