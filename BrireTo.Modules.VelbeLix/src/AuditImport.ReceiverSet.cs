/*
 * Finds or creates the receiver-set entity for one combination of mastoid, coupler and microphone
 * ids during an audit import. Every lookup searches the context's Local cache before querying the
 * database, so sets added by earlier calls in the same unsaved context are reused. When no exact
 * match exists, it may reuse a set that lacks the mastoid or the microphone and attach the missing
 * part. Otherwise it adds a new set with a generated id and timestamps; the change is only tracked
 * by the context, not saved.
 */
using System;
using System.Linq;
using System.Data.Common;
using System.Data.OleDb;
using Mehdime.Entity;
using System.Runtime.Versioning;
using BrireTo.Modules.VelbeLix.DataAccess;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        /// <summary>
        /// The unqualified ReceiverSet values name the id combination and are distinct from the
        /// DataAccess.ReceiverSet entity that is returned.
        /// </summary>
        private DataAccess.ReceiverSet AddReceiverSet(AudCalContext db, long? mastId, long? coupId, long? micId)
        {
            DataAccess.ReceiverSet receiverSet = null;
            Mastoid mastoid = null;
            Coupler coupler = null;
            Microphone microphone = null;

            ReceiverSet ReceiverSet_case;
            // Each branch tests all three ids for null. Any combination not listed, such as all
            // null or a mastoid without a coupler, falls to Invalid.
            if (mastId != null && coupId != null && micId != null)
            {
                ReceiverSet_case = ReceiverSet.MastCoupMic;
                // Local holds entities already tracked by this context, including unsaved ones.
                // The ?? falls back to a database query only when nothing local matches.
                mastoid = db.Mastoids.Local.FirstOrDefault(x => x.Id == mastId) ?? db.Mastoids.FirstOrDefault(x => x.Id == mastId);
                coupler = db.Couplers.Local.FirstOrDefault(x => x.Id == coupId) ?? db.Couplers.FirstOrDefault(x => x.Id == coupId);
                microphone = db.Microphones.Local.FirstOrDefault(x => x.Id == micId) ?? db.Microphones.FirstOrDefault(x => x.Id == micId);
                receiverSet = db.ReceiverSets.Local.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId && x.MicrophoneId == micId) ?? db.ReceiverSets.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId && x.MicrophoneId == micId);
            }
            else if (mastId != null && coupId != null && micId == null)
            {
                ReceiverSet_case = ReceiverSet.MastCoup;
                mastoid = db.Mastoids.Local.FirstOrDefault(x => x.Id == mastId) ?? db.Mastoids.FirstOrDefault(x => x.Id == mastId);
                coupler = db.Couplers.Local.FirstOrDefault(x => x.Id == coupId) ?? db.Couplers.FirstOrDefault(x => x.Id == coupId);
                // MicrophoneId is not part of this match, so a set for this mastoid and coupler
                // that already has any microphone is returned as is.
                receiverSet = db.ReceiverSets.Local.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId) ?? db.ReceiverSets.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId);
            }
            else if (mastId == null && coupId != null && micId != null)
            {
                ReceiverSet_case = ReceiverSet.CoupMic;
                coupler = db.Couplers.Local.FirstOrDefault(x => x.Id == coupId) ?? db.Couplers.FirstOrDefault(x => x.Id == coupId);
                microphone = db.Microphones.Local.FirstOrDefault(x => x.Id == micId) ?? db.Microphones.FirstOrDefault(x => x.Id == micId);
                receiverSet = db.ReceiverSets.Local.FirstOrDefault(x => x.CouplerId == coupId && x.MicrophoneId == micId) ?? db.ReceiverSets.FirstOrDefault(x => x.CouplerId == coupId && x.MicrophoneId == micId);
            }
            else if (mastId == null && coupId != null && micId == null)
            {
                ReceiverSet_case = ReceiverSet.CoupOnly;
                coupler = db.Couplers.Local.FirstOrDefault(x => x.Id == coupId) ?? db.Couplers.FirstOrDefault(x => x.Id == coupId);
                // Only the coupler is compared, so a set that also has a mastoid or microphone can
                // be returned here. MicOnly below works the same way for the microphone.
                receiverSet = db.ReceiverSets.Local.FirstOrDefault(x => x.CouplerId == coupId) ?? db.ReceiverSets.FirstOrDefault(x => x.CouplerId == coupId);
            }
            else if (mastId == null && coupId == null && micId != null)
            {
                ReceiverSet_case = ReceiverSet.MicOnly;
                microphone = db.Microphones.Local.FirstOrDefault(x => x.Id == micId) ?? db.Microphones.FirstOrDefault(x => x.Id == micId);
                receiverSet = db.ReceiverSets.Local.FirstOrDefault(x => x.MicrophoneId == micId) ?? db.ReceiverSets.FirstOrDefault(x => x.MicrophoneId == micId);
            }
            else
            {
                ReceiverSet_case = ReceiverSet.Invalid;
            }

            // In this fallback, a stored id of 0 counts as missing, the same as null. CoupOnly,
            // MicOnly and Invalid have no fallback case.
            if (receiverSet is null)
            {
                switch (ReceiverSet_case)
                {
                    case ReceiverSet.MastCoupMic:
                        // The first choice is a set with the same mastoid and coupler and no
                        // microphone. Because the entity is tracked, attaching the microphone
                        // changes that set in place.
                        receiverSet = db.ReceiverSets.Local.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId && (x.MicrophoneId == null || x.MicrophoneId == 0)) ?? db.ReceiverSets.FirstOrDefault(x => x.MastoidId == mastId && x.CouplerId == coupId && (x.MicrophoneId == null || x.MicrophoneId == 0));

                        if (receiverSet is not null)
                        {
                            // If no microphone with micId was found, the partial set is still
                            // returned, without a microphone.
                            if (microphone is not null && microphone.Id == micId)
                            {
                                receiverSet.Microphone = microphone;
                                receiverSet.MicrophoneId = microphone.Id;
                            }
                            break;
                        }

                        // The second choice is a set with this coupler and microphone but no
                        // mastoid.
                        receiverSet = db.ReceiverSets.Local.FirstOrDefault(x => (x.MastoidId == null || x.MastoidId == 0) && x.CouplerId == coupId && x.MicrophoneId == micId) ?? db.ReceiverSets.FirstOrDefault(x => (x.MastoidId == null || x.MastoidId == 0) && x.CouplerId == coupId && x.MicrophoneId == micId);


                        // If the mastoid lookup found nothing, any set matched here is returned
                        // without a mastoid.
                        if (receiverSet is not null && mastoid is not null && mastoid.Id == mastId)
                        {
                            receiverSet.Mastoid = mastoid;
                            receiverSet.MastoidId = mastoid.Id;
                        }

                        break;
                    case ReceiverSet.MastCoup:
                        // Here the missing part is the mastoid; the set's microphone is not
                        // checked.
                        receiverSet = db.ReceiverSets.Local.FirstOrDefault(x => (x.MastoidId == null || x.MastoidId == 0) && x.CouplerId == coupId) ?? db.ReceiverSets.FirstOrDefault(x => (x.MastoidId == null || x.MastoidId == 0) && x.CouplerId == coupId);

                        if (receiverSet is not null && mastoid is not null && mastoid.Id == mastId)
                        {
                            receiverSet.Mastoid = mastoid;
                            receiverSet.MastoidId = mastoid.Id;
                        }
                        break;
                    case ReceiverSet.CoupMic:
                        // The mastoid is not compared here, so a set with any mastoid and this
                        // coupler but no microphone can receive the microphone.
                        receiverSet = db.ReceiverSets.Local.FirstOrDefault(x => x.CouplerId == coupId && (x.MicrophoneId == null || x.MicrophoneId == 0)) ?? db.ReceiverSets.FirstOrDefault(x => x.CouplerId == coupId && (x.MicrophoneId == null || x.MicrophoneId == 0));

                        if (receiverSet is not null && microphone is not null && microphone.Id == micId)
                        {
                            receiverSet.Microphone = microphone;
                            receiverSet.MicrophoneId = microphone.Id;
                        }
                        break;
                }
            }

            // This is reached when every lookup fails, and also for Invalid. For example, a
            // mastoid id with a microphone id and no coupler id gives a new set with null entity
            // references but the given MastoidId and MicrophoneId.
            if (receiverSet is null)
            {
                // One timestamp fills both CreatedOn and LastModified, so a new set shows equal
                // values.
                long unixTimestamp = GetUnixTimestamp();
                receiverSet = new DataAccess.ReceiverSet()
                {
                    Id = GetNewId(KeyToken),
                    Mastoid = mastoid,
                    MastoidId = mastId,
                    Coupler = coupler,
                    CouplerId = coupId,
                    Microphone = microphone,
                    MicrophoneId = micId,
                    CreatedOn = unixTimestamp,
                    LastModified = unixTimestamp
                };
                // Once added, the set is in Local, so a later call with the same ids returns it
                // instead of creating a duplicate.
                db.ReceiverSets.Add(receiverSet);
            }
            return receiverSet;
        }
    }
}
