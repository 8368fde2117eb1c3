/*
 * Pairs a display name with an integer identifier, both settable after construction.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    /// <summary>Information for combo</summary>
    public class ComboInfo
    {
        /// <summary>Name</summary>
        public string Name { get; set; }
        /// <summary>ID</summary>
        public int Id { get; set; }


        /// <summary>Constructor</summary>
        public ComboInfo(string name, int id)
        {
            Name = name;
            Id = id;
        }

        /// <summary>To string</summary>
        public override string ToString()
        {
            // Only Name is returned, so any list showing these objects as text hides Id.
            return Name;
        }
    }
}
