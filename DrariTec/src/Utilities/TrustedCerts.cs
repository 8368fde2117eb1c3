/*
 * Keeps trusted certificates as byte arrays in memory and mirrors them to trustedCerts.bin in the
 * program-data misc folder. The constructor loads the file and falls back to an empty list if it
 * cannot be read. Adding a new certificate or clearing the list rewrites the file on a background
 * task, so the write can finish after the call returns. Duplicates are detected by comparing byte
 * content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;

namespace DrariTec.Utilities
{
    /// <summary>
    /// Will be used to store and retrieve "trusted" https thumbprints
    /// </summary>
    public class TrustedCerts : ITrustCerts
    {
        private DataStore _dataSource;
        /// <summary>
        /// Exposes the live list; changes made through it are not saved until the next
        /// SerializeItems.
        /// </summary>
        public List<byte[]> CertList { get; private set; } = new List<byte[]>();

        public TrustedCerts()
        {
            var fileName = GetPathProgData.Misc("trustedCerts.bin");
            _dataSource = new DataStore(fileName);
            try
            {
                // OpenOrCreate creates an empty file on first run; if parsing fails, CertList
                // keeps its initial empty list.
                var certstream = _dataSource.GetStream(FileMode.OpenOrCreate, FileAccess.Read);
                CertList = certstream.BinaryDeserialize<List<byte[]>>();
            }
            catch
            {
                Console.WriteLine("Could not parse the trustedCerts.bin");
            }

            // Covers a deserializer that returns null, so CertList is never null.
            if (CertList == null)
                CertList = new List<byte[]>();
        }

        public void AddTrustedCert(byte[] cert)
        {

            // Compares byte content, so the same certificate arriving in a new array is not added
            // twice.
            if (!IsInList(cert))
            {
                CertList.Add(cert);
                // Fire-and-forget: write exceptions are not observed, and the list is saved as it
                // stands when the task runs.
                Task.Run(() => SerializeItems());
            }
        }

        public virtual bool IsInList(byte[] cert)
        {
            // Linear scan using SequenceEqual; it is virtual, so a subclass can change how
            // matching works.
            return CertList.Any(b => b.SequenceEqual(cert));
        }

        public void ClearCerts()
        {
            CertList.Clear();
            Task.Run(() => SerializeItems());
        }

        public void SerializeItems()
        {
            // FileMode.Create truncates the file, so each save replaces its whole content.
            var certstream = _dataSource.GetStream(FileMode.Create, FileAccess.ReadWrite);
            certstream.BinarySerialize(CertList);
        }


    }
}
