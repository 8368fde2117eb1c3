using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy
{
}
