/*
 * Checks two DigitalSignatureValidator helpers: IsSymbolicLink on a real link, a plain file and a
 * missing path, and AreSignedWithSameCertificate, which must hold only when both files carry the
 * exe's signer.
 */
using System.IO;

using GameAssistService;

using Xunit;

namespace EgHwProbeApp.Tests
{
    public class DigitalSignatureValidatorTests
    {
        [Fact]
        public void IsSymbolicLinkForALinkAndForAPathThatCannotBeChecked()
        {
            string folder = Probe.NewFolder();
            File.WriteAllText(Path.Combine(folder, "plain.txt"), "plain");
            Probe.Shell(folder, "ln -s plain.txt link.txt");

            Assert.True(DigitalSignatureValidator.IsSymbolicLink(Path.Combine(folder, "link.txt")));
            Assert.False(DigitalSignatureValidator.IsSymbolicLink(Path.Combine(folder, "plain.txt")));
            // A path that does not exist counts as a link, so a missing file is refused as if it
            // were one.
            Assert.True(DigitalSignatureValidator.IsSymbolicLink(Path.Combine(folder, "missing.txt")));
        }

        [Fact]
        public void AreSignedWithSameCertificateOnlyForTheSameSigner()
        {
            Assert.True(DigitalSignatureValidator.AreSignedWithSameCertificate(Probe.Exe, Probe.SignedWrapper));
            Assert.False(DigitalSignatureValidator.AreSignedWithSameCertificate(Probe.Exe, Probe.SignedWithAnotherCertificate(Probe.Unsigned)));
            Assert.False(DigitalSignatureValidator.AreSignedWithSameCertificate(Probe.Exe, Probe.Unsigned));
            // Two unsigned files do not match, even though neither has a certificate.
            Assert.False(DigitalSignatureValidator.AreSignedWithSameCertificate(Probe.Unsigned, Probe.Unsigned));
        }
    }
}
