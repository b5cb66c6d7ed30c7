/*
 * Tests the temporary vote store in 001_DocasneUloziskoHlasov. Its -z with a password checks and
 * sorts IncomingVotes into VotesStorage, InvalidVotesForTransfer or back-waiting. Its -p keeps one
 * vote per voter in VotesForTransfer. Duh builds a fresh copy of the store folder seeded with
 * chosen cast votes, named <index>.xml, and CountingServerTests reuses it. The class is in the
 * "votes" collection to share the CastVotes fixture.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

[Collection("votes")]
public class TemporaryStoreTests
{
    readonly CastVotes cast;

    public TemporaryStoreTests(CastVotes cast)
    {
        this.cast = cast;
    }

    // a copy of DUH's folder with the cast votes of those numbers in IncomingVotes/ as <number>.xml
    public static string Duh(CastVotes cast, params int[] votes)
    {
        string duh = Programs.Copy("001_DocasneUloziskoHlasov");
        foreach (int i in votes)
            File.Copy(cast.Votes[i], Path.Combine(duh, "IncomingVotes", i + ".xml"));
        return duh;
    }

    /// <summary>
    /// Only file names are returned, so assertions stay independent of the temporary folder's path.
    /// </summary>
    static string[] Names(string folder, string pattern = "*.xml")
    {
        return Programs.Files(folder, pattern).Select(Path.GetFileName).ToArray();
    }

    [Fact]
    public void ChangingTheCertificateKeepsItsVotesAndLetsTheOthersWait()
    {
        string duh = Duh(cast, 0, 1, 2, 3);
        // 9.xml is vote 1 with its certificate serial 103 changed to 999, and 8.xml is an empty
        // vote element; both are expected to be refused.
        File.WriteAllText(Path.Combine(duh, "IncomingVotes/9.xml"), File.ReadAllText(cast.Votes[1]).Replace(">103<", ">999<"));
        File.WriteAllText(Path.Combine(duh, "IncomingVotes/8.xml"), "<vote />");
        Programs.Run(duh, "-z heslo");

        // The assertions show what -z leaves behind. There are two .tsl lists, 1001 and 1002, with
        // two lines in the first. Three vote files are stored as second envelopes. Vote 3 stays in
        // IncomingVotes, and the config's certificate count becomes 2.
        Assert.Equal(new[] { "1001.tsl", "1002.tsl" }, Names(Path.Combine(duh, "VotesStorage"), "*.tsl"));
        Assert.Equal(2, File.ReadAllLines(Path.Combine(duh, "VotesStorage/1001.tsl")).Length);
        Assert.Equal(3, Names(Path.Combine(duh, "VotesStorage")).Length);
        Assert.Equal("voteBallotSecondEnvelope", XElement.Load(Programs.Files(Path.Combine(duh, "VotesStorage"))[0]).Name);
        Assert.Equal(new[] { "3.xml" }, Names(Path.Combine(duh, "IncomingVotes")));
        Assert.Equal(new[] { "8.xml", "9.xml" }, Names(Path.Combine(duh, "InvalidVotesForTransfer")));
        Assert.Contains("<totalSisCertificateNumber>2</totalSisCertificateNumber>", File.ReadAllText(Path.Combine(duh, "duhConfig.xml")));
    }

    [Fact]
    public void TheTransferKeepsOneVotePerVoter()
    {
        string duh = Duh(cast, 0, 1, 2);
        // The first -z stores votes 0 to 2 before vote 3, volic2's next one, arrives.
        Programs.Run(duh, "-z heslo");
        // volic2's next vote, in the next round with DUH's next certificate
        File.Copy(cast.Votes[3], Path.Combine(duh, "IncomingVotes/3.xml"));
        Programs.Run(duh, "-z heslo");
        // The second round adds vote 3, giving four stored files.
        Assert.Equal(4, Names(Path.Combine(duh, "VotesStorage")).Length);
        // a vote that -z refused, under the name that -p would give first
        File.Copy(cast.Votes[4], Path.Combine(duh, "InvalidVotesForTransfer/1.xml"));
        // -p keeps two votes, one per voter, whose base64 content decodes to a first envelope.
        // Invalid holds three files: the two superseded votes plus the copied 1.xml, which is
        // therefore not overwritten. VotesStorage ends empty.
        Programs.Run(duh, "-p");

        string[] valid = Programs.Files(Path.Combine(duh, "VotesForTransfer"));
        Assert.Equal(2, valid.Length);
        string ballot = Encoding.ASCII.GetString(Convert.FromBase64String(XElement.Load(valid[0]).Value));
        Assert.Equal("voteBallotFirstEnvelope", XElement.Parse(ballot).Name);
        Assert.Equal(3, Names(Path.Combine(duh, "InvalidVotesForTransfer")).Length);
        Assert.Empty(Directory.GetFiles(Path.Combine(duh, "VotesStorage")));
    }

    [Theory]
    [InlineData("timestamp")]
    [InlineData("voter's signature")]
    public void AForgedVoteIsRefused(string forged)
    {
        // The timestamp case alters vote 0's timestamp serial to 999. The signature case uses vote
        // 4 unchanged, the cast vote with the forged voter signature.
        string duh = Duh(cast, forged == "timestamp" ? 0 : 4);
        if (forged == "timestamp")
        {
            string file = Path.Combine(duh, "IncomingVotes/0.xml");
            XDocument vote = XDocument.Load(file);
            vote.Root.Element("timestamp").Element("serialNumber").Value = "999";
            vote.Save(file);
        }
        Programs.Run(duh, "-z heslo");

        // Either forgery sends the single vote to InvalidVotesForTransfer and stores nothing.
        Assert.Single(Names(Path.Combine(duh, "InvalidVotesForTransfer")));
        Assert.Empty(Names(Path.Combine(duh, "VotesStorage")));
    }

    [Fact]
    public void AVoteThatTheCertificateCannotOpenIsListedWithItsTimestamp()
    {
        string duh = Duh(cast);
        // Vote 3's certificate serial 102 is rewritten to 103, so the vote names a certificate
        // that cannot decrypt it.
        File.WriteAllText(Path.Combine(duh, "IncomingVotes/3.xml"), File.ReadAllText(cast.Votes[3]).Replace(">102<", ">103<"));
        Programs.Run(duh, "-z heslo");

        string serialNumber = XElement.Load(cast.Votes[3]).Element("timestamp").Element("serialNumber").Value;
        // The undecryptable vote's timestamp serial starts falseVotesTimestampList.toss, followed
        // by a space, and the vote file itself goes to Invalid.
        Assert.StartsWith(serialNumber + " ", File.ReadAllText(Path.Combine(duh, "VotesForTransfer/falseVotesTimestampList.toss")));
        Assert.Empty(Names(Path.Combine(duh, "VotesStorage")));
        Assert.Equal(new[] { "3.xml" }, Names(Path.Combine(duh, "InvalidVotesForTransfer")));
    }

    [Fact]
    public void AWrongPasswordIsRefused()
    {
        // A wrong password shows up as an invalid current SiS certificate.
        Assert.Contains("Chyba: Neplatny alebo neexistujuci aktualny certifikat SiS", Programs.Run(Duh(cast), "-z zle"));
    }
}
