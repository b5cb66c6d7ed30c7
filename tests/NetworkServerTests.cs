/*
 * Tests the network server in 004_SietovyServer on port 7777, which also needs the time-stamp
 * provider on port 7778. Envelope builds a third-envelope XML with fixed base64 contents and the
 * chosen identifier. Each test runs on fresh folder copies. Servers are always stopped in a
 * finally block, so a failed assertion leaves no process holding a port.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Xunit;

public class NetworkServerTests
{
    /// <summary>
    /// serialNumber is raw XML parsed as an element, so a caller can change the element's name as
    /// well as its value.
    /// </summary>
    static byte[] Envelope(byte[] identifier, string serialNumber = "<temporaryTOSSCertificateSerialNumber>103</temporaryTOSSCertificateSerialNumber>")
    {
        return Encoding.ASCII.GetBytes(new XElement("voteBallotThirdEnvelope",
            new XElement("voteBallotEncrypted", "c2lmcmE="),
            new XElement("voteBallotEncryptionKey", "a2x1Yw=="),
            XElement.Parse(serialNumber),
            new XElement("randomVoteIdentifier", Convert.ToBase64String(identifier))).ToString());
    }

    [Fact]
    public void VotesAreTakenSignedSavedAndMovedWhenTheRoundCloses()
    {
        string pcp = Programs.Copy("002_PoskytovatelCasovejPeciatky"), sis = Programs.Copy("004_SietovyServer");
        var servers = new[] { Programs.Start(pcp, "-s heslo"), Programs.Start(sis, "-s heslo") };
        try
        {
            // Both ports must be listening before a vote is sent, otherwise Send would fail on a
            // refused connection.
            Programs.WaitForPort(7778);
            Programs.WaitForPort(7777);
            // The blind-signature certificate's public key is used to check the signature on each
            // identifier.
            var key = (RsaKeyParameters)new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(sis, "blindSignatureCert.der"))).GetPublicKey();
            foreach (string text in new[] { "zaslepene NIH 1", "zaslepene NIH 2" })
            {
                byte[] identifier = Encoding.ASCII.GetBytes(text);
                XElement response = XElement.Parse(Encoding.ASCII.GetString(Programs.Send(7777, Envelope(identifier))));
                Assert.True(TimestampTests.SignatureVerifies(response.Element("timestamp")));
                // Raising the signature to the public exponent modulo the modulus must give back
                // the identifier's bytes read as an unsigned number. For "zaslepene NIH 1" that is
                // its ASCII bytes, so SiS signs exactly the bytes it was sent.
                BigInteger signature = new BigInteger(1, Convert.FromBase64String(response.Element("signatureNIH").Element("nihSignature").Value));
                Assert.Equal(new BigInteger(1, identifier), signature.ModPow(key.Exponent, key.Modulus));
            }
            // An envelope whose serial-number element has the wrong name gets an empty reply and
            // is not saved.
            Assert.Empty(Programs.Send(7777, Envelope(new byte[] { 1 }, "<wrongElement>103</wrongElement>")));

            string[] votes = Programs.Files(Path.Combine(sis, "votes"));
            // Only the two accepted votes are saved, as 1.xml and 2.xml in order of arrival.
            Assert.Equal(new[] { "1.xml", "2.xml" }, votes.Select(Path.GetFileName));
            XElement saved = XElement.Load(votes[0]);
            // The saved vote drops randomVoteIdentifier, and its timestamp serial is 1 because the
            // provider's folder is a fresh copy.
            Assert.Null(saved.Element("randomVoteIdentifier"));
            Assert.Equal("1", saved.Element("timestamp").Element("serialNumber").Value);
        }
        finally
        {
            Programs.Stop(servers);
        }

        // -z runs after the servers have stopped. It empties votes into votesForTransfer and
        // stores 3, the number after the last saved vote, in minSavedVotes.toss.
        Programs.Run(sis, "-z");
        Assert.Empty(Programs.Files(Path.Combine(sis, "votes")));
        Assert.Equal(new[] { "1.xml", "2.xml" }, Programs.Files(Path.Combine(sis, "votesForTransfer")).Select(Path.GetFileName));
        Assert.Equal("3", File.ReadAllText(Path.Combine(sis, "Data/minSavedVotes.toss")));
        // A second -z with an empty votes folder adds nothing, so the count stays at two.
        Programs.Run(sis, "-z");
        Assert.Equal(2, Programs.Files(Path.Combine(sis, "votesForTransfer")).Length);
    }

    [Fact]
    public void WithTheProviderDownTheVoteIsNotSaved()
    {
        string sis = Programs.Copy("004_SietovyServer");
        var server = Programs.Start(sis, "-s heslo");
        try
        {
            Programs.WaitForPort(7777);
            // With no provider on 7778 the vote gets an empty reply and an error in the output,
            // and nothing reaches the votes folder.
            Assert.Empty(Programs.Send(7777, Envelope(new byte[] { 1 })));
            Assert.Contains("Chyba: nie je mozne nadviazat spojenie s Poskytovatelom", Programs.Output(sis));
            Assert.Empty(Programs.Files(Path.Combine(sis, "votes")));
        }
        finally
        {
            Programs.Stop(new[] { server });
        }
    }

    [Fact]
    public void AWrongPasswordIsRefused()
    {
        // A wrong private-key password makes -s print this error.
        Assert.Contains("Chyba: Poskodeny alebo neexistujuci sukromny kluc (alebo heslo)", Programs.Run(Programs.Copy("004_SietovyServer"), "-s zle"));
    }
}
