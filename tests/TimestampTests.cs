/*
 * Tests both time-stamp servers, 002_PoskytovatelCasovejPeciatky with "-s heslo" and
 * 005_TimeStampServer with no arguments, which answer on port 7778. SignatureVerifies checks an
 * RSA-PSS signature with SHA-512. The signed data is the serial number, the data hash, the
 * date-time and the certificate's DER bytes, fed in that order. NetworkServerTests reuses it to
 * check the timestamps that SiS passes back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.X509;
using Xunit;

public class TimestampTests
{
    // true when the timestamp's signature verifies with its certificate's key
    public static bool SignatureVerifies(XElement timestamp)
    {
        // The certificate in the timestamp supplies both the verifying key and the last signed
        // part.
        byte[] cert = Convert.FromBase64String(timestamp.Element("certificate").Value);
        var signer = new PssSigner(new RsaEngine(), new Sha512Digest());
        signer.Init(false, new X509CertificateParser().ReadCertificate(cert).GetPublicKey());
        // The parts are fed to the signer in this order; any other order or encoding gives a
        // different digest, and verification fails.
        foreach (byte[] part in new[] { Encoding.ASCII.GetBytes(timestamp.Element("serialNumber").Value),
            Convert.FromBase64String(timestamp.Element("dataHash").Value),
            Encoding.ASCII.GetBytes(timestamp.Element("dateTime").Value), cert })
            signer.BlockUpdate(part, 0, part.Length);
        return signer.VerifySignature(Convert.FromBase64String(timestamp.Element("signature").Value));
    }

    [Theory]
    [InlineData("002_PoskytovatelCasovejPeciatky", "-s heslo")]
    [InlineData("005_TimeStampServer", "")]
    public void EachRequestGetsASignedTimestampWithTheNextSerialNumber(string folder, string args)
    {
        string dir = Programs.Copy(folder);
        var server = Programs.Start(dir, args);
        try
        {
            Programs.WaitForPort(7778);
            // The request body is the raw 64-byte SHA-512 digest of "<vote />".
            byte[] hash = SHA512.Create().ComputeHash(Encoding.ASCII.GetBytes("<vote />"));
            XElement first = XElement.Parse(Encoding.ASCII.GetString(Programs.Send(7778, hash)));
            XElement second = XElement.Parse(Encoding.ASCII.GetString(Programs.Send(7778, hash)));

            // The provider echoes the submitted hash as base64 in dataHash.
            Assert.Equal(Convert.ToBase64String(hash), first.Element("dataHash").Value);
            Assert.True(SignatureVerifies(first));
            Assert.True(SignatureVerifies(second));
            // Serials increase by exactly one per request, and the file keeps the latest one: if
            // the first is 5, the second and the file both hold 6.
            Assert.Equal(long.Parse(first.Element("serialNumber").Value) + 1, long.Parse(second.Element("serialNumber").Value));
            Assert.Equal(second.Element("serialNumber").Value, File.ReadAllText(Path.Combine(dir, "maxSavedSerialNum.toss")));
        }
        finally
        {
            Programs.Stop(new[] { server });
        }
    }

    [Fact]
    public void AWrongPasswordEndsTheProvider()
    {
        // A wrong password makes the provider print this error.
        string output = Programs.Run(Programs.Copy("002_PoskytovatelCasovejPeciatky"), "-s zle");
        Assert.Contains("Chyba: Nespravne heslo", output);
    }
}
