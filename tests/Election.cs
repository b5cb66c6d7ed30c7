using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

// What the voting application talks to, each started from a copy of its folder: the publishing server,
// the timestamp provider and SiS; and a copy of the application's own folder.
public class Election : IDisposable
{
    public readonly string Publishing = Programs.Copy("PublikacnyServer");
    public readonly string Pcp = Programs.Copy("002_PoskytovatelCasovejPeciatky");
    public readonly string Sis = Programs.Copy("004_SietovyServer");
    public readonly string App = Programs.Copy("006_VolebnaAplikacia");
    public readonly List<string> Nihs = new List<string>();
    readonly Process[] servers;

    public Election()
    {
        servers = new[] { Programs.Start(Publishing, "8080 --bind 127.0.0.1", "python3 -m http.server"),
            Programs.Start(Pcp, "-s heslo"), Programs.Start(Sis, "-s heslo") };
        Programs.WaitForPort(8080);
        Programs.WaitForPort(7778);
        Programs.WaitForPort(7777);
    }

    // the .evote file that the application saved for the last vote
    public string LastEvote { get; private set; }

    // votes in the application for the candidate at that index as the voter voters/<voter>.DER;
    // gives back the vote as SiS saved it
    public string Vote(string voter, int candidate)
    {
        using (var app = new VotingApp(App))
        {
            ((ComboBox)app["candidateListSelector"]).SelectedIndex = candidate;
            app.Click("buttonGenerateNIH");
            app.Click("buttonCreateVote", Path.Combine(App, "voters", voter + ".DER"), "heslo");
            LastEvote = Path.Combine(App, "temp", Nihs.Count + ".evote");
            app.Click("buttonSendVote", LastEvote);
            Assert.StartsWith("NIH: " + app["inputNIH"].Text + "\nTS S/N: ", app.Messages[0]);
            Nihs.Add(app["inputNIH"].Text);
        }
        return Path.Combine(Sis, "votes", File.ReadAllText(Path.Combine(Sis, "Data/maxSavedVotes.toss")) + ".xml");
    }

    public void Dispose()
    {
        Programs.Stop(servers);
    }
}

// Votes cast in the application and saved by SiS, kept in Votes[]: 0 volic1 for candidate 1, 1 volic2 for 2,
// 2 volic1 again for 3, 3 volic2 for another of DUH's certificates, 4 with a key that does not fit its certificate.
public class CastVotes : Election
{
    public readonly List<string> Votes = new List<string>();

    readonly string kept = Directory.CreateDirectory(Path.Combine(Programs.Temp, Guid.NewGuid().ToString("N"))).FullName;

    public CastVotes()
    {
        Keep(Vote("volic1", 1));
        Keep(Vote("volic2", 2));
        Keep(Vote("volic1", 3));
        string cert = Path.Combine(Publishing, "thirdEnvelopeCert.der");
        File.Copy(cert, cert + ".current");
        File.Copy(Path.Combine(Programs.Root, "001_DocasneUloziskoHlasov/Certs/2.der"), cert, true);
        Keep(Vote("volic2", 1));
        File.Copy(cert + ".current", cert, true);
        File.Copy(Path.Combine(App, "voters/volic1.DER"), Path.Combine(App, "voters/mallory.DER"));
        File.Copy(Path.Combine(App, "voters/volic2.pem"), Path.Combine(App, "voters/mallory.pem"));
        Keep(Vote("mallory", 1));
    }

    void Keep(string vote)
    {
        Votes.Add(Path.Combine(kept, Votes.Count + ".xml"));
        File.Copy(vote, Votes[Votes.Count - 1]);
    }
}

[CollectionDefinition("votes")]
public class VotesCollection : ICollectionFixture<CastVotes>
{
}
