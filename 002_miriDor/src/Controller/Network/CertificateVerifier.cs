/*
 * Decides whether a TLS server certificate is accepted, with a signature that fits the .NET remote
 * certificate validation callback. A certificate with no policy errors passes at once. One with
 * errors passes only if checking is switched off, or if the sender is an HttpWebRequest whose
 * exact address had a certificate registered beforehand and whose hash matches it. A successful
 * match removes the registration, so each registration covers one failing validation.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace miriDor.Controller.Network
{
    class CertificateVerifier
    {
        /// <summary>
        /// Static, keyed by absolute URI; registering an address again replaces its earlier
        /// certificate.
        /// </summary>
        static Dictionary<string, X509Certificate> expectedCertificates = new Dictionary<string, X509Certificate>();
        public static bool CertificateCheckDisabled { get; set; }

        public static void RegisterCustomCertificateCall(string address, X509Certificate cert)
        {
            expectedCertificates[address] = cert;
        }

        public static bool CheckCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                if (CertificateCheckDisabled)
                {
                    return true;
                }
                else
                {
                    if (sender is HttpWebRequest)
                    {
                        HttpWebRequest req = sender as HttpWebRequest;

                        // The key must equal AbsoluteUri exactly, so registering a differently
                        // written form of the same address finds nothing.
                        if (expectedCertificates.ContainsKey(req.Address.AbsoluteUri))
                        {
                            X509Certificate expectedCert = expectedCertificates[req.Address.AbsoluteUri];
                            byte[] expectedCertHash = expectedCert.GetCertHash();
                            byte[] certificateHash = certificate.GetCertHash();

                            // Hashes of different length reject at once; equal lengths are
                            // compared byte by byte, and the first difference rejects.
                            if (certificateHash.Length == expectedCertHash.Length)
                            {

                                for (int i = 0; i < certificateHash.Length; i++)
                                {
                                    if (certificateHash[i] != expectedCertHash[i])
                                    {
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                return false;
                            }

                            // After this, a later request to the same address that has policy
                            // errors is rejected unless it is registered again.
                            expectedCertificates.Remove(req.Address.AbsoluteUri);                    

                            return true;
                        }
                    }                    
                    // Other sender types and unregistered addresses are rejected.
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
    }
}
