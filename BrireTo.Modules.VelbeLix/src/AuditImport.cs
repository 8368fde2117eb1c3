/*
 * Imports test records from a legacy database, given as a DataSet, into the current Entity
 * Framework context. Each row's Data blob holds 20 leading bytes read as ASCII, then a
 * fixed-layout payload that is read by marshalled struct size and turned into a struct. Equipment
 * blobs instead hold a run of type-tagged records that fill per-type lists. For each calibration
 * or ambient row, the extract methods find or create the Customer and Location, then the
 * audiometer or booth, add a result record and its child results, and save. The shared
 * FirstImportRecord flag limits the duplicate check to one row, which may ask the user whether to
 * go on. The synchronous and asynchronous methods mirror each other step for step.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.Modules.VelbeLix.DataAccess;

using Mehdime.Entity;

namespace BrireTo.Modules.VelbeLix
{
  public partial class AuditImport : IDisposable
  {
    /// <summary>
    /// Walks a blob of equipment records and appends each decoded struct, or technician string, to
    /// the list for its type, in stream order. Each record is an 8-byte header holding a type and a
    /// size, then a payload slot of LegacyEquipUnionRecSize bytes. Only the first Marshal.SizeOf
    /// bytes of the slot are read, and the rest is skipped. The blob must be at least 20 bytes
    /// long, or the ASCII read and the stream constructor throw.
    /// </summary>
    private async Task ParseEquipmentDataBlobAsync(byte[] data)
    {
      // The first 20 bytes are read as ASCII text; the records start right after them.
      var s = System.Text.Encoding.ASCII.GetString(data, 0, 20);

      // Stream position 0 maps to byte 20 of the blob, so every later offset is relative to that
      // point.
      using (var ms = new MemoryStream(data, 20, data.Length - 20, true, true))
      {
        // The reader and ReadInfoBufferAsync share one position in ms, so each header is consumed
        // first, then its payload, then the seek past the rest of the slot.
        using (var rdr = new BinaryReader(ms))
        {
          byte[] buf = null;
          int bufSize = 0;
          int recSize = 0;
          int recType = 0;
          // result starts as (0, null) and the loop test reads result.Item1. If the first record's
          // type matches no case, Item1 is still 0 after the first pass and the loop ends.
          var result = new Tuple<int, byte[]>(recSize, buf);

          do
          {
            // BinaryReader reads each Int32 as 4 little-endian bytes: the type first, then the
            // size.
            recType = rdr.ReadInt32();
            recSize = rdr.ReadInt32();

            // Each matched case reads exactly Marshal.SizeOf of its struct, marshals those bytes
            // into the struct, and appends it. bufSize is kept so that the seek below can skip the
            // unread part of the slot.
            switch (recType)
            {
              case (int)LegacyEquipmentType.Calibrator:
                var i = new CalibratorInfo();
                bufSize = Marshal.SizeOf(i);
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                i = TaldeFen.ByteArrayToStruct<CalibratorInfo>(result.Item2);
                _calibrators.Add(i);
                break;
              case (int)LegacyEquipmentType.Meter:
                var slm = new SlmInfo();
                bufSize = Marshal.SizeOf(slm);
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                slm = TaldeFen.ByteArrayToStruct<SlmInfo>(result.Item2);
                _meters.Add(slm);
                break;
              case (int)LegacyEquipmentType.Earphone:
                var ei = new EarphoneInfo();
                bufSize = Marshal.SizeOf(ei);
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                ei = TaldeFen.ByteArrayToStruct<EarphoneInfo>(result.Item2);
                _earphones.Add(ei);
                break;
              case (int)LegacyEquipmentType.Microphone:
                var mic = new MicrophoneInfo();
                bufSize = Marshal.SizeOf(mic);
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                mic = TaldeFen.ByteArrayToStruct<MicrophoneInfo>(result.Item2);
                _microphones.Add(mic);
                break;
              case (int)LegacyEquipmentType.Audiometer:
                var am = new AudiometerInfo();
                bufSize = Marshal.SizeOf(am);
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                am = TaldeFen.ByteArrayToStruct<AudiometerInfo>(result.Item2);
                _audiometers.Add(am);
                break;
              case (int)LegacyEquipmentType.Speaker:
                var spk = new SpeakerInfo();
                bufSize = Marshal.SizeOf(spk);
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                spk = TaldeFen.ByteArrayToStruct<SpeakerInfo>(result.Item2);
                _speakers.Add(spk);
                break;
              case (int)LegacyEquipmentType.Vibrator:
                var vib = new VibratorInfo();
                bufSize = Marshal.SizeOf(vib);
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                vib = TaldeFen.ByteArrayToStruct<VibratorInfo>(result.Item2);
                _vibrators.Add(vib);
                break;
              case (int)LegacyEquipmentType.Mastoid:
                var mast = new MastoidInfo();
                bufSize = Marshal.SizeOf(mast);
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                mast = TaldeFen.ByteArrayToStruct<MastoidInfo>(result.Item2);
                _mastoids.Add(mast);
                break;
              case (int)LegacyEquipmentType.Technician:
                // Technician records are not a struct: a fixed 41-byte field is read and converted
                // to a string.
                bufSize = 41;
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                var tech = TaldeFen.ByteArrayToString(result.Item2);
                _technicians.Add(tech);
                break;
              case (int)LegacyEquipmentType.Preamp:
                var preamp = new PreampInfo();
                bufSize = Marshal.SizeOf(preamp);
                result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
                preamp = TaldeFen.ByteArrayToStruct<PreampInfo>(result.Item2);
                _preamps.Add(preamp);
                break;
            }
            // This moves to the next record header. The skip is taken from
            // LegacyEquipUnionRecSize, not from recSize. For a Technician record, 41 bytes were
            // read, so LegacyEquipUnionRecSize - 41 more are skipped.
            ms.Seek(LegacyEquipUnionRecSize - bufSize, SeekOrigin.Current);

          } while (result.Item1 > 0 && ms.Position != ms.Length);
        }
      }
    }

    /// <summary>
    /// Fills a new buffer of bufSize bytes from the current position of ms and returns how many
    /// bytes were really read. The loop stops when the buffer is full, when a read returns 0, or
    /// when the stream is at its end. If fewer bytes are left, the rest of the buffer stays zero.
    /// For example, with bufSize 41 and 30 bytes left, it returns 30 and the last 11 bytes are 0. A
    /// bufSize of 0 returns 0 at once.
    /// </summary>
    private int ReadInfoBuffer(MemoryStream ms, int bufSize, out byte[] buffer)
    {
      var bytesRead = 0;

      var totalBytes = 0;
      buffer = new byte[bufSize];

      if (buffer != null)
      {
        do
        {
          // Stream.Read may return fewer bytes than asked for, so each pass writes at offset
          // totalBytes and asks only for the bytes still missing.
          bytesRead = ms.Read(buffer, totalBytes, bufSize - totalBytes);
          totalBytes += bytesRead;
        } while (bytesRead > 0 && totalBytes < bufSize && ms.Position != ms.Length);//read until a block of "bufSize" bytes is read instead of trusting the base type.
      }

      bytesRead = totalBytes;

      return bytesRead;
    }

    /// <summary>
    /// Async twin of ReadInfoBuffer with the same stop rules. It returns the count and the buffer
    /// as a tuple, because async methods cannot have out parameters.
    /// </summary>
    private async Task<Tuple<int, byte[]>> ReadInfoBufferAsync(MemoryStream ms, int bufSize)
    {
      var bytesRead = 0;

      var totalBytes = 0;
      var buffer = new byte[bufSize];

      if (buffer != null)
      {
        do
        {
          bytesRead = await ms.ReadAsync(buffer, totalBytes, bufSize - totalBytes).ConfigureAwait(false);
          totalBytes += bytesRead;
        } while (bytesRead > 0 && totalBytes < bufSize && ms.Position != ms.Length);//read until a block of "bufSize" bytes is read instead of trusting the base type.
      }

      // Item1 may be less than bufSize when the stream ran short; Item2 always has length bufSize.
      // ParseEquipmentDataBlobAsync stops its loop when Item1 is 0.
      return new Tuple<int, byte[]>(totalBytes, buffer);
    }

    /// <summary>
    /// Turns each AudTestMeasurements row into a TestSuiteResult with its customer, location,
    /// audiometer, equipment and per-test results. It saves once per row.
    /// </summary>
    private void ExtractAuditTestResults(DataSet ds)
    {
      var auditMeasurements = ds.Tables["AudTestMeasurements"].Rows;
      // Only the first row of this import is checked against existing data, so the duplicate
      // prompt appears at most once per run. Declining it skips that row and all the rows after
      // it.
      FirstImportRecord = true;
      foreach (DataRow row in auditMeasurements)
      {
        // These are direct casts, so each column must be non-null and of exactly this type. A
        // DBNull value, or ChannelNum stored as anything but Int16, throws InvalidCastException.
        var dateStamp = (DateTime)row["Date"];
        var technician = (string)row["Technician"];
        var model = (string)row["ModelNum"];
        var serial = (string)row["SerialNum"];
        var channel = (short)row["ChannelNum"];
        var blobBuf = (byte[])row["Data"];

        // An empty blob is skipped before any lookup, so it does not use up the first-row
        // duplicate check.
        if (blobBuf.Length == 0)
          continue;

        var data = ParseTestDataBlob<CalData>(blobBuf);

        // JoinExisting uses the context of an enclosing scope when there is one, so all rows may
        // share a single AudCalContext.
        using (var scope = _dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
        {
          var db = scope.DbContexts.Get<AudCalContext>();

          // The technician name is used as the test name. When it is blank or whitespace, the row
          // date is used instead, in the current culture's short date format.
          var testName = technician;
          // Together, the test name and this description are the key that the duplicate check
          // compares against stored records.
          var description = $"Legacy Import - Technician: {technician}, Model: {model}, Serial Number: {serial}, Channel: {channel}";

          if (string.IsNullOrWhiteSpace(testName))
            testName = $"{dateStamp.ToShortDateString()}";

          TestSuiteResult newRec = null;
          var import = true;

          if (FirstImportRecord)
          {
            FirstImportRecord = false;

            try
            {
              // FirstOrDefault gives null when nothing matches. An InvalidOperationException
              // raised by the query is treated the same as no match.
              newRec = db.TestSuiteResults.FirstOrDefault(x => x.TestName == testName && x.Description == description);
            }
            catch (InvalidOperationException)
            {
              newRec = null;
            }

            if (newRec != null)
            {
              var caption = "It appears that this AUDit database may have already been imported.\nProceed with import?";
              import = MessageBox.Show(caption, "Continue Import", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
              if (!import)
                return;
            }
          }

          if (import)
          {
            // #################################################################################
            // Add new TestSuiteResult record
            var ts = GetUnixTimestamp();

            // The order matters: the location needs the customer's Id, and the audiometer is tied
            // to the location.
            var customer = AddCustomer(db, data.Setup.Customer);
            var location = AddLocation(db, data.Setup.Customer, customer);
            var audiometer = AddAudiometer(db, data.Setup.Audiometer, location);

            // The results grid has one row per TestType and one column per TransducerType.
            // testsSelected has one slot per transducer type, filled in by the Add*Results calls
            // below.
            var testResults = ConvertLegacyTestResults(data.TestResults, (int)TestType.Count, (int)TransducerType.Count);
            var testsSelected = new int[(int)TransducerType.Count];

            // Imported records are stored as InActive with a fixed test standard and zero
            // elevation. CreatedOn and LastModified share one timestamp.
            newRec = new TestSuiteResult
            {
              Id = GetNewId(),
              TestDate = GetUnixTimestamp(dateStamp),
              TestName = testName,
              Technician = data.Setup.CalTechnician,
              Description = description,
              TestStandard = (int)CalStandard.ANSI_S31_1reaffirmed1989,
              Audiometer = audiometer,
              AudiometerId = audiometer.Id,
              FamilyId = audiometer.Id,
              Channel = (int)data.Setup.Channel,
              Temperature = data.Setup.Environ.Temperature,
              Humidity = (float)data.Setup.Environ.Humidity,
              Pressure = data.Setup.Environ.Pressure,
              Elevation = 0.0f,
              Status = (int)RecordStatus.InActive,
              TestComments = data.Notes.Comment,
              Flags = TaldeFen.ToByteArray(data.Notes.Flags),
              CreatedOn = ts,
              LastModified = ts
            };

            // The record is added to the context before the child records are built from newRec.
            db.TestSuiteResults.Add(newRec);

            AddEquipmentUsedInTest(db, newRec, audiometer, data);

            // Each Add*Results call can write into the shared testResults grid and the
            // testsSelected array through ref. Both are serialized only after the last call.
            AddHarmonicDistortionResults(db, newRec, data, ref testResults, ref testsSelected);
            AddFrequencyResults(db, newRec, data, ref testResults, ref testsSelected);
            AddHearingLevelResults(db, newRec, data, ref testResults, ref testsSelected);
            AddLinearityResults(db, newRec, data, ref testResults, ref testsSelected);
            AddPulseResults(db, newRec, data, ref testResults, ref testsSelected);
            AddCrossTalkResults(db, newRec, data, ref testResults, ref testsSelected);
            AddFreqModulationResults(db, newRec, data, ref testResults, ref testsSelected);
            AddNarrowBandResults(db, newRec, data, ref testResults, ref testsSelected);
            AddBroadBandResults(db, newRec, data, ref testResults, ref testsSelected);
            AddSpeechResults(db, newRec, data, ref testResults, ref testsSelected);

            // Update test suite result and save to database
            newRec.TestResults = PrepareMultiDimArray(testResults, (int)TestType.Count, (int)TransducerType.Count);
            // This runs after all the Add*Results calls, so it captures every selection they made.
            newRec.TestsSelected = TaldeFen.ToByteArray(testsSelected);

            try
            {
              // A validation failure is caught here, so this row is not saved and the loop goes on
              // to the next row.
              scope.SaveChanges();
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
              var msg = ex.Message;
            }
          }
        }
      }
    }

    /// <summary>
    /// Async twin of ExtractAuditTestResults. It resets FirstImportRecord, parses each blob with
    /// ParseTestDataBlobAsync, and awaits SaveChangesAsync. The row handling and the duplicate
    /// prompt are the same.
    /// </summary>
    private async Task ExtractAuditTestResultsAsync(DataSet ds)
    {
      var auditMeasurements = ds.Tables["AudTestMeasurements"].Rows;
      FirstImportRecord = true;
      foreach (DataRow row in auditMeasurements)
      {
        var dateStamp = (DateTime)row["Date"];
        var technician = (string)row["Technician"];
        var model = (string)row["ModelNum"];
        var serial = (string)row["SerialNum"];
        var channel = (short)row["ChannelNum"];
        var blobBuf = (byte[])row["Data"];

        if (blobBuf.Length == 0)
          continue;

        // Same layout rules as the synchronous parse: 20 leading bytes, then a CalData-sized
        // payload.
        var data = await ParseTestDataBlobAsync<CalData>(blobBuf).ConfigureAwait(false);

        using (var scope = _dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
        {
          var db = scope.DbContexts.Get<AudCalContext>();

          var testName = technician;
          var description = $"Legacy Import - Technician: {technician}, Model: {model}, Serial Number: {serial}, Channel: {channel}";

          if (string.IsNullOrWhiteSpace(testName))
            testName = $"{dateStamp.ToShortDateString()}";

          TestSuiteResult newRec = null;
          var import = true;

          if (FirstImportRecord)
          {
            FirstImportRecord = false;

            try
            {
              newRec = db.TestSuiteResults.FirstOrDefault(x => x.TestName == testName && x.Description == description);
            }
            catch (InvalidOperationException)
            {
              newRec = null;
            }

            if (newRec != null)
            {
              var caption = "It appears that this AUDit database may have already been imported.\nProceed with import?";
              import = MessageBox.Show(caption, "Continue Import", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
              if (!import)
                return;
            }
          }

          if (import)
          {
            // #################################################################################
            // Add new TestSuiteResult record
            var ts = GetUnixTimestamp();

            var customer = AddCustomer(db, data.Setup.Customer);
            var location = AddLocation(db, data.Setup.Customer, customer);
            var audiometer = AddAudiometer(db, data.Setup.Audiometer, location);

            var testResults = ConvertLegacyTestResults(data.TestResults, (int)TestType.Count, (int)TransducerType.Count);
            var testsSelected = new int[(int)TransducerType.Count];

            newRec = new TestSuiteResult
            {
              Id = GetNewId(),
              TestDate = GetUnixTimestamp(dateStamp),
              TestName = testName,
              Technician = data.Setup.CalTechnician,
              Description = description,
              TestStandard = (int)CalStandard.ANSI_S31_1reaffirmed1989,
              Audiometer = audiometer,
              AudiometerId = audiometer.Id,
              FamilyId = audiometer.Id,
              Channel = (int)data.Setup.Channel,
              Temperature = data.Setup.Environ.Temperature,
              Humidity = (float)data.Setup.Environ.Humidity,
              Pressure = data.Setup.Environ.Pressure,
              Elevation = 0.0f,
              Status = (int)RecordStatus.InActive,
              TestComments = data.Notes.Comment,
              Flags = TaldeFen.ToByteArray(data.Notes.Flags),
              CreatedOn = ts,
              LastModified = ts
            };

            db.TestSuiteResults.Add(newRec);

            AddEquipmentUsedInTest(db, newRec, audiometer, data);

            AddHarmonicDistortionResults(db, newRec, data, ref testResults, ref testsSelected);
            AddFrequencyResults(db, newRec, data, ref testResults, ref testsSelected);
            AddHearingLevelResults(db, newRec, data, ref testResults, ref testsSelected);
            AddLinearityResults(db, newRec, data, ref testResults, ref testsSelected);
            AddPulseResults(db, newRec, data, ref testResults, ref testsSelected);
            AddCrossTalkResults(db, newRec, data, ref testResults, ref testsSelected);
            AddFreqModulationResults(db, newRec, data, ref testResults, ref testsSelected);
            AddNarrowBandResults(db, newRec, data, ref testResults, ref testsSelected);
            AddBroadBandResults(db, newRec, data, ref testResults, ref testsSelected);
            AddSpeechResults(db, newRec, data, ref testResults, ref testsSelected);

            // Update test suite result and save to database
            newRec.TestResults = PrepareMultiDimArray(testResults, (int)TestType.Count, (int)TransducerType.Count);
            newRec.TestsSelected = TaldeFen.ToByteArray(testsSelected);

            try
            {
              // The await continues on any thread, since no context capture is requested.
              await scope.SaveChangesAsync();
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
              var msg = ex.Message;
            }
          }
        }
      }
    }

    /// <summary>
    /// Turns each AmbientMeasurements row into a BoothTestResult with its customer, location,
    /// booth, equipment and ambient results. It saves once per row.
    /// </summary>
    private void ExtractAmbientTestResults(DataSet ds)
    {
      // FirstImportRecord is not reset here. The duplicate check runs only if the flag is still
      // true on entry, for example when an earlier audit pass met only empty blobs.
      var ambientMeasurements = ds.Tables["AmbientMeasurements"].Rows;

      foreach (DataRow row in ambientMeasurements)
      {
        var dateStamp = (DateTime)row["Date"];
        var testName = (string)row["TestName"];
        var customerName = (string)row["Customer"];
        var boothName = (string)row["Booth"];
        var blobBuf = (byte[])row["Data"];

        if (blobBuf.Length == 0)
          continue;

        var data = ParseTestDataBlob<AmbientLevelData>(blobBuf);

        using (var scope = _dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
        {
          var db = scope.DbContexts.Get<AudCalContext>();

          var buf = "Legacy Import - Customer: " + customerName + ", Booth: " + boothName;

          // The test name is chosen in turn from the TestName column, the name stored in the blob,
          // and the row date. A blank column with a blank blob name gives the short date string.
          if (string.IsNullOrWhiteSpace(testName))
            testName = data.TestName;

          if (string.IsNullOrWhiteSpace(testName))
            testName = $"{dateStamp.ToShortDateString()}";

          BoothTestResult newRec = null;
          var import = true;

          if (FirstImportRecord)
          {
            FirstImportRecord = false;

            try
            {
              // First throws InvalidOperationException when nothing matches. The catch turns that
              // into null, so only a real match brings up the prompt.
              newRec = db.BoothTestResults.First(x => x.TestName == testName && x.Description == buf);
            }
            catch (InvalidOperationException)
            {
              newRec = null;
            }

            if (newRec != null)
            {
              var caption = "It appears that this AUDit database may have already been imported.\nProceed with import?";
              import = MessageBox.Show(caption, "Continue Import", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
              if (!import)
                return;
            }
          }

          if (import)
          {
            // #################################################################################
            // Add new BoothTestResult record
            var ts = GetUnixTimestamp();

            // The customer and location come from the blob's customer data. The booth name comes
            // from the row's Booth column.
            var customer = AddCustomer(db, data.Customer);
            var location = AddLocation(db, data.Customer, customer);
            var booth = AddBooth(db, boothName, data, location);

            // Technician and comments are left empty. The level limit type and frequency range are
            // fixed values for every imported booth test.
            newRec = new BoothTestResult
            {
              Id = GetNewId(KeyToken),
              TestDate = GetUnixTimestamp(dateStamp),
              TestName = testName,
              Technician = string.Empty,
              Description = buf,
              TestStandard = (int)CalStandard.ANSI_S31_1reaffirmed1989,
              Booth = booth,
              BoothId = booth.Id,
              FamilyId = booth.Id,
              LevelLimitType = (int)BoothLevelLimit.ANSI_S312_1989reaffirmed1989,
              FrequencyRange = (int)BoothLevelFrequencyRange.Range12_5HzTo8000Hz,
              Status = (int)RecordStatus.InActive,
              MeasuredThirdOctaveSPL = TaldeFen.ToByteArray(data.Measured3rdOctSpl),
              TestComments = string.Empty,
              CreatedOn = ts,
              LastModified = ts
            };

            db.BoothTestResults.Add(newRec);

            // The equipment and ambient child records are built after the BoothTestResult is
            // added, and they refer to it.
            AddEquipmentUsedInTest(db, newRec, data);
            AddAmbientResults(db, newRec, data);

            try
            {
              scope.SaveChanges();
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
              var msg = ex.Message;
            }
          }
        }
      }
    }

    /// <summary>
    /// Async twin of ExtractAmbientTestResults. Only the blob parse is awaited, and the save below
    /// stays synchronous.
    /// </summary>
    private async Task ExtractAmbientTestResultsAsync(DataSet ds)
    {
      var ambientMeasurements = ds.Tables["AmbientMeasurements"].Rows;

      foreach (DataRow row in ambientMeasurements)
      {
        var dateStamp = (DateTime)row["Date"];
        var testName = (string)row["TestName"];
        var customerName = (string)row["Customer"];
        var boothName = (string)row["Booth"];
        var blobBuf = (byte[])row["Data"];

        if (blobBuf.Length == 0)
          continue;

        var data = await ParseTestDataBlobAsync<AmbientLevelData>(blobBuf).ConfigureAwait(false);

        using (var scope = _dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
        {
          var db = scope.DbContexts.Get<AudCalContext>();

          var buf = "Legacy Import - Customer: " + customerName + ", Booth: " + boothName;

          if (string.IsNullOrWhiteSpace(testName))
            testName = data.TestName;

          if (string.IsNullOrWhiteSpace(testName))
            testName = $"{dateStamp.ToShortDateString()}";

          BoothTestResult newRec = null;
          var import = true;

          if (FirstImportRecord)
          {
            FirstImportRecord = false;

            try
            {
              newRec = db.BoothTestResults.First(x => x.TestName == testName && x.Description == buf);
            }
            catch (InvalidOperationException)
            {
              newRec = null;
            }

            if (newRec != null)
            {
              var caption = "It appears that this AUDit database may have already been imported.\nProceed with import?";
              import = MessageBox.Show(caption, "Continue Import", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
              if (!import)
                return;
            }
          }

          if (import)
          {
            // #################################################################################
            // Add new BoothTestResult record
            var ts = GetUnixTimestamp();

            var customer = AddCustomer(db, data.Customer);
            var location = AddLocation(db, data.Customer, customer);
            var booth = AddBooth(db, boothName, data, location);

            newRec = new BoothTestResult
            {
              Id = GetNewId(KeyToken),
              TestDate = GetUnixTimestamp(dateStamp),
              TestName = testName,
              Technician = string.Empty,
              Description = buf,
              TestStandard = (int)CalStandard.ANSI_S31_1reaffirmed1989,
              Booth = booth,
              BoothId = booth.Id,
              FamilyId = booth.Id,
              LevelLimitType = (int)BoothLevelLimit.ANSI_S312_1989reaffirmed1989,
              FrequencyRange = (int)BoothLevelFrequencyRange.Range12_5HzTo8000Hz,
              Status = (int)RecordStatus.InActive,
              MeasuredThirdOctaveSPL = TaldeFen.ToByteArray(data.Measured3rdOctSpl),
              TestComments = string.Empty,
              CreatedOn = ts,
              LastModified = ts
            };

            db.BoothTestResults.Add(newRec);

            AddEquipmentUsedInTest(db, newRec, data);
            AddAmbientResults(db, newRec, data);

            try
            {
              // This is a synchronous save. A validation exception is caught, so the loop goes on
              // to the next row.
              scope.SaveChanges();
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
              var msg = ex.Message;
            }
          }
        }
      }
    }

    /// <summary>
    /// Reads a single struct of type T from a blob laid out as 20 leading bytes, then the struct
    /// bytes. If the payload is shorter than Marshal.SizeOf(T), the missing bytes are zero before
    /// conversion.
    /// </summary>
    private T ParseTestDataBlob<T>(byte[] data) where T : struct, ISupportByteArrayConversion
    {
      T rec = new T();

      byte[] buf = null;
      var bufSize = 0;

      System.Text.Encoding.ASCII.GetString(data, 0, 20);

      // The same offset-20 view as the equipment parser, so the blob must be at least 20 bytes
      // long.
      using (var ms = new MemoryStream(data, 20, data.Length - 20, true, true))
      {
        // The read size comes from the marshalled layout of T, not from any length stored in the
        // blob.
        bufSize = Marshal.SizeOf(rec);
        _ = ReadInfoBuffer(ms, bufSize, out buf);
      }

      // buf is always Marshal.SizeOf(T) bytes long, whatever count was read.
      rec = TaldeFen.ByteArrayToStruct<T>(buf);
      return rec;
    }

    /// <summary>
    /// Async twin of ParseTestDataBlob with the same layout and zero-fill on short input.
    /// </summary>
    private async Task<T> ParseTestDataBlobAsync<T>(byte[] data) where T : struct, ISupportByteArrayConversion
    {
      T rec = new T();
      var bufSize = 0;

      System.Text.Encoding.ASCII.GetString(data, 0, 20);

      Tuple<int, byte[]> result;

      using (var ms = new MemoryStream(data, 20, data.Length - 20, true, true))
      {
        bufSize = Marshal.SizeOf(rec);
        result = await ReadInfoBufferAsync(ms, bufSize).ConfigureAwait(false);
      }

      rec = TaldeFen.ByteArrayToStruct<T>(result.Item2);
      return rec;
    }

    /// <summary>
    /// Serializes a 2-D array as two dimension headers followed by the element bytes. For a 3×2
    /// array of 4-byte T, bufLen is 6*4 + 2*4 = 32. Bytes 0–3 hold dim1, 4–7 hold dim2, and 8–31
    /// hold the elements from TaldeFen.ToByteArray.
    /// </summary>
    private byte[] PrepareMultiDimArray<T>(T[,] array, int dim1, int dim2) where T : struct
    {
      var size = Marshal.SizeOf(typeof(T));
      var bufLen = (array.Length * size) + (2 * size); // +2 for storing dimensions
      var offset = 0;

      byte[] buf = new byte[bufLen];
      byte[] b = new byte[size];

      // BitConverter turns each int dimension into a 4-byte array, and size bytes are copied from
      // it. T must therefore be 4 bytes wide, or the copy does not match the header.
      var B1 = BitConverter.GetBytes(dim1);
      offset = 0;
      Buffer.BlockCopy(B1, 0, buf, offset, size);

      var B2 = BitConverter.GetBytes(dim2);
      offset = size;
      Buffer.BlockCopy(B2, 0, buf, offset, size);

      offset = 2 * size;
      // This copies array.Length * size bytes, the space left after the two header slots.
      Buffer.BlockCopy(TaldeFen.ToByteArray(array), 0, buf, offset, bufLen - offset);
      return buf;
    }

    /// <summary>
    /// Returns the customer whose trimmed, lower-cased name matches, or adds a new Active customer.
    /// A blank name becomes "Unknown Customer". The new record is only added to the context here;
    /// saving is left to the caller.
    /// </summary>
    private Customer AddCustomer(AudCalContext db, CustomerInfo item)
    {
      Customer newRec = null;
      var name = item.Name;

      if (string.IsNullOrWhiteSpace(name))
        name = "Unknown Customer";

      // The tracked local entities are searched first, so a customer added for an earlier row but
      // not yet saved is reused. The database is queried only when no local entity matches.
      var custRec = db.Customers.Local.FirstOrDefault(x => x.Name.Trim().ToLower() == name.Trim().ToLower());

      if (custRec == null)
        custRec = db.Customers.FirstOrDefault(x => x.Name.Trim().ToLower() == name.Trim().ToLower());

      newRec = custRec;

      if (newRec == null)
      {
        var ts = GetUnixTimestamp();

        // Only the trimmed name is stored. Lookups trim and lower-case both sides, so " Acme" and
        // "acme" resolve to the same record.
        newRec = new Customer
        {
          Id = GetNewId(KeyToken),
          Name = name.Trim(),
          RecordStatus = (int)RecordStatus.Active,
          CreatedOn = ts,
          LastModified = ts
        };

        db.Customers.Add(newRec);
      }

      return newRec;
    }

    /// <summary>
    /// Returns the location whose name matches, or adds a new Active one linked to cust. The
    /// location name comes from the customer info's Name, and a blank name becomes "Unknown
    /// Location". Matching uses the name alone, so cust is used only when a record is created.
    /// </summary>
    private Location AddLocation(AudCalContext db, CustomerInfo item, Customer cust)
    {
      Location newRec = null;
      var name = item.Name;

      if (string.IsNullOrWhiteSpace(name))
        name = "Unknown Location";

      // The same two-step lookup as AddCustomer: tracked locations first, then the database.
      var locRec = db.Locations.Local.FirstOrDefault(x => x.Name.Trim().ToLower() == name.Trim().ToLower());

      if (locRec == null)
        locRec = db.Locations.FirstOrDefault(x => x.Name.Trim().ToLower() == name.Trim().ToLower());

      newRec = locRec;

      if (newRec == null)
      {
        var ts = GetUnixTimestamp();

        // Only the two address lines come from the legacy data. City, state, postal code and the
        // contact fields start as empty strings.
        newRec = new Location
        {
          Id = GetNewId(KeyToken),
          Name = name.Trim(),
          Address1 = item.Location1,
          Address2 = item.Location2,
          City = string.Empty,
          State = string.Empty,
          PostalCode = string.Empty,
          ContactName = string.Empty,
          ContactEmail = string.Empty,
          ContactPhone = string.Empty,
          Customer = cust,
          CustomerId = cust.Id,
          RecordStatus = (int)RecordStatus.Active,
          CreatedOn = ts,
          LastModified = ts
        };

        db.Locations.Add(newRec);
      }

      return newRec;
    }
  }
}
