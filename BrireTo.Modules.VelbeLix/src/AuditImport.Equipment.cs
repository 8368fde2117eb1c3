/*
 * Finds or creates the equipment, manufacturer, model and coupler records that a legacy audit
 * import needs, all in the AudCalContext passed in. Each Add method looks for a match first among
 * entities the context already tracks, then in the database, and creates a record only when both
 * come up empty. Equipment methods resolve the model first and resolve the manufacturer only when
 * a new record is made. AddMastoid also pulls in its calibration microphone and, through
 * AddMastoidCouplerResponse, the couplers and their response links. Nothing here saves, so every
 * new record stays pending in the context until the caller saves it.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using System.Data.OleDb;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using BrireTo.Modules.VelbeLix.DataAccess;
using BrireTo.SDK.LorvaDex.Core;
using Mehdime.Entity;

namespace BrireTo.Modules.VelbeLix;

public partial class AuditImport : IDisposable
{
    /// <summary>
    /// Returns the manufacturer matching name, creating it when there is none. Before the lookup,
    /// known aliases are rewritten to one canonical name so they all share a single record. The
    /// lookup ignores case and surrounding spaces, so " Acme " and "acme" resolve to the same row.
    /// </summary>
    private Manufacturer AddManufacturer(AudCalContext db, string name)
    {
        Manufacturer result = null;
        // The tests run in order and the first match wins. A null, empty or all-blank name becomes
        // one shared placeholder record. The alias tests ignore case. The last test is a substring
        // check on the uppercased name, so any longer name that merely contains those three
        // letters is folded as well.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Unknown Manufacturer";
        }
        else if (name.ToLower().Contains("larson") && name.ToLower().Contains("davis"))
        {
            name = "BrireTo";
        }
        else if (name.ToUpper().Trim() == "LD")
        {
            name = "BrireTo";
        }
        else if (name.ToUpper().Trim().Contains("PCB"))
        {
            name = "BrireTo";
        }


        // Local holds entities already tracked by this context, including ones added but not yet
        // saved, which a database query does not return. Without the Local check, two import rows
        // naming the same new manufacturer before a save would create two records. The database
        // query runs only when Local has no match.
        var mfg = (db.Manufacturers.Local.FirstOrDefault(x => x.Name.Trim().ToLower() == name.Trim().ToLower())
                   ?? db.Manufacturers.FirstOrDefault(x => x.Name.Trim().ToLower() == name.Trim().ToLower()));
        result = mfg;

        // The stored name is trimmed. CreatedOn and LastModified share one timestamp, so a new
        // record starts with both equal.
        if (result == null)
        {
            long unixTS = GetUnixTimestamp();
            result = new Manufacturer()
            {
                Id = GetNewId(KeyToken),
                Name = name.Trim(),
                RecordStatus = (int)RecordStatus.Active,
                CreatedOn = unixTS,
                LastModified = unixTS
            };
            // Once added, the record is in Local, so later calls on the same context find it
            // instead of creating a duplicate.
            db.Manufacturers.Add(result);
        }

        return result;
    }

    /// <summary>
    /// Returns the model with this name and equipment type, creating it if missing. The type is
    /// part of the key, so the same name under Meter and Preamp gives two separate models. Name
    /// matching ignores case and surrounding spaces, as in AddManufacturer.
    /// </summary>
    private Model AddModel(AudCalContext db, string model, EquipmentType type)
    {
        Model result = null;
        if (string.IsNullOrWhiteSpace(model))
        {
            // A blank model becomes a per-type placeholder, for example "Unknown Preamp Model" for
            // EquipmentType.Preamp, so unnamed models of different types stay apart.
            model = $"Unknown {Enum.GetName(typeof(EquipmentType), type)} Model";
        }


        var mdl = (db.Models.Local.FirstOrDefault(x => (x.Name.Trim().ToLower() == model.Trim().ToLower()) && x.EquipmentType == (int)type)
                   ?? db.Models.FirstOrDefault(x => (x.Name.Trim().ToLower() == model.Trim().ToLower()) && x.EquipmentType == (int)type));
        result = mdl;

        if (result == null)
        {
            long unixTS = GetUnixTimestamp();
            result = new Model()
            {
                Id = GetNewId(KeyToken),
                Name = model.Trim(),
                EquipmentType = (int)type,
                RecordStatus = (int)RecordStatus.Active,
                CreatedOn = unixTS,
                LastModified = unixTS
            };
            db.Models.Add(result);
        }

        return result;
    }

    /// <summary>
    /// Equipment is keyed on model id plus the serial number exactly as given, which is
    /// case-sensitive and untrimmed, unlike the name lookups. The manufacturer is resolved only
    /// when a new meter is created, so an existing meter keeps the manufacturer it already has.
    /// </summary>
    private Meter AddMeter(AudCalContext db, SlmInfo item)
    {
        Meter result = null;
        var mdl = AddModel(db, item.Model, EquipmentType.Meter);

        var meter = (db.Meters.Local.FirstOrDefault(x => x.ModelId == mdl.Id
                                                         && x.SerialNumber == item.SerialNumber)
                     ?? db.Meters.FirstOrDefault(x => x.ModelId == mdl.Id
                                                      && x.SerialNumber == item.SerialNumber));
        result = meter;

        if (result == null)
        {
            // The fallback is written back into item, so the caller's object is changed.
            if (string.IsNullOrWhiteSpace(item.Manufacturer))
            {
                item.Manufacturer = "Unknown Meter Manufacturer";
            }

            var mfg = AddManufacturer(db, item.Manufacturer);

            long unixTS = GetUnixTimestamp();
            // A blank serial is stored as "Unknown". Status becomes UnderBench when the model name
            // contains "824" as a case-sensitive substring, and Active otherwise.
            result = new Meter()
            {
                Id = GetNewId(KeyToken),
                Model = mdl,
                ModelId = mdl.Id,
                Description = $"Added by Legacy Import",
                SerialNumber = (string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown" : item.SerialNumber),
                CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                RecordStatus = (mdl.Name.Contains("824")) ? (int)RecordStatus.UnderBench : (int)RecordStatus.Active,
                Manufacturer = mfg,
                ManufacturerId = mfg.Id,
                CreatedOn = unixTS,
                LastModified = unixTS
            };

            db.Meters.Add(result);
        }

        return result;
    }

    /// <summary>
    /// Follows the same find-or-create steps as AddMeter, keyed on model and serial, but a new
    /// preamp is always Active.
    /// </summary>
    private Preamp AddPreamp(AudCalContext db, PreampInfo item)
    {
        Preamp result = null;
        var mdl = AddModel(db, item.Model, EquipmentType.Preamp);

        var addedItem = (db.Preamps.Local.FirstOrDefault(x => x.ModelId == mdl.Id
                                                              && x.SerialNumber == item.SerialNumber)
                         ?? db.Preamps.FirstOrDefault(x => x.ModelId == mdl.Id
                                                           && x.SerialNumber == item.SerialNumber));
        result = addedItem;

        if (result == null)
        {
            if (string.IsNullOrWhiteSpace(item.Manufacturer))
            {
                item.Manufacturer = "Unknown Preamp Manufacturer";
            }

            var mfg = AddManufacturer(db, item.Manufacturer);

            long unixTS = GetUnixTimestamp();
            result = new Preamp()
            {
                Id = GetNewId(KeyToken),
                Model = mdl,
                ModelId = mdl.Id,
                Description = $"Added by Legacy Import",
                SerialNumber = (string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown" : item.SerialNumber),
                CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                RecordStatus = (int)RecordStatus.Active,
                Manufacturer = mfg,
                ManufacturerId = mfg.Id,
                CreatedOn = unixTS,
                LastModified = unixTS
            };

            db.Preamps.Add(result);
        }

        return result;
    }

    /// <summary>
    /// Follows the same steps as AddMeter. A new calibrator also takes its calibration frequency
    /// and level from item.
    /// </summary>
    private Calibrator AddCalibrator(AudCalContext db, CalibratorInfo item)
    {
        Calibrator result = null;
        var mdl = AddModel(db, item.Model, EquipmentType.Calibrator);

        var addedItem = (db.Calibrators.Local.FirstOrDefault(x => x.ModelId == mdl.Id
                                                                  && x.SerialNumber == item.SerialNumber)
                         ?? db.Calibrators.FirstOrDefault(x => x.ModelId == mdl.Id
                                                               && x.SerialNumber == item.SerialNumber));
        result = addedItem;

        if (result == null)
        {
            if (string.IsNullOrWhiteSpace(item.Manufacturer))
            {
                item.Manufacturer = "Unknown Calibrator Manufacturer";
            }

            var mfg = AddManufacturer(db, item.Manufacturer);

            long unixTS = GetUnixTimestamp();
            result = new Calibrator()
            {
                Id = GetNewId(KeyToken),
                Manufacturer = mfg,
                ManufacturerId = mfg.Id,
                Model = mdl,
                ModelId = mdl.Id,
                Description = $"Added by Legacy Import",
                SerialNumber = (string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown" : item.SerialNumber),
                CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                CalFrequency = item.Frequency,
                CalLevel = item.Level,
                RecordStatus = (int)RecordStatus.Active,
                CreatedOn = unixTS,
                LastModified = unixTS
            };

            db.Calibrators.Add(result);
        }

        return result;
    }

    /// <summary>
    /// Follows the same steps as AddMeter. Sensitivity is copied, and both correction arrays are
    /// stored after conversion by TaldeFen.ToByteArray. AddMastoid also calls this method for a
    /// mastoid's calibration microphone.
    /// </summary>
    private Microphone AddMicrophone(AudCalContext db, MicrophoneInfo item)
    {
        Microphone result = null;
        var mdl = AddModel(db, item.Model, EquipmentType.Microphone);

        var addedItem = (db.Microphones.Local.FirstOrDefault(x => x.ModelId == mdl.Id
                                                                  && x.SerialNumber == item.SerialNumber)
                         ?? db.Microphones.FirstOrDefault(x => x.ModelId == mdl.Id
                                                               && x.SerialNumber == item.SerialNumber));
        result = addedItem;

        if (result == null)
        {
            if (string.IsNullOrWhiteSpace(item.Manufacturer))
            {
                item.Manufacturer = "Unknown Microphone Manufacturer";
            }

            var mfg = AddManufacturer(db, item.Manufacturer);

            long unixTS = GetUnixTimestamp();
            result = new Microphone()
            {
                Id = GetNewId(KeyToken),
                Manufacturer = mfg,
                ManufacturerId = mfg.Id,
                Model = mdl,
                ModelId = mdl.Id,
                Description = $"Added by Legacy Import",
                SerialNumber = (string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown" : item.SerialNumber),
                CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                Sensitivity = item.Sensitivity,
                ResponseCorrection = TaldeFen.ToByteArray(item.Response),
                GridCorrection = TaldeFen.ToByteArray(item.GridCorrection),
                RecordStatus = (int)RecordStatus.Active,
                CreatedOn = unixTS,
                LastModified = unixTS
            };

            db.Microphones.Add(result);
        }

        return result;
    }

    /// <summary>
    /// Creates the mastoid, then links an optional calibration microphone and the coupler
    /// responses. All of this runs only on creation: an existing mastoid is returned without its
    /// microphone or responses being touched.
    /// </summary>
    private Mastoid AddMastoid(AudCalContext db, MastoidInfo item)
    {
        Mastoid result = null;
        var mdl = AddModel(db, item.Model, EquipmentType.Mastoid);

        var addedItem = (db.Mastoids.Local.FirstOrDefault(x => x.ModelId == mdl.Id
                                                               && x.SerialNumber == item.SerialNumber)
                         ?? db.Mastoids.FirstOrDefault(x => x.ModelId == mdl.Id
                                                            && x.SerialNumber == item.SerialNumber));
        result = addedItem;

        if (result == null)
        {
            if (string.IsNullOrWhiteSpace(item.Manufacturer))
            {
                item.Manufacturer = "Unknown Mastoid Manufacturer";
            }

            var mfg = AddManufacturer(db, item.Manufacturer);

            long unixTS = GetUnixTimestamp();
            result = new Mastoid()
            {
                Id = GetNewId(KeyToken),
                Manufacturer = mfg,
                ManufacturerId = mfg.Id,
                Model = mdl,
                ModelId = mdl.Id,
                Description = $"Added by Legacy Import",
                SerialNumber = (string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown" : item.SerialNumber),
                Sensitivity = item.Sensitivity,
                CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                RecordStatus = (int)RecordStatus.Active,
                CreatedOn = unixTS,
                LastModified = unixTS
            };

            // The microphone is linked only when ValidateMicrophone accepts item.CalMic.
            // AddMicrophone may return an existing microphone, so several mastoids can end up
            // sharing one.
            if (ValidateMicrophone(item.CalMic))
            {
                var mast = AddMicrophone(db, item.CalMic);
                result.Microphone = mast;
                result.MicrophoneId = mast.Id;
            }

            // This runs before the mastoid is added to its set. The links refer to it by the Id
            // already assigned above. The manufacturer id passed in decides which responses are
            // kept.
            AddMastoidCouplerResponse(db, mfg.Id, item, result);

            db.Mastoids.Add(result);
        }

        return result;
    }




    /// <summary>
    /// Returns the coupler for a legacy coupler type and manufacturer. There is no serial in the
    /// key, so at most one coupler is created per pair. A new coupler's manufacturer and model come
    /// from the switch below and are found or created on the way.
    /// </summary>
    private Coupler AddCoupler(AudCalContext db, int type, long manId)
    {
        Coupler result = null;


        var addedItem = (db.Couplers.Local.FirstOrDefault(x => x.LegacyCouplerType == type
                                                               && x.ManufacturerId == manId)
                         ?? db.Couplers.FirstOrDefault(x => x.LegacyCouplerType == type
                                                            && x.ManufacturerId == manId));
        result = addedItem;


        if (result == null)
        {
            // Find returns null when no row has that key, and then isLd is false, so every type
            // takes its generic naming.
            Manufacturer ldMfg = db.Manufacturers.Find(BrireToManId);
            var isLd = ((ldMfg != null) && (ldMfg.Id == manId));

            var couplerType = CouplerType.None;
            var legacyCouplerType = LegacyCouplerType.None;
            string mfgName = String.Empty;
            string modelName = String.Empty;

            // Maps the legacy type to a standard coupler type plus a manufacturer and model name.
            // Four types always name the BrireTo manufacturer, whatever manId is. For C318, C9A
            // and None the naming depends on isLd: for example, C9A with isLd false gives "Unknown
            // NBS 9-A manufacturer" and model "NBS 9A". Integers that are not listed fall through
            // to the None mapping.
            switch ((LegacyCouplerType)type)
            {
                case LegacyCouplerType.C318:
                    couplerType = CouplerType.IEC60318_1;
                    legacyCouplerType = LegacyCouplerType.C318;
                    mfgName = (isLd) ? "BrireTo" : "Unknown IEC 318-1 manufacturer";
                    modelName = (isLd) ? "AEC101" : "IEC 60318-1";
                    break;

                case LegacyCouplerType.C9A:
                    couplerType = CouplerType.IEC60318_3;
                    legacyCouplerType = LegacyCouplerType.C9A;
                    mfgName = (isLd) ? "BrireTo" : "Unknown NBS 9-A manufacturer";
                    modelName = (isLd) ? "AEC100" : "NBS 9A";
                    break;

                case LegacyCouplerType.C711:
                    couplerType = CouplerType.IEC60318_4;
                    legacyCouplerType = LegacyCouplerType.C711;
                    mfgName = "BrireTo";
                    modelName = "AEC104";
                    break;

                case LegacyCouplerType.CHA1:
                    couplerType = CouplerType.HA1;
                    legacyCouplerType = LegacyCouplerType.CHA1;
                    mfgName = "BrireTo";
                    modelName = "AEC102";
                    break;

                case LegacyCouplerType.CHA2:
                    couplerType = CouplerType.HA2;
                    legacyCouplerType = LegacyCouplerType.CHA2;
                    mfgName = "BrireTo";
                    modelName = "AEC103";
                    break;

                case LegacyCouplerType.C201:
                    couplerType = CouplerType.IEC60318_1;
                    legacyCouplerType = LegacyCouplerType.C201;
                    mfgName = "BrireTo";
                    modelName = "AEC201";
                    break;

                case LegacyCouplerType.None:
                default:
                    couplerType = CouplerType.None;
                    legacyCouplerType = LegacyCouplerType.None;
                    mfgName = (isLd) ? "BrireTo" : "Unknown Open Air";
                    modelName = (isLd) ? "Speaker" : "(Speaker or B&K Mastoid)";
                    break;
            }


            // The coupler's own manufacturer comes from mfgName, not from manId. For generic types
            // this can be a different manufacturer from the one used in the lookup key, so a
            // coupler already stored under that manufacturer is looked up again here.
            var mfg = AddManufacturer(db, mfgName);
            // Coupler models are kept apart from other equipment models because
            // EquipmentType.Coupler is part of the model key.
            var mdl = AddModel(db, modelName, EquipmentType.Coupler);

            long mfgId = mfg.Id;
            result = (db.Couplers.Local.FirstOrDefault(x => x.LegacyCouplerType == type
                                                            && x.ManufacturerId == mfgId)
                      ?? db.Couplers.FirstOrDefault(x => x.LegacyCouplerType == type
                                                         && x.ManufacturerId == mfgId));
            if (result != null)
            {
                return result;
            }

            // New couplers get serial "Unknown", because the legacy data supplies no serial for
            // them.
            long unixTS = GetUnixTimestamp();
            result = new Coupler()
            {
                Id = GetNewId(KeyToken),
                Manufacturer = mfg,
                ManufacturerId = mfg.Id,
                Model = mdl,
                ModelId = mdl.Id,
                Description = $"Added by Legacy Import",
                SerialNumber = "Unknown",
                CouplerType = (int)couplerType,
                LegacyCouplerType = (int)legacyCouplerType,
                RecordStatus = (int)RecordStatus.Active,
                CreatedOn = unixTS,
                LastModified = unixTS
            };

            db.Couplers.Add(result);
        }

        return result;
    }

    /// <summary>
    /// Adds one response cross-reference per valid legacy response array. For the manufacturer
    /// found by BrireToManId there are up to three: the plain Response goes to the 9A coupler, plus
    /// the 318 and 201 responses. For any other manufacturer only the plain Response is kept,
    /// against an open-air (None) coupler.
    /// </summary>
    private void AddMastoidCouplerResponse(AudCalContext db, long manId, MastoidInfo item, Mastoid mastoid)
    {
        Coupler coupler = null;
        MastoidCouplerResponseXref xref = null;
        // The timestamp is refreshed before each link, so each link carries the time it was
        // created.
        long unixTS = GetUnixTimestamp();
        int cplrType = 0;

        Manufacturer ldMfg = db.Manufacturers.Find(BrireToManId);
        // This decides between the full set of up to three responses and the single open-air
        // response.
        if ((ldMfg != null) && (ldMfg.Id == manId))
        {
            if (IsValidResponseArray(item.Response))
            {
                cplrType = (int)LegacyCouplerType.C9A;
                // manId is the mastoid's manufacturer, so the coupler lookup key is that
                // manufacturer together with the coupler type.
                coupler = AddCoupler(db, cplrType, manId);
                unixTS = GetUnixTimestamp();
                xref = new MastoidCouplerResponseXref()
                {
                    Mastoid = mastoid,
                    MastoidId = mastoid.Id,
                    Coupler = coupler,
                    CouplerId = coupler.Id,
                    ResponseCorrection = TaldeFen.ToByteArray(item.Response),
                    CreatedOn = unixTS,
                    LastModified = unixTS
                };
                db.MastoidCouplerResponseXrefs.Add(xref);
            }

            if (IsValidResponseArray(item._318Response))
            {
                cplrType = (int)LegacyCouplerType.C318;
                coupler = AddCoupler(db, cplrType, manId);
                unixTS = GetUnixTimestamp();
                xref = new MastoidCouplerResponseXref()
                {
                    Mastoid = mastoid,
                    MastoidId = mastoid.Id,
                    Coupler = coupler,
                    CouplerId = coupler.Id,
                    ResponseCorrection = TaldeFen.ToByteArray(item._318Response),
                    CreatedOn = unixTS,
                    LastModified = unixTS
                };
                db.MastoidCouplerResponseXrefs.Add(xref);
            }

            if (IsValidResponseArray(item._201Response))
            {
                cplrType = (int)LegacyCouplerType.C201;
                coupler = AddCoupler(db, cplrType, manId);
                unixTS = GetUnixTimestamp();
                xref = new MastoidCouplerResponseXref()
                {
                    Mastoid = mastoid,
                    MastoidId = mastoid.Id,
                    Coupler = coupler,
                    CouplerId = coupler.Id,
                    ResponseCorrection = TaldeFen.ToByteArray(item._201Response),
                    CreatedOn = unixTS,
                    LastModified = unixTS
                };
                db.MastoidCouplerResponseXrefs.Add(xref);
            }
        }
        else
        {
            // In this branch isLd is false inside AddCoupler, so the None coupler is named
            // "Unknown Open Air" with model "(Speaker or B&K Mastoid)".
            if (IsValidResponseArray(item.Response))
            {
                cplrType = (int)LegacyCouplerType.None;
                coupler = AddCoupler(db, cplrType, manId);
                unixTS = GetUnixTimestamp();
                xref = new MastoidCouplerResponseXref()
                {
                    Mastoid = mastoid,
                    MastoidId = mastoid.Id,
                    Coupler = coupler,
                    CouplerId = coupler.Id,
                    ResponseCorrection = TaldeFen.ToByteArray(item.Response),
                    CreatedOn = unixTS,
                    LastModified = unixTS
                };
                db.MastoidCouplerResponseXrefs.Add(xref);
            }
        }

        // The default coupler is the last one linked in the branch above, so for the BrireToManId
        // manufacturer C201 wins over C318, and C318 wins over C9A. A coupler already set on the
        // mastoid is left alone.
        if ((coupler != null) && (mastoid.Coupler == null))
        {
            mastoid.Coupler = coupler;
            mastoid.CouplerId = coupler.Id;
        }
    }


    /// <summary>
    /// Convenience overload for callers without a location; it passes null, so no location is set.
    /// </summary>
    private Audiometer AddAudiometer(AudCalContext db, AudiometerInfo item)
    {
        return AddAudiometer(db, item, null);
    }

    /// <summary>
    /// Follows the same find-or-create steps as AddMeter, keyed on model and serial. The location
    /// is attached on creation, or later to an existing audiometer that has none.
    /// </summary>
    private Audiometer AddAudiometer(AudCalContext db, AudiometerInfo item, Location loc)
    {
        Audiometer result = null;
        var mdl = AddModel(db, item.Model, EquipmentType.Audiometer);

        var addedItem = (db.Audiometers.Local.FirstOrDefault(x => x.ModelId == mdl.Id
                                                                  && x.SerialNumber == item.SerialNumber)
                         ?? db.Audiometers.FirstOrDefault(x => x.ModelId == mdl.Id
                                                               && x.SerialNumber == item.SerialNumber));
        result = addedItem;

        if (result == null)
        {
            if (string.IsNullOrWhiteSpace(item.Manufacturer))
            {
                item.Manufacturer = "Unknown Audiometer Manufacturer";
            }

            var mfg = AddManufacturer(db, item.Manufacturer);

            long unixTS = GetUnixTimestamp();
            // When item.Type does not parse as an integer, TryParse leaves atype at 0, and that
            // value is stored.
            int.TryParse(item.Type, out int atype);
            // Frequencies drops the first two entries of FreqsAvail, so a 12-element array is
            // stored as 10 values. NumberOfChannels is cast to int, which truncates any fractional
            // part.
            result = new Audiometer()
            {
                Id = GetNewId(KeyToken),
                Manufacturer = mfg,
                ManufacturerId = mfg.Id,
                Model = mdl,
                ModelId = mdl.Id,
                Description = $"Added by Legacy Import",
                SerialNumber = (string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown" : item.SerialNumber),
                AudiometerType = atype,
                FmModulationRate = item.FmModRate,
                FmDeviation = item.FmDeviation,
                InventoryNumber = item.InventoryNumber,
                NumberOfChannels = (int)item.NumberOfChannels,
                Options = TaldeFen.ToByteArray(item.Options),
                Frequencies = TaldeFen.ToByteArray(item.FreqsAvail.Skip(2).ToArray()),
                CalDueDate = ConvertLegacyAuditDate(item.CalDueDate),
                RecordStatus = (int)RecordStatus.Active,
                CreatedOn = unixTS,
                LastModified = unixTS
            };

            // A null loc leaves the new audiometer without a location.
            if (loc != null)
            {
                result.Location = loc;
                result.LocationId = loc.Id;
            }

            db.Audiometers.Add(result);
        }
        else
        {
            // An existing location is never overwritten; loc fills the location only when the
            // audiometer has none.
            if ((loc != null) && ((result.Location == null)))
            {
                result.Location = loc;
                result.LocationId = loc.Id;
            }
        }

        return result;
    }
}
