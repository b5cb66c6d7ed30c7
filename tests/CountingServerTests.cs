/*
 * End-to-end tests of the counting server in 003_ScitaciServer, which reads votes from its Votes
 * and InvalidVotes folders and writes vysledky.txt and spracovaneNIH.txt. Input comes from the
 * temporary store: Count runs the store's -z and -p, copies both transfer folders across, and then
 * runs the counting server's -s. The class is in the "votes" collection, so it shares the
 * CastVotes fixture with TemporaryStoreTests. It also reuses that class's Duh helper to build a
 * store folder from chosen cast votes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[Collection("votes")]
public class CountingServerTests
{
    /// <summary>
    /// Votes cast once for the collection; Votes and Nihs are indexed in the order the votes were
    /// cast.
    /// </summary>
    readonly CastVotes cast;

    public CountingServerTests(CastVotes cast)
    {
        this.cast = cast;
    }

    // DUH's -z and -p on the votes in its folder, what they give carried to the counting server, and its -s
    static string Count(string duh)
    {
        // Store order matters: -z must process IncomingVotes before -p can fill VotesForTransfer
        // and InvalidVotesForTransfer.
        Programs.Run(duh, "-z heslo");
        Programs.Run(duh, "-p");
        string scs = Programs.Copy("003_ScitaciServer");
        foreach (string vote in Programs.Files(Path.Combine(duh, "VotesForTransfer")))
            File.Copy(vote, Path.Combine(scs, "Votes", Path.GetFileName(vote)));
        foreach (string vote in Programs.Files(Path.Combine(duh, "InvalidVotesForTransfer")))
            File.Copy(vote, Path.Combine(scs, "InvalidVotes", Path.GetFileName(vote)));
        Programs.Run(scs, "-s heslo");
        return scs;
    }

    // volic1's newest vote and volic2's vote are counted; the NIHs of all three are listed
    void AssertCounted(string scs)
    {
        // The first line is a dated heading, so only the lines after it are compared exactly.
        string[] results = File.ReadAllLines(Path.Combine(scs, "vysledky.txt"));
        Assert.StartsWith("Vysledky volieb zo dna ", results[0]);
        // Candidates are expected in a fixed order, with the invalid-vote count first; votes 0 to
        // 2 give one vote each to Horvath and Novak.
        Assert.Equal(new[] { "Neplatnych hlasov: 0", "Jana Kovacova: 0", "Peter Horvath: 1", "Martin Novak: 1" }, results.Skip(1));
        // Every NIH is listed, including the one whose vote was superseded. The file is expected
        // in the order Array.Sort gives, with its dated heading last rather than first.
        string[] nihs = cast.Nihs.Take(3).ToArray();
        Array.Sort(nihs);
        string[] list = File.ReadAllLines(Path.Combine(scs, "spracovaneNIH.txt"));
        Assert.Equal(nihs, list.Take(list.Length - 1));
        Assert.StartsWith("Zoznam spracovanych NIH zo dna ", list.Last());
    }

    [Fact]
    public void TheVotesAreCounted()
    {
        // Votes 0, 1 and 2 are the three whose NIHs AssertCounted expects.
        AssertCounted(Count(TemporaryStoreTests.Duh(cast, 0, 1, 2)));
    }

    [Fact]
    public void AWrongPasswordStopsItBeforeAnyCount()
    {
        string scs = Programs.Copy("003_ScitaciServer");
        // The error text is compared word for word, and no results file may exist afterwards.
        Assert.Contains("Chyba: Poskodeny alebo neexistujuci sukromny kluc (alebo heslo)", Programs.Run(scs, "-s zle"));
        Assert.False(File.Exists(Path.Combine(scs, "vysledky.txt")));
    }

    [Fact]
    public void WithoutVotesEveryCandidateHasNone()
    {
        string scs = Programs.Copy("003_ScitaciServer");
        // With empty Votes folders every count is zero; Skip(1) drops the dated heading.
        Programs.Run(scs, "-s heslo");
        Assert.Equal(new[] { "Neplatnych hlasov: 0", "Jana Kovacova: 0", "Peter Horvath: 0", "Martin Novak: 0" },
            File.ReadAllLines(Path.Combine(scs, "vysledky.txt")).Skip(1));
    }

    [Fact]
    public void TheWholeElection()
    {
        // SiS's -z moves the votes it saved into its lower-case votesForTransfer folder. They are
        // then fed into a store folder that has no votes of its own, so the whole chain from
        // network server to count is exercised.
        Programs.Run(cast.Sis, "-z");
        string duh = TemporaryStoreTests.Duh(cast);
        foreach (string vote in Programs.Files(Path.Combine(cast.Sis, "votesForTransfer")))
            File.Copy(vote, Path.Combine(duh, "IncomingVotes", Path.GetFileName(vote)));
        AssertCounted(Count(duh));
    }
}
