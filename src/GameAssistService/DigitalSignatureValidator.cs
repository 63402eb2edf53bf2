using System;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security;

namespace GameAssistService
{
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
