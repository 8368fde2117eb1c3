/*
 * Holds a calibration-due report: an end date plus a tree of customers, each with locations, each
 * with the audiometers due there. Customer, Location and Audiometer are built from JSON objects
 * through their static FromJSON methods. The caller builds the children first and passes them in
 * as dictionaries, whose values are copied into the ObservableCollections in the dictionary's
 * enumeration order. Audiometer resolves its model name through a caller-supplied map keyed by
 * model id. Location also turns its contact and audiometers into a mailto link.
 */
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BrireTo.SelmeVex.G4.Models
{
    public class CalDueReport
    {
        public DateTime End { get; set; }
        public string EndString
        {
            get
            {
                // The title is a resource format string with End's short date in the current
                // culture's format placed into it.
                return String.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_AudCalDueReportTitle, End.ToShortDateString());
            }
        }

        public ObservableCollection<Customer> Customers { get; set; } = new ObservableCollection<Customer>();
    }

    public class Customer
    {
        /// <summary>
        /// Only Name is read from the JSON; the locations must already be built by the caller.
        /// </summary>
        public static Customer FromJSON( JObject custJson, IDictionary<string, Location> locations = null)
        {
            string name = (string)custJson["Name"];
            return new Customer( name, locations);
        }

        public Customer( string name, IDictionary<string, Location> locations )
        {
            CustomerName = name;
            // A null dictionary gives an empty collection, so Locations is not null right after
            // construction.
            Locations = locations != null ? new ObservableCollection<Location>(locations.Values) : new ObservableCollection<Location>();
        }

        public string CustomerName { get; set; }
        public ObservableCollection<Location> Locations { get; set; }
    }

    public class Location
    {
        public static Location FromJSON( JObject locJson, IDictionary<string, Audiometer> audiometers = null)
        {
            string name = (string)locJson["Name"];

            // Missing JSON properties format as empty text, so a location with no address fields
            // gives " ,  ".
            string address = String.Format("{0} {1}, {2} {3}",
                locJson["Address1"], locJson["City"], locJson["State"], locJson["PostalCode"]);

            var contact = new ContactInfo(
                (string)locJson["ContactName"],
                (string)locJson["ContactPhone"],
                (string)locJson["ContactEmail"]);

            return new Location( name, address, contact, audiometers );
        }
        
        public Location(string name, string address, ContactInfo contact, IDictionary<string,Audiometer> audiometers = null)
        {
            LocationName = name;
            // After trimming, a value of one character or fewer becomes empty. For example, the
            // all-missing " ,  " trims to "," (length 1), so Address becomes "".
            Address = address.Trim().Length > 1 ? address : "";
            Contact = contact;
            Audiometers = audiometers != null ? new ObservableCollection<Audiometer>(audiometers.Values) : new ObservableCollection<Audiometer>();
        }

        public string EmailBody
        {
            get
            {
                // Each audiometer gives one line, such as "Model SN-123 Due By <date>", and the
                // lines are joined with "\n".
                var audList = String.Join("\n", Audiometers.Select( a => String.Format("{0} SN-{1} Due By {2}", a.Model, a.SerialNumber, a.CalDueDate )));
                // The fixed subject and greeting text is already percent-encoded (%20 space, %2C
                // comma, %0A newline, %3A colon). Contact must be non-null or this getter throws.
                return "mailto:" + Contact.Email + "?subject=" + "Calibrating%20Your%20Audiometers"
                    + "&body=" + Contact.FullName + "%2C%0A%0A" + "The%20follow%20are%20due%20for%20calibration%3A%0A" + audList;
            }
        }

        public string LocationName { get; set; }
        public ContactInfo Contact { get; set; }
        public string Address { get; set; }

        public ObservableCollection<Audiometer> Audiometers { get; set; }
    }

    public class Audiometer
    {
        public static Audiometer FromJSON( JObject audJson, Dictionary<string,JObject> modelMap )
        {
            // ModelId selects the model's JSON object in modelMap, and its Name becomes Model; an
            // id absent from the map makes the Dictionary indexer throw KeyNotFoundException.
            var model = (string)modelMap[ (string)audJson["ModelId"] ]["Name"];
            var serial = (string)audJson["SerialNumber"];
            // CalDueDate is read as a whole number of seconds and converted by the constructor.
            var calDue = (int)audJson["CalDueDate"];
            return new Audiometer( model, serial, calDue );
        }

        public Audiometer( string model, string serialNumber, int calDueDate ) {
            Model = model;
            SerialNumber = serialNumber;
            // The due date is that many seconds after SlmConstants.Epoch, e.g. 86400 gives the day
            // after the epoch.
            CalDueDate = SlmConstants.Epoch.AddSeconds(calDueDate);
        }

        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public DateTime CalDueDate { get; set; }
    }

    public class ContactInfo
    {
        public ContactInfo( string name, string phone, string email)
        {
            FullName = name;
            Phone = phone;
            Email = email;
        }

        public string FullName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }
}
