/*
 * Describes a port for display: ToString gives "<name>" for a TAPI port and "COM3 <name>"-style
 * text, with the id, otherwise.
 */
using System;

namespace BrireTo.SelmeVex.G4.Core
{
    public class PortInfo
    {
        public int Id { get; set; }

        public String Name { get; set; }

        private bool IsTapi { get; set; }

        public PortInfo(int id, string name, bool isTapi)
        {
            this.Id = id;
            this.Name = name;
            this.IsTapi = isTapi;
        }

        public override String ToString()
        {
            if (IsTapi)
            {
                return String.Format("<{0}>", this.Name);
            }

            return String.Format("COM{0} <{1}>", this.Id, this.Name);
        }
    }
}
