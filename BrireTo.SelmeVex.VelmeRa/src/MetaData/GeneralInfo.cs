/*
 * Free-text general details for a record (user, location, job description and note), each null
 * until set.
 */
using BrireTo.SelmeVex.VelmeRa.Interface;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class GeneralInfo : IGeneralInfo
    {
        public string User { get; set; }
        public string Location { get; set; }
        public string JobDescription { get; set; }
        public string Note { get; set; }
    }
}
