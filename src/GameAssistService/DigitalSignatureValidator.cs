using System;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security;

namespace GameAssistService
{
    /// <summary>
    /// Checks that guard the files this program loads: no symbolic link, and the same Authenticode
    /// signer as the program itself.
    /// </summary>
    public static class DigitalSignatureValidator
    {
        // A path that cannot be checked counts as a link, so the caller refuses it.
        public static bool IsSymbolicLink(string path)
        {
            try
            {
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch
            {
                return true;
            }
        }

        // True only when both files carry an Authenticode signer and the two certificates are the
        // same one. The certificates' trust chains are not checked.
        public static bool AreSignedWithSameCertificate(string path1, string path2)
        {
            CertificateExtractionResult first = ExtractCertificate(path1);
            CertificateExtractionResult second = ExtractCertificate(path2);
            return (first.Result == CertificateResult.Success) && (second.Result == CertificateResult.Success)
                && (first.CertificateInfo?.Thumbprint == second.CertificateInfo?.Thumbprint);
        }

        private static CertificateExtractionResult ExtractCertificate(string path)
        {
            CertificateExtractionResult extraction = new CertificateExtractionResult();
            try
            {
                X509Certificate certificate = X509Certificate.CreateFromSignedFile(path);
                extraction.CertificateInfo = new CertificateInfo { Thumbprint = certificate.GetCertHashString() };
                extraction.Result = CertificateResult.Success;
            }
            catch (Exception ex)
            {
                // An unsigned or unreadable file has no signer to compare.
                extraction.Result = CertificateResult.Error;
                extraction.ErrorMessage = ex.Message;
            }
            return extraction;
        }
    }

    public enum CertificateResult
    {
        Success,
        Error
    }

    // No signature type is told apart yet.
    public enum SignatureType
    {
    }

    /// <summary>
    /// Holds the outcome of reading a certificate. CertificateInfo and ErrorMessage are nullable,
    /// so either may be absent depending on Result.
    /// </summary>
    public class CertificateExtractionResult
    {
        public CertificateResult Result
        {
            get;
            set;
        }

        public CertificateInfo? CertificateInfo
        {
            get;
            set;
        }

        public string? ErrorMessage
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Pairs the kind of signature found with the certificate details, which may be null.
    /// </summary>
    public class SignatureStatus
    {
        public SignatureType Type
        {
            get;
            set;
        }

        public CertificateInfo? CertInfo
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Plain certificate details. Nothing in this class checks that NotBefore is earlier than
    /// NotAfter; IsValid is whatever the producer sets.
    /// </summary>
    public class CertificateInfo
    {
        public string? Thumbprint
        {
            get;
            set;
        }

        public string? Subject
        {
            get;
            set;
        }
        
        public string? Issuer
        {
            get;
            set;
        }
        
        public string? SerialNumber
        {
            get;
            set;
        }

        public DateTime NotBefore
        {
            get;
            set;
        }
        
        public DateTime NotAfter
        {
            get;
            set;
        }
        
        public bool IsValid
        {
            get;
            set;
        }
    }
}
