/*
 * Turns the setup records of a legacy calibration import into booth, transducer and equipment-link
 * entities in an AudCalContext, reusing matching rows where they exist. Each Add method first
 * searches the context's Local collection, which holds entities added but not yet saved, then
 * queries the database, and creates a new entity with a fresh id and Unix timestamps only when
 * both searches miss. AddEquipmentUsedInTest drives the transducer helpers for one test result: it
 * writes an EquipmentUsedInTest row for each validated item, builds receiver sets, and refills
 * _transReceiverSetMap with transducer and receiver-set id pairs. Microphones must be handled
 * before earphones and speakers, because the microphone lookup only searches rows added earlier in
 * the same context.
 */
using System;
using System.Linq;
using System.Data.OleDb;
using System.Security.Cryptography;
using System.Runtime.Versioning;

using BrireTo.Modules.VelbeLix.DataAccess;

using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        #region Private Methods
        /// <summary>
        /// Finds or creates the booth for a location. The name falls back from boothName to
        /// item.BoothDescription and then to item.TestName. An existing booth keeps its own
        /// description and due date, and is only given the location when it has none.
        /// </summary>
        private Booth AddBooth(AudCalContext db, string boothName, AmbientLevelData item, Location loc)
        {
            Booth booth = null;

            if (string.IsNullOrWhiteSpace(boothName))
            {
                // A null, empty or blank name counts as missing. For example, boothName "" with
                // BoothDescription "Room 2" gives the name "Room 2"; if both are blank, the test
                // name is used.
                boothName = item.BoothDescription;
            }

            if (string.IsNullOrWhiteSpace(boothName))
            {
                boothName = item.TestName;
            }

            string boothDescription = item.BoothDescription;
            if (string.IsNullOrWhiteSpace(boothDescription))
            {
                // The generated description applies only to a new booth, because the later lookup
                // matches on name and location alone.
                boothDescription = $"Legacy Import - Booth: {boothName}, Test: {item.TestName}, Date: {item.TestDate}";
            }

            // Checking Local first catches a booth added earlier in the same import but not yet
            // saved. A query on db.Booths goes to the database and would miss it, so a second call
            // with the same name and location would otherwise create a duplicate.
            booth = db.Booths.Local.FirstOrDefault(x => x.BoothName == boothName && x.LocationId == loc.Id) ??
                                     db.Booths.FirstOrDefault(x => x.BoothName == boothName && x.LocationId == loc.Id);

            if (booth == null)
            {
                long timestamp = GetUnixTimestamp();

                // TestDueDate is set to the current Unix time, so a newly imported booth starts
                // out due at the moment of import.
                booth = new Booth
                {
                    Id = GetNewId(KeyToken),
                    BoothName = boothName,
                    Description = boothDescription,
                    TestDueDate = GetUnixTimestamp(),
                    CustomLevelLimits = null,
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                if (loc != null)
                {
                    booth.Location = loc;
                    booth.LocationId = loc.Id;
                }

                // Add only registers the booth with the context. From here on it shows up in
                // Booths.Local, which lets the next call for the same name and location find it.
                db.Booths.Add(booth);
            }
            else if(loc != null && booth.Location == null)
            {
                booth.Location = loc;
                booth.LocationId = loc.Id;
            }

            return booth;
        }

        /// <summary>
        /// Convenience overload for callers with no audiometer, so no earphone slot is assigned.
        /// </summary>
        private Transducer AddEarphone(AudCalContext db, EarphoneInfo item)
        {
            return AddEarphone(db, item, null);
        }

        private Transducer AddEarphone(AudCalContext db, EarphoneInfo item, Audiometer aud)
        {
            Transducer phone = null;
            EquipmentType eType = EquipmentType.SupraEarphone;
            TransducerType tranType = TransducerType.SupraAural;

            // Maps the legacy earphone type to both the equipment type (used for the Model) and
            // the transducer type (stored on the row and used in the lookup). An unmatched value
            // keeps the supra-aural defaults.
            switch ((EarphoneType)item.Type)
            {
                case EarphoneType.SupraAural:
                    eType = EquipmentType.SupraEarphone;
                    tranType = TransducerType.SupraAural;
                    break;
                case EarphoneType.Insert:
                    eType = EquipmentType.InsertEarphone;
                    tranType = TransducerType.Insert;
                    break;
                case EarphoneType.CircumAural:
                    eType = EquipmentType.CircumEarphone;
                    tranType = TransducerType.CircumAural;
                    break;
                default:
                    break;
            }

            Model model = AddModel(db, item.Model, eType);

            // A blank serial is replaced by a side-specific placeholder. For example,
            // SerialNumberL "A12" with a blank SerialNumberR gives left "A12" and right
            // "Unknown-R", so every earphone without serials of one model and type resolves to a
            // single shared record.
            string left = string.IsNullOrWhiteSpace(item.SerialNumberL) ? "Unknown-L" : item.SerialNumberL;
            string right = string.IsNullOrWhiteSpace(item.SerialNumberR) ? "Unknown-R" : item.SerialNumberR;

            // An earphone is identified by model, both serials and transducer type. The
            // manufacturer is not part of the match, so an existing record is reused even when the
            // imported manufacturer differs.
            phone = db.Transducers.Local.FirstOrDefault(x => x.ModelId == model.Id &&
                                                            x.SerialLeft == left &&
                                                            x.SerialRight == right &&
                                                            x.TransducerType == (int)tranType)
                ??
                    db.Transducers.FirstOrDefault(x => x.ModelId == model.Id &&
                                                            x.SerialLeft == left &&
                                                            x.SerialRight == right &&
                                                            x.TransducerType == (int)tranType);

            if (phone == null)
            {
                // The default is written back into item, so the caller's EarphoneInfo also carries
                // it after this call.
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Earphone Manufacturer";
                }

                Manufacturer man = AddManufacturer(db, item.Manufacturer);
                long timestamp = GetUnixTimestamp();

                // The manufacturer is resolved only when a new transducer is created. Reference is
                // converted from the legacy item into a byte array for storage.
                phone = new Transducer
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = model,
                    ModelId = model.Id,
                    Description = "Added by Legacy Import",
                    SerialLeft = left,
                    SerialRight = right,
                    TransducerType = (int)tranType,
                    IsPreDefined = item.bIsPredefined,
                    Reference = TaldeFen.ToByteArray(item.Reference),
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                // For a newly created earphone, the audiometer slot for that type is overwritten
                // even if it already held another earphone. An unmatched type leaves every slot
                // unchanged.
                switch ((EarphoneType)item.Type)
                {
                    case EarphoneType.SupraAural:
                        if (aud != null)
                        {
                            aud.SupraEarphone = phone;
                            aud.SupraEarphoneId = phone.Id;
                        }
                        break;
                    case EarphoneType.Insert:
                        if (aud != null)
                        {
                            aud.InsertEarphone = phone;
                            aud.InsertEarphoneId = phone.Id;
                        }
                        break;
                    case EarphoneType.CircumAural:
                        if (aud != null)
                        {
                            aud.CircumEarphone = phone;
                            aud.CircumEarphoneId = phone.Id;
                        }
                        break;
                    default:
                        break;
                }

                db.Transducers.Add(phone);
            }
            else
            {
                // A reused earphone only fills an empty audiometer slot. It never replaces an
                // earphone already linked there.
                if (aud != null)
                {
                    switch ((EarphoneType)item.Type)
                    {
                        case EarphoneType.SupraAural:
                            if (aud.SupraEarphone == null)
                            {
                                aud.SupraEarphone = phone;
                                aud.SupraEarphoneId = phone.Id;
                            }
                            break;
                        case EarphoneType.Insert:
                            if (aud.InsertEarphone == null)
                            {
                                aud.InsertEarphone = phone;
                                aud.InsertEarphoneId = phone.Id;
                            }
                            break;
                        case EarphoneType.CircumAural:
                            if (aud.CircumEarphone == null)
                            {
                                aud.CircumEarphone = phone;
                                aud.CircumEarphoneId = phone.Id;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            return phone;
        }

        /// <summary>
        /// Convenience overload that leaves the audiometer's vibrator link untouched.
        /// </summary>
        private Transducer AddVibrator(AudCalContext db, VibratorInfo item)
        {
            return AddVibrator(db, item, null);
        }

        private Transducer AddVibrator(AudCalContext db, VibratorInfo item, Audiometer aud)
        {
            Transducer vib = null;

            // The model is resolved first because its Id is part of the lookup key.
            Model model = AddModel(db, item.Model, EquipmentType.Vibrator);

            int tranType = (int)TransducerType.Vibrator;
            // Vibrators have a single serial, stored in SerialLeft, with a fallback of "Unknown";
            // SerialRight is always empty for new vibrators.
            string left = string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown" : item.SerialNumber;
            string right = string.Empty;

            // Unlike earphones and speakers, the lookup ignores SerialRight, so only model, left
            // serial and type identify a vibrator.
            vib = db.Transducers.Local.FirstOrDefault(x => x.ModelId == model.Id &&
                                                            x.SerialLeft == left &&
                                                            x.TransducerType == tranType)
                ??
                    db.Transducers.FirstOrDefault(x => x.ModelId == model.Id &&
                                   x.SerialLeft == left &&
                                   x.TransducerType == tranType);
            if (vib == null)
            {
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Vibrator Manufacturer";
                }

                Manufacturer man = AddManufacturer(db, item.Manufacturer);
                long timestamp = GetUnixTimestamp();

                // IsPreDefined is always false here, unlike earphones, which take the flag from
                // the import item.
                vib = new Transducer
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = model,
                    ModelId = model.Id,
                    Description = "Added by Legacy Import",
                    SerialLeft = left,
                    SerialRight = right,
                    TransducerType = tranType,
                    IsPreDefined = false,
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                // A new vibrator replaces the audiometer's link; a reused one, below, fills it
                // only when it is empty.
                if (aud != null)
                {
                    aud.Vibrator = vib;
                    aud.VibratorId = vib.Id;
                }

                db.Transducers.Add(vib);
            }
            else
            {
                if (aud != null)
                {
                    if (aud.Vibrator == null)
                    {
                        aud.Vibrator = vib;
                        aud.VibratorId = vib.Id;
                    }
                }
            }

            return vib;
        }

        /// <summary>
        /// Convenience overload that leaves the audiometer's speaker link untouched.
        /// </summary>
        private Transducer AddSpeaker(AudCalContext db, SpeakerInfo item)
        {
            return AddSpeaker(db, item, null);
        }

        private Transducer AddSpeaker(AudCalContext db, SpeakerInfo item, Audiometer aud)
        {
            Transducer spk = null;

            Model model = AddModel(db, item.Model, EquipmentType.Speaker);

            int tranType = (int)TransducerType.Speaker;
            // One imported serial is split into left and right by suffix. For example, "SP7" gives
            // "SP7-L" and "SP7-R", while a blank serial gives "Unknown-L" and "Unknown-R". These
            // suffixed values are what the lookup matches on.
            string left = string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown-L" : item.SerialNumber + "-L";
            string right = string.IsNullOrWhiteSpace(item.SerialNumber) ? "Unknown-R" : item.SerialNumber + "-R";

            spk = db.Transducers.Local.FirstOrDefault(x => x.ModelId == model.Id &&
                                                            x.SerialLeft == left &&
                                                            x.SerialRight == right &&
                                                            x.TransducerType == tranType)
                ??
                    db.Transducers.FirstOrDefault(x => x.ModelId == model.Id &&
                                                            x.SerialLeft == left &&
                                                            x.SerialRight == right &&
                                                            x.TransducerType == tranType);
            if (spk == null)
            {
                if (string.IsNullOrWhiteSpace(item.Manufacturer))
                {
                    item.Manufacturer = "Unknown Speaker Manufacturer";
                }

                // As with the other transducers, the manufacturer is resolved only when a new
                // speaker is created.
                Manufacturer man = AddManufacturer(db, item.Manufacturer);
                long timestamp = GetUnixTimestamp();

                spk = new Transducer
                {
                    Id = GetNewId(KeyToken),
                    Manufacturer = man,
                    ManufacturerId = man.Id,
                    Model = model,
                    ModelId = model.Id,
                    Description = "Added by Legacy Import",
                    SerialLeft = left,
                    SerialRight = right,
                    TransducerType = tranType,
                    IsPreDefined = false,
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = timestamp,
                    LastModified = timestamp
                };

                // A new speaker overwrites the audiometer's speaker link; a reused one only fills
                // an empty link.
                if (aud != null)
                {
                    aud.Speaker = spk;
                    aud.SpeakerId = spk.Id;
                }

                db.Transducers.Add(spk);
            }
            else
            {
                if (aud != null)
                {
                    if (aud.Speaker == null)
                    {
                        aud.Speaker = spk;
                        aud.SpeakerId = spk.Id;
                    }
                }
            }

            return spk;
        }

        /// <summary>
        /// Links every validated piece of setup equipment to the test result tsr through
        /// EquipmentUsedInTest rows. Transducers are also tied to an audiometer and a receiver set.
        /// The measuring equipment is added first because the transducer section looks up the
        /// microphones recorded here.
        /// </summary>
        private void AddEquipmentUsedInTest(AudCalContext db, TestSuiteResult tsr,Audiometer aud, CalData data)
        {
            TestSetupData setup;

            EquipmentUsedInTest eut = null;
            DataAccess.ReceiverSet rs = null;

            setup = data.Setup;
            // The map is cleared on each call, so it holds only the transducer and receiver-set
            // pairs of the current test.
            _transReceiverSetMap.Clear();

            // All rows written for this test share one creation and modification time.
            long timestamp = GetUnixTimestamp();

            EquipmentType eType;
            TransducerType tranType;
            LegacyTransducerType legType;

            // Sonometer
            if (ValidateMeter(setup.Slm))
            {
                // Each block has its own try/catch that discards any exception. A failure drops
                // only that item's row and leaves the remaining equipment to be processed.
                try
                {
                    Meter meter = AddMeter(db, setup.Slm);

                    eut = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = meter.Id,
                        EquipmentType = (int)EquipmentType.Meter,
                        EquipmentSubType = 0,
                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };

                    db.EquipmentUsedInTests.Add(eut);

                }
                catch (Exception)
                {
                }
            }

            // Preamp
            if (ValidatePreamp(setup.Preamp))
            {
                try
                {
                    Preamp preamp = AddPreamp(db, setup.Preamp);

                    eut = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = preamp.Id,
                        EquipmentType = (int)EquipmentType.Preamp,
                        EquipmentSubType = 0,
                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };

                    db.EquipmentUsedInTests.Add(eut);
                }
                catch (Exception)
                {
                }
            }

            // Calibrator
            if (ValidateCalibrator(setup.Calibrator))
            {
                try
                {
                    Calibrator cal = AddCalibrator(db, setup.Calibrator);

                    eut = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = cal.Id,
                        EquipmentType = (int)EquipmentType.Calibrator,
                        EquipmentSubType = 0,
                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };

                    db.EquipmentUsedInTests.Add(eut);
                }
                catch (Exception)
                {
                }
            }

            // Microphones
            for (int ii = 0; ii < 7; ++ii)
            {
                if (ValidateMicrophone(setup.Mic[ii]))
                {
                    try
                    {
                        Microphone micro = AddMicrophone(db, setup.Mic[ii]);

                        // add coupler even if it doesn't exist
                        Coupler coupler = AddCoupler(db, ii, micro.ManufacturerId);

                        // The coupler is tied to the microphone in memory, so the receiver set
                        // below pairs the same coupler and microphone ids.
                        coupler.Microphone = micro;
                        coupler.MicrophoneId = micro.Id;

                        // A microphone receiver set has no mastoid, hence the null first argument.
                        rs = AddReceiverSet(db, null, coupler.Id, micro.Id);

                        // EquipmentSubType = ii is the value GetMicrophoneUsedInTest later
                        // compares with a coupler's LegacyCouplerType to find this microphone.
                        eut = new EquipmentUsedInTest()
                        {
                            TestResultId = tsr.Id,
                            EquipmentId = micro.Id,
                            EquipmentType = (int)EquipmentType.Microphone,
                            EquipmentSubType = ii,
                            CreatedOn = timestamp,
                            LastModified = timestamp
                        };

                        db.EquipmentUsedInTests.Add(eut);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Mastoid
            if (ValidateMastoid(setup.Mastoid))
            {
                try
                {
                    Mastoid mast = AddMastoid(db, setup.Mastoid);

                    // The mastoid's receiver set combines the mastoid, its own coupler and that
                    // coupler's microphone. mast.Coupler must therefore be loaded, or the
                    // dereference throws and the catch skips the mastoid.
                    rs = AddReceiverSet(db, mast.Id, mast.CouplerId, mast.Coupler.MicrophoneId);

                    eut = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = mast.Id,
                        EquipmentType = (int)EquipmentType.Mastoid,
                        EquipmentSubType = 0,
                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };

                    db.EquipmentUsedInTests.Add(eut);

                }
                catch (Exception)
                {
                }
            }

            // Audiometer
            if (ValidateAudiometer(setup.Audiometer))
            {
                try
                {
                    // The row points at the passed-in aud entity. setup.Audiometer is only checked
                    // for validity and does not supply the id.
                    eut = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = aud.Id,
                        EquipmentType = (int)EquipmentType.Audiometer,
                        EquipmentSubType = 0,
                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };

                    db.EquipmentUsedInTests.Add(eut);
                }
                catch (Exception)
                {
                }
            }


            #region Add Tranducers to DB
            // Starting values for the earphone loop. A slot whose index matches no case keeps the
            // values already set.
            eType = EquipmentType.SupraEarphone;
            tranType = TransducerType.SupraAural;
            legType = LegacyTransducerType.SupraAural;

            // Earphones
            for (int ii = 0; ii < 3; ++ii)
            {
                if (ValidateEarphone(setup.Phone[ii]))
                {
                    try
                    {
                        // The slot index, not the item's own Type, decides the equipment type,
                        // subtype and map key written below.
                        switch ((EarphoneType)ii)
                        {
                            case EarphoneType.SupraAural:
                                eType = EquipmentType.SupraEarphone;
                                tranType = TransducerType.SupraAural;
                                legType = LegacyTransducerType.SupraAural;
                                break;
                            case EarphoneType.Insert:
                                eType = EquipmentType.InsertEarphone;
                                tranType = TransducerType.Insert;
                                legType = LegacyTransducerType.Insert;
                                break;
                            case EarphoneType.CircumAural:
                                eType = EquipmentType.CircumEarphone;
                                tranType = TransducerType.CircumAural;
                                legType = LegacyTransducerType.CircumAural;
                                break;
                            default:
                                break;
                        }

                        // AddEarphone picks the audiometer slot from setup.Phone[ii].Type, so the
                        // audiometer link follows the item's type while the row follows the slot
                        // index.
                        Transducer trans = AddEarphone(db, setup.Phone[ii], aud);

                        // add coupler and microphone even if they don't exist
                        Coupler coup = AddCoupler(db, setup.Phone[ii].Coupler, BrireToManId);

                        // The microphone is found among rows added earlier in this call whose
                        // subtype equals the coupler's LegacyCouplerType. It is null when no
                        // microphone was recorded for that coupler.
                        Microphone micro = GetMicrophoneUsedInTest(db, tsr, coup);

                        // An earphone's receiver is its coupler.
                        trans.ReceiverId = coup.Id;
                        // The null-conditional ids let an earphone build a receiver set even when
                        // no microphone was found.
                        rs = AddReceiverSet(db, null, coup?.Id, micro?.Id);

                        eut = new EquipmentUsedInTest()
                        {
                            TestResultId = tsr.Id,
                            EquipmentId = trans.Id,
                            EquipmentType = (int)eType,
                            EquipmentSubType = (int)tranType,
                            CreatedOn = timestamp,
                            LastModified = timestamp
                        };

                        db.EquipmentUsedInTests.Add(eut);

                        TransducerReceiverSetIdPair pair = new TransducerReceiverSetIdPair
                        {
                            transducerId = trans.Id,
                            receiverSetId = rs.Id
                        };

                        // The pair is keyed by legacy transducer type. Because the map was cleared
                        // at the start, each key comes only from this test's equipment.
                        _transReceiverSetMap.Add(legType, pair);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Vibrator
            if (ValidateVibrator(setup.Vibrator))
            {
                try
                {
                    // The vibrator is attached to aud the same way as the earphones: a new
                    // vibrator overwrites the link, a reused one only fills it when empty.
                    Transducer trans = AddVibrator(db, setup.Vibrator, aud);

                    // add coupler and mastoid even if they don't exist
                    Coupler coup = AddCoupler(db, setup.Vibrator.Coupler, BrireToManId);

                    Mastoid mast = GetMastoidUsedInTest(db, tsr, coup);

                    // A vibrator's receiver is the mastoid, not the coupler. Its receiver set
                    // pairs mastoid and coupler and has no microphone.
                    trans.ReceiverId = mast.Id;
                    rs = AddReceiverSet(db, mast.Id, coup.Id, null);

                    eut = new EquipmentUsedInTest()
                    {
                        TestResultId = tsr.Id,
                        EquipmentId = trans.Id,
                        EquipmentType = (int)EquipmentType.Vibrator,
                        EquipmentSubType = 0,
                        CreatedOn = timestamp,
                        LastModified = timestamp
                    };

                    db.EquipmentUsedInTests.Add(eut);

                    TransducerReceiverSetIdPair pair = new TransducerReceiverSetIdPair
                    {
                        transducerId = trans.Id,
                        receiverSetId = rs.Id
                    };

                    _transReceiverSetMap.Add(LegacyTransducerType.Vibrator, pair);
                }
                catch (Exception)
                {
                }
            }

            // Speaker
            for (int ii = 0; ii < 2; ++ii)
            {
                if (ValidateSpeaker(setup.Speaker[ii]))
                {
                    try
                    {
                        Transducer trans = AddSpeaker(db, setup.Speaker[ii], aud);

                        // Speakers always use coupler index 0 for the receiver set and the
                        // microphone lookup.
                        Coupler coup = AddCoupler(db, 0, BrireToManId);

                        Microphone micro = GetMicrophoneUsedInTest(db, tsr, coup);

                        // Unlike the earphone branch, micro is used without a null check. If no
                        // microphone with subtype 0 was recorded, this line throws, and the catch
                        // skips the speaker's row and map pair, although AddSpeaker has already
                        // registered the transducer.
                        trans.ReceiverId = micro.Id;
                        rs = AddReceiverSet(db, null, coup.Id, micro.Id);

                        eut = new EquipmentUsedInTest()
                        {
                            TestResultId = tsr.Id,
                            EquipmentId = trans.Id,
                            EquipmentType = (int)EquipmentType.Speaker,
                            EquipmentSubType = ii,
                            CreatedOn = timestamp,
                            LastModified = timestamp
                        };

                        db.EquipmentUsedInTests.Add(eut);

                        // Only the first speaker slot is entered in the map, so the map holds at
                        // most one Speaker pair per test.
                        if (ii == 0)
                        {
                            TransducerReceiverSetIdPair pair = new TransducerReceiverSetIdPair
                            {
                                transducerId = trans.Id,
                                receiverSetId = rs.Id
                            };

                            _transReceiverSetMap.Add(LegacyTransducerType.Speaker, pair);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Returns the microphone that this test's EquipmentUsedInTest rows record under the
        /// coupler's LegacyCouplerType.
        /// </summary>
        private Microphone GetMicrophoneUsedInTest(AudCalContext db, TestSuiteResult tsr, Coupler coup)
        {
            // Only the Local collections are searched, so the only microphones that can match are
            // those linked to tsr in this context and not yet saved, such as the ones
            // AddEquipmentUsedInTest adds in its microphone loop.
            var micro = (from e in db.EquipmentUsedInTests.Local
                      join m in db.Microphones.Local on e.EquipmentId equals m.Id
                      where e.TestResultId == tsr.Id && e.EquipmentType == (int)EquipmentType.Microphone &&
                                            e.EquipmentSubType == coup.LegacyCouplerType
                      select m)?.FirstOrDefault();
            // The ! operator only suppresses nullable warnings. The method still returns null when
            // no row matches, and callers must handle that case.
            return micro!;
        }
        #endregion
    }
}
