/*
 * Four floats, 16 bytes, filling EventRecord_t from offset 108.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EventWeatherInfo_t : ISupportByteArrayConversion
{
    public float lmax_wind_speed;
    public float lmax_wind_dir;
    public float max_wind_speed;
    public float max_wind_dir;
}
