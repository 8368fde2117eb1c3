/*
 * Holds an event's time history as an array of records, each with a level and an optional band
 * array. It is loaded from an MFC archive as version, sample count and band count, followed by one
 * level and ObaSize band values per sample. SetNumVals sizes the storage and must run before
 * records are filled.
 */
using System;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
	public class EventTimeHistoryManager : IArchive
	{
		private EventTHRecord_t[] _ethRecs;
		public int NumSamples { get; set; }
		public int ObaSize { get; set; }

        public int EventTHRecordVersion { get; set; }

		public EventTHRecord_t[] ETHRecs
		{
			get { return _ethRecs; }
			set { _ethRecs = value; }
		}

		public void SetNumVals(int samples, int obaSize)
		{
			// More than 5,000,000 samples, a negative count, or more bands than ThirdOctaveBins
			// gives an empty array with NumSamples 0, so the read loop in Serialize runs zero
			// times.
			if (samples > 5000000 || samples < 0 || obaSize > SlmConstants.ThirdOctaveBins)
			{
				NumSamples = 0;
				ObaSize = obaSize;
				ETHRecs = new EventTHRecord_t[0];
				return;
			}

			NumSamples = samples;
			ObaSize = obaSize;
			ETHRecs = new EventTHRecord_t[samples];
			for (int i = 0; i < samples; i++)
			{
				if (obaSize > 0)
					ETHRecs[i].oba = new float[obaSize];
                // Wind entries are allocated only when EventTHRecordVersion is above 1 before this
                // call; Serialize reads its version into a local and leaves that property
                // untouched.
                if (EventTHRecordVersion > 1)
                {
                    ETHRecs[i].wind = new EventTHWind_t();
                }
			}
		}

		public void Serialize(IArchive ar)
		{
			MfcArchive mfcAr = ar as MfcArchive;
			if (mfcAr != null)
				Serialize(mfcAr);
		}

		public void Serialize(MfcArchive ar)
		{
			if (ar.IsStoring())
			{
				// Serializing out not yet supported.
				throw new NotImplementedException();
			}

			float newFloat = 0.0f;
			int temp32;
            int version;
            ar.Read(out version);


			ar.Read(out temp32);
			NumSamples = temp32;
			ar.Read(out temp32);
			ObaSize = temp32;
			// Allocates ETHRecs and each band array before the loop below writes into them; with
			// ObaSize 0, the band arrays stay null and the inner loop never touches them.
			SetNumVals(NumSamples, ObaSize);

			for (int i = 0; i < NumSamples; i++)
			{
				ar.Read(out newFloat);
				ETHRecs[i].level = newFloat;
				for (int j = 0; j < ObaSize; j++)
				{
					ar.Read(out newFloat);
					ETHRecs[i].oba[j] = newFloat;
				}
			}
		}
	}
}
