/*
 * Drives the voting application's form through VotingApp. app[name] gives a control by name, Click
 * presses it, and Messages collects the shown messages. The Election fixture is shared by the
 * class and supplies the application folder, NIHs and a vote helper. Open decrypts envelopes with
 * the store's and the counting server's private keys. This lets a test see inside a created vote
 * without running those servers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using OpenSSL.Core;
using OpenSSL.Crypto;
using Xunit;

public class VotingApplicationTests : IClassFixture<Election>
{
    /// <summary>
    /// Shared by every test in the class; tests that change configuration copy their own folders
    /// instead.
    /// </summary>
    readonly Election election;

    public VotingApplicationTests(Election election)
    {
        this.election = election;
    }

    [Fact]
    public void AtStartTheCandidateListIsShownWithTheBlankVoteFirst()
    {
        using (var app = new VotingApp(election.App))
        {
            // The blank vote is the first item, ahead of the three candidates in their listed
            // order.
            Assert.Equal(new[] { "Prázdny hlas", "Jana Kovacova", "Peter Horvath", "Martin Novak" },
                ((ComboBox)app["candidateListSelector"]).Items.Cast<string>());
            Assert.True(app["candidateListSelector"].Visible);
        }
    }

    // Application.Exit ends Windows Forms for the whole domain, so the application starts in one of its own
    static void StartOffline()
    {
        // The folder comes from the domain's data, and the result goes back the same way. Messages
        // are joined by newlines, followed by the form's visibility, so the parent domain can
        // compare a single string.
        using (var app = new VotingApp((string)AppDomain.CurrentDomain.GetData("folder")))
            AppDomain.CurrentDomain.SetData("seen", string.Join("\n", app.Messages) + "\nvisible: " + app.Form.Visible);
    }

    [Fact]
    public void WithThePublishingServerDownTheApplicationSaysSoAndEnds()
    {
        string folder = Programs.Copy("006_VolebnaAplikacia");
        string config = Path.Combine(folder, "vaConfig.xml");
        // Rewriting :8080/ to :9/ points the publishing server at a port where nothing is expected
        // to listen.
        File.WriteAllText(config, File.ReadAllText(config).Replace(":8080/", ":9/"));
        // The new domain reuses the current setup, so the same assemblies load there.
        AppDomain domain = AppDomain.CreateDomain("offline", null, AppDomain.CurrentDomain.SetupInformation);
        domain.SetData("folder", folder);
        domain.DoCallBack(StartOffline);
        // The application shows the error and ends with its form hidden.
        Assert.Equal("Chyba: Publikačný server nie je dostupný.\nvisible: False", domain.GetData("seen"));
        AppDomain.Unload(domain);
    }

    [Fact]
    public void ANihIsGeneratedOrTypedToTwentyCharacters()
    {
        using (var app = new VotingApp(election.App))
        {
            // A generated NIH is 20 characters long, and the create button is shown.
            app.Click("buttonGenerateNIH");
            Assert.Equal(20, app["inputNIH"].Text.Length);
            Assert.True(app["buttonCreateVote"].Visible);
            // The button is visible only at exactly 20 characters: 19 hides it, and appending "0"
            // makes 20 and shows it again.
            app["inputNIH"].Text = "1234567890123456789";
            Assert.False(app["buttonCreateVote"].Visible);
            app["inputNIH"].Text += "0";
            Assert.True(app["buttonCreateVote"].Visible);
        }
    }

    // opens an envelope as DUH and the counting server do, with the key of that file
    static XElement Open(XElement envelope, string keyFile)
    {
        // OAEP-decrypts the envelope's key field with the PEM private key under password "heslo".
        byte[] keyAndIV = CryptoKey.FromPrivateKey(BIO.File(Path.Combine(Programs.Root, keyFile), "r"), "heslo").GetRSA()
            .PrivateDecrypt(Convert.FromBase64String(envelope.Element("voteBallotEncryptionKey").Value), RSA.Padding.OAEP);
        // Of the decrypted bytes, the first eight are passed as the IV and the rest as the
        // AES-256-CBC key. The plaintext is read as UTF-8 XML.
        return XElement.Parse(Encoding.UTF8.GetString(new CipherContext(Cipher.AES_256_CBC).Decrypt(
            Convert.FromBase64String(envelope.Element("voteBallotEncrypted").Value), keyAndIV.Skip(8).ToArray(), keyAndIV.Take(8).ToArray())));
    }

    [Fact]
    public void AVoteIsCreatedInItsThirdEnvelope()
    {
        using (var app = new VotingApp(election.App))
        {
            app.Click("buttonGenerateNIH");
            // The further arguments supply the voter's certificate file and password.
            app.Click("buttonCreateVote", Path.Combine(election.App, "voters/volic2.DER"), "heslo");
            // The created third envelope is saved as temp/lastSentVote.xml. It carries the typed
            // NIH and certificate serial 103.
            XElement vote = XElement.Load(Path.Combine(election.App, "temp/lastSentVote.xml"));
            Assert.Equal(app["inputNIH"].Text, vote.Element("randomVoteIdentifier").Value);
            Assert.Equal("103", vote.Element("temporaryTOSSCertificateSerialNumber").Value);
            Assert.True(app["buttonSendVote"].Visible);
            Assert.Empty(app.Messages);
            // the blank vote's ballot, inside the second and the first envelope
            string first = Encoding.ASCII.GetString(Convert.FromBase64String(Open(vote, "001_DocasneUloziskoHlasov/Certs/3.pem").Element("voteBallot").Value));
            Assert.Equal("Prázdny hlas", Open(XElement.Parse(first), "003_ScitaciServer/evotingKey.pem").Element("selectedChoice").Element("name").Value);
        }
    }

    [Fact]
    public void AWrongPasswordCreatesNoVoteAndGivesTheControlsBack()
    {
        using (var app = new VotingApp(election.App))
        {
            app.Click("buttonGenerateNIH");
            app.Click("buttonCreateVote", Path.Combine(election.App, "voters/volic2.DER"), "zle");
            // A wrong password gives exactly one error message, no send button, and re-enables
            // every input control.
            Assert.Equal(new[] { "Chyba: Hlas nebol vytvorený. Zlé heslo?" }, app.Messages);
            Assert.False(app["buttonSendVote"].Visible);
            Assert.True(new[] { "buttonCreateVote", "buttonGenerateNIH", "inputNIH", "candidateListSelector" }.All(name => app[name].Enabled));
        }
    }

    [Fact]
    public void AVoteThatSisDidNotTakeIsSentAgainWithItsNih()
    {
        string app = Programs.Copy("006_VolebnaAplikacia"), sis = Programs.Copy("004_SietovyServer");
        // Both configs move from 7777 to 7779, so the first send finds no server, and no other
        // test's SiS on 7777 can answer.
        foreach (string config in new[] { Path.Combine(app, "vaConfig.xml"), Path.Combine(sis, "sisConfig.xml") })
            File.WriteAllText(config, File.ReadAllText(config).Replace(">7777<", ">7779<"));
        using (var va = new VotingApp(app))
        {
            va.Click("buttonGenerateNIH");
            va.Click("buttonCreateVote", Path.Combine(app, "voters/volic1.DER"), "heslo");
            va.Click("buttonSendVote");
            // The failed send gives this message and leaves the vote ready to send again.
            Assert.Equal(new[] { "Chyba: Volebný server nie je dostupný." }, va.Messages);
            var server = Programs.Start(sis, "-s heslo");
            try
            {
                Programs.WaitForPort(7779);
                // The retry passes a receipt path. The receipt message shows the same NIH, which
                // proves the vote was resent with its original identifier.
                va.Click("buttonSendVote", Path.Combine(app, "temp/receipt.evote"));
                Assert.StartsWith("NIH: " + va["inputNIH"].Text + "\nTS S/N: ", va.Messages[1]);
            }
            finally
            {
                Programs.Stop(new[] { server });
            }
        }
    }

    [Fact]
    public void ASentVoteIsSavedBySisAndItsReceiptByTheApplication()
    {
        // Vote returns the path of the vote SiS saved; the application's receipt is read from
        // LastEvote.
        string saved = election.Vote("volic1", 2);
        XElement receipt = XElement.Load(election.LastEvote);
        // The receipt's signed NIH data decodes to the last NIH used, and its timestamp matches
        // the saved vote's element for element.
        Assert.Equal(election.Nihs.Last(), Encoding.ASCII.GetString(Convert.FromBase64String(receipt.Element("signatureNIH").Element("nihData").Value)));
        Assert.Equal(receipt.Element("timestamp").ToString(), XElement.Load(saved).Element("timestamp").ToString());
    }
}
