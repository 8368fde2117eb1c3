/*
 * Wraps an ILDRecord and gives callers rooms data that is never null, plus a flag showing whether
 * room acoustics exist.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    using global::BrireTo.SDK.LorvaDex.Interface;
    using Newtonsoft.Json.Linq;
    
    public class RoomsFileData
    {
        private readonly ILDRecord _file;

        public RoomsFileData(ILDRecord file)
        {
            _file = file;
        }
        public JObject GetRoomsData()
        {
            var roomsData = _file?.GetRoomsDataAsJson();
            // A missing record or missing data both give an object whose "Result" is "Failed".
            if (roomsData == null)
            {
                roomsData = new JObject();
                roomsData["Result"] = "Failed";
            }
            return roomsData;
        }

        /// <summary>
        /// With no record this is false.
        /// </summary>
        public bool IsRoomsDataAvailable() => _file?.IsRoomAcousticsAvailable() ?? false;
    }
}
