/*
 * Remembers which server certificates, keyed by fingerprint, have been accepted, and asks an
 * injected async callback about unknown ones. All state sits behind one lock, and
 * ValidateCertificate waits for the callback while holding it, so other callers of any member wait
 * until that answer arrives. Accepted fingerprints last for the object's lifetime or until
 * ClearAcceptedCertificates. A rejection is not recorded, so the same certificate is asked about
 * again next time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DrariTec.Droid
{
    public class CertificateValidator
    {
        /// <summary>
        /// Receives the certificate description text and returns true to accept it.
        /// </summary>
        private readonly Func<string, Task<bool>> _validateAsync;
        private readonly object _lockObj = new object();
        private readonly HashSet<string> _acceptedCertificates = new HashSet<string>();
        private readonly Dictionary<string, Task<bool>> _pendingValidations = new Dictionary<string, Task<bool>>();

        public CertificateValidator(Func<string, Task<bool>> validateAsync)
        {
            _validateAsync = validateAsync;
        }

        public bool IsCertificateAccepted(string certFingerprint)
        {
            lock (_lockObj)
            {
                return _acceptedCertificates.Contains(certFingerprint);
            }
        }

        /// <summary>
        /// Returns true at once for a fingerprint already accepted; otherwise it runs the callback
        /// synchronously and adds the fingerprint to the accepted set only when the answer is true.
        /// </summary>
        public bool ValidateCertificate(string certFingerprint, string certInfo)
        {
            lock (_lockObj)
            {
                // Check if already accepted
                if (_acceptedCertificates.Contains(certFingerprint))
                    return true;

                // Check if validation is already in progress
                if (_pendingValidations.TryGetValue(certFingerprint, out var existingTask))
                {
                    var result = existingTask.GetAwaiter().GetResult();
                    _pendingValidations.Remove(certFingerprint);
                    return result;
                }

                // Start new validation (synchronous blocking)
                var validationTask = _validateAsync(certInfo);
                _pendingValidations[certFingerprint] = validationTask;
                
                // Blocks the calling thread until the callback finishes; an exception from the
                // callback reaches the caller unwrapped.
                var isValid = validationTask.GetAwaiter().GetResult();
                _pendingValidations.Remove(certFingerprint);

                if (isValid)
                {
                    _acceptedCertificates.Add(certFingerprint);
                }

                return isValid;
            }
        }

        public void ClearAcceptedCertificates()
        {
            lock (_lockObj)
            {
                _acceptedCertificates.Clear();
            }
        }
    }
}
