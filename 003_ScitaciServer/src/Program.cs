/*
 * Tallies encrypted election ballots into a results file and writes a sorted, de-duplicated list
 * of processed vote identifiers. Main reads file paths from the config, loads the XSD schemas and
 * the candidate list, then opens the RSA private key with the password given on the command line.
 * Each ballot file passes through three stages, each validated against its own schema: outer input
 * wrapper, inner encrypted envelope, decrypted ballot. The static fields are set once in Main, in
 * that order, before any ballot is read, and Validate_XML and decipherVote rely on them being
 * loaded.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Schema;
using System.IO;
using OpenSSL;
using OpenSSL.Core;
using OpenSSL.Crypto;

namespace ScitaciServer
{
    class Program
    {
        /// <summary>
        /// Relative name, so it is resolved against the process working directory, not the
        /// executable's folder.
        /// </summary>
        private static string configFile = "scsConfig.xml";
        private static String voteDecryptedSchemaFile;
        private static String voteEncryptedSchemaFile;
        private static String voteInputSchemaFile;
        private static String candidateListSchemaFile;
        private static String evotingCert;
        /// <summary>
        /// Set from the second command-line argument; used only to unlock the private key file
        /// named by evotingCert.
        /// </summary>
        private static String evotingCertPass;
        private static String votesDir;
        private static String invalidVotesDir;
        private static String resultsFile;
        private static String processedNIHFile;
        private static String candidateListFile;
        private static XDocument voteDecryptedSchema = null;
        private static XDocument voteInputSchema = null;
        private static XDocument candidateListSchema = null;
        private static XDocument voteEncryptedSchema = null;
        /// <summary>
        /// Shared by every ballot parse: DTDs are rejected, no external resources are resolved, and
        /// whitespace nodes are dropped. The config, schema and candidate-list files are loaded
        /// without these settings.
        /// </summary>
        private static XmlReaderSettings safeXmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };


        /// <summary>
        /// Takes ownership of the reader and disposes it after loading, so callers always pass a
        /// freshly created reader and must not reuse it.
        /// </summary>
        private static XDocument LoadSafe(XmlReader reader)
        {
            using (reader)
            {
                return XDocument.Load(reader);
            }
        }


        // Validacia XML suboru
        public static bool Validate_XML(XDocument validated_xml, XDocument xsd_schema)
        {
            // Any failure, whether a bad schema or the first validation error, yields false rather
            // than propagating.
            bool isValid = true;

            try
            {
                XmlSchemaSet schemaSet = new XmlSchemaSet();
                // The schema is round-tripped through a string so an already parsed XDocument can
                // feed XmlSchemaSet.
                schemaSet.Add(null, XmlReader.Create(new StringReader(xsd_schema.ToString())));
                // With a null handler, Validate throws on the first schema error, which the catch
                // turns into false.
                validated_xml.Validate(schemaSet, null, true);
            }
            catch (Exception)
            {
                isValid = false;
            }
            return isValid;
        }


        // Desifrovanie jedneho zo zoznamu hlasov
        private static XDocument decipherVote(XDocument vote, CryptoKey cert)
        {
            // Both elements are Base64 text; a missing element or malformed Base64 throws, and the
            // caller's catch handles it.
            byte[] data = Convert.FromBase64String(vote.XPathSelectElement("/voteBallotFirstEnvelope/voteBallotEncrypted").Value);
            byte[] key = Convert.FromBase64String(vote.XPathSelectElement("/voteBallotFirstEnvelope/voteBallotEncryptionKey").Value);

            // The RSA private key unwraps the symmetric key material with OAEP padding. The
            // resulting bytes are split into an IV prefix and key bytes, which drive AES-256-CBC
            // decryption of the ballot.
            OpenSSL.Crypto.RSA rsa = cert.GetRSA();
            byte[] decKeyWithInitVector = rsa.PrivateDecrypt(key, OpenSSL.Crypto.RSA.Padding.OAEP);
            CipherContext ctx = new CipherContext(Cipher.AES_256_CBC);
            byte[] initVector = new byte[8];
            Buffer.BlockCopy(decKeyWithInitVector, 0, initVector, 0, initVector.Length);
            byte[] decKey = new byte[256];
            Buffer.BlockCopy(decKeyWithInitVector, initVector.Length, decKey, 0, decKey.Length);
            byte[] clearText = ctx.Decrypt(data, decKey, initVector);
            // The plaintext is read as UTF-8 and parsed with the same restricted reader settings
            // as the raw ballot files.
            return LoadSafe(XmlReader.Create(new StringReader(Encoding.UTF8.GetString(clearText)), safeXmlSettings));
        }


        static void Main(string[] args)
        {
            Console.WriteLine("Scitaci server (ScS)");

            // nacitanie konfigu
            try
            {
                // Every element read below must exist, or Value on null throws and the program
                // stops with the config error.
                XDocument xConfig = XDocument.Load(configFile);

                voteDecryptedSchemaFile = xConfig.XPathSelectElement("/scsConfig/voteDecryptedSchemaFile").Value.Trim();
                voteEncryptedSchemaFile = xConfig.XPathSelectElement("/scsConfig/voteEncryptedSchemaFile").Value.Trim();
                voteInputSchemaFile = xConfig.XPathSelectElement("/scsConfig/voteInputSchemaFile").Value.Trim();
                candidateListSchemaFile = xConfig.XPathSelectElement("/scsConfig/candidateListSchemaFile").Value.Trim();
                evotingCert = xConfig.XPathSelectElement("/scsConfig/evotingKey").Value.Trim();
                votesDir = xConfig.XPathSelectElement("/scsConfig/votesDir").Value.Trim();
                invalidVotesDir = xConfig.XPathSelectElement("/scsConfig/invalidVotesDir").Value.Trim();
                resultsFile = xConfig.XPathSelectElement("/scsConfig/resultsFile").Value.Trim();
                processedNIHFile = xConfig.XPathSelectElement("/scsConfig/processedNIHFile").Value.Trim();
                candidateListFile = xConfig.XPathSelectElement("/scsConfig/candidateListFile").Value.Trim();
            }
            catch (Exception)
            {
                Console.WriteLine("Chyba: Poskodeny alebo neexistujuci konfiguracny subor {0}", configFile);
                return;
            }

            // kontrola parametrov
            if (args.Length > 0)
            {
                // Only one mode exists, and it needs exactly one extra argument, the key password.
                if (args[0] == "--spracuj-hlasy" || args[0] == "-s")
                {
                    if (args.Length == 2)
                    {
                        evotingCertPass = args[1];

                        // nacitanie schem
                        try
                        {
                            // These four schemas load in a fixed order, and the first failure ends
                            // the run before any ballot is touched.
                            candidateListSchema = XDocument.Load(candidateListSchemaFile);
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Chyba: Neplatna XML schema pre zoznam kandidatov");
                            return;
                        }

                        try
                        {
                            voteInputSchema = XDocument.Load(voteInputSchemaFile);
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Chyba: Neplatna XML schema pre vstupny subor z DUH");
                            return;
                        }

                        try
                        {
                            voteEncryptedSchema = XDocument.Load(voteEncryptedSchemaFile);
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Chyba: Neplatna XML schema pre zasifrovany hlas");
                            return;
                        }

                        try
                        {
                            voteDecryptedSchema = XDocument.Load(voteDecryptedSchemaFile);
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Chyba: Neplatna XML schema pre hlasovaci listok");
                            return;
                        }

                        // nacitanie a validacia zoznamu kandidatov
                        XDocument candidateList = XDocument.Load(candidateListFile);

                        // If the candidate list is invalid, nothing is counted and no output files
                        // are written.
                        if (!Validate_XML(candidateList, candidateListSchema))
                        {
                            Console.WriteLine("Chyba: Neplatny format zoznamu kandidatov");
                        }
                        else
                        {
                            // nacitanie elektronickeho certifikatu
                            CryptoKey cert;
                            try
                            {
                                // The key file is opened read-only and decrypted with the
                                // password; a wrong password or a missing file ends the run.
                                cert = CryptoKey.FromPrivateKey(BIO.File(evotingCert, "r"), evotingCertPass);
                            }
                            catch (Exception)
                            {
                                Console.WriteLine("Chyba: Poskodeny alebo neexistujuci sukromny kluc (alebo heslo) pre elektronicke volby");
                                return;
                            }

                            // nacitanie suborov s hlasmi
                            DirectoryInfo directory = new DirectoryInfo(votesDir);
                            // Only *.xml files directly in votesDir are read; subdirectories are
                            // ignored.
                            FileInfo[] voteFiles = directory.GetFiles("*.xml");

                            //inicializacia hlasov
                            int candidatesCount = Convert.ToInt32(candidateList.XPathEvaluate("count(/candidateList/candidate)"))+1;
                            int[] votes = new int[candidatesCount];
                            for (int i = 0; i < candidatesCount; i++)
                            {
                                votes[i] = 0;
                            }


                            // naskenovanie hlasov do pola
                            String date = DateTime.Now.ToString();
                            // Results are appended, so repeated runs accumulate blocks in the same
                            // file, each headed by its own timestamp.
                            File.AppendAllText(resultsFile, "Vysledky volieb zo dna " + date + ":\n");
                            foreach (FileInfo file in voteFiles)
                            {

                                try
                                {

                                    XDocument xVote = LoadSafe(XmlReader.Create(file.FullName, safeXmlSettings));

                                    // A ballot that fails any of the three schema checks is
                                    // skipped without being counted or recorded.
                                    if (!Validate_XML(xVote, voteInputSchema)) continue;


                                    // The inner ballot is Base64 text decoded as ASCII and parsed
                                    // again as a separate document.
                                    xVote = LoadSafe(XmlReader.Create(new StringReader(Encoding.ASCII.GetString(Convert.FromBase64String(xVote.XPathSelectElement("/voteBallot").Value))), safeXmlSettings));

                                    if (!Validate_XML(xVote, voteEncryptedSchema)) continue;

                                    xVote = decipherVote(xVote, cert);

                                    if (!Validate_XML(xVote, voteDecryptedSchema)) continue;

                                    int choice = int.Parse(xVote.XPathSelectElement("/voteBallot/selectedChoice/index").Value);

                                    // An index at or above candidatesCount is counted as invalid.
                                    // A negative index throws on the array access and ends up in
                                    // the catch, which also counts it as invalid.
                                    if (!(choice >= candidatesCount)) votes[choice]++;
                                    else votes[0]++;
                                    // The identifier is recorded only after the vote is tallied,
                                    // including votes tallied into slot 0 for an out-of-range
                                    // index.
                                    File.AppendAllText(processedNIHFile, xVote.XPathSelectElement("/voteBallot/randomVoteIdentifier").Value + "\n");
                                }
                                catch
                                {
                                    // Any exception, such as bad Base64, failed decryption or a
                                    // non-numeric index, adds one invalid vote.
                                    votes[0]++;
                                }

                            }
                            // These files go through the same three-stage decoding, but they only
                            // contribute identifiers and never affect the tally.
                            DirectoryInfo invalidVotesDirectory = new DirectoryInfo(invalidVotesDir);
                            FileInfo[] invalidVoteFiles = invalidVotesDirectory.GetFiles("*.xml");

                            // naskenovanie neplatnych nihov
                            foreach (FileInfo file in invalidVoteFiles)
                            {

                                try
                                {

                                    XDocument xVote = LoadSafe(XmlReader.Create(file.FullName, safeXmlSettings));

                                    if (!Validate_XML(xVote, voteInputSchema)) continue;


                                    xVote = LoadSafe(XmlReader.Create(new StringReader(Encoding.ASCII.GetString(Convert.FromBase64String(xVote.XPathSelectElement("/voteBallot").Value))), safeXmlSettings));

                                    if (!Validate_XML(xVote, voteEncryptedSchema)) continue;

                                    xVote = decipherVote(xVote, cert);

                                    if (!Validate_XML(xVote, voteDecryptedSchema)) continue;

                                    File.AppendAllText(processedNIHFile, xVote.XPathSelectElement("/voteBallot/randomVoteIdentifier").Value + "\n");
                                }
                                catch
                                {
                                    
                                }

                            }

                            // This step rewrites the identifier file as a sorted list without
                            // duplicates. The file is read whole, sorted, deleted, and then
                            // rebuilt line by line.
                            String[] processedNIHs = File.Exists(processedNIHFile) ? File.ReadAllLines(processedNIHFile) : new String[0];
                            Array.Sort(processedNIHs);
                            File.Delete(processedNIHFile);
                            String current = "";
                            foreach (String nih in processedNIHs)
                            {
                                // After sorting, equal identifiers sit next to each other, so
                                // comparing with the previous line removes repeats. Because
                                // current starts empty, an empty identifier line is also dropped.
                                if (current != nih)
                                {
                                    File.AppendAllText(processedNIHFile, nih + "\n");
                                    current = nih;
                                }
                            }
                            // The footer goes after the identifiers, so the next run reads it back
                            // in and sorts it along with them.
                            File.AppendAllText(processedNIHFile, "Zoznam spracovanych NIH zo dna " + date + ".\n");

                            // vysledky voleb
                            File.AppendAllText(resultsFile, "Neplatnych hlasov: " + votes[0] + "\n");
                            // Candidates are looked up by id attribute, so the list is expected to
                            // use ids 1 through n. A missing id makes Value throw, and this loop
                            // has no catch.
                            for (int i = 1; i <candidatesCount; i++)
                            {
                                File.AppendAllText(resultsFile, candidateList.XPathSelectElement("/candidateList/candidate[@id = " + i + "]/name").Value.Trim() + ": " + votes[i] + "\n");
                            }
                        }

                    }
                    else
                    {
                        // Reached when the mode flag is given but the password is missing or there
                        // are extra arguments.
                        Console.WriteLine("Nezadany parameter\n\nDostupne parametre:\n --spracuj-hlasy (-s) <heslo pre elektronicke volby>");
                    }
                }
                else
                {
                    Console.WriteLine("Neznamy parameter\n\nDostupne parametre:\n --spracuj-hlasy (-s) <heslo pre elektronicke volby>");
                }
            }
            else
            {
                Console.WriteLine("Nezadany parameter\n\nDostupne parametre:\n --spracuj-hlasy (-s) <heslo pre elektronicke volby>");
            }
        }
    }
}
