/*
 * Processes encrypted vote envelopes in one of two modes chosen by the first command-line
 * argument. Startup reads file paths and a certificate count from duhConfig.xml and loads the root
 * certificate's public key. In "-z" mode it loads the current private key and the serial numbers
 * of every certificate file. It then walks IncomingVotes in random order: envelopes addressed to
 * the current certificate are decrypted, schema-checked and signature-verified, then stored in
 * VotesStorage as an XML file plus one line in a per-voter .tsl index. Envelopes for other active
 * certificates wait for the next round, and the rest are moved to InvalidVotesForTransfer. In "-p"
 * mode each .tsl index picks one stored vote per voter for VotesForTransfer, and the leftovers go
 * to InvalidVotesForTransfer. All shared state lives in static fields that Main fills before the
 * helpers read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto;
using OpenSSL.Core;
using OpenSSL.Crypto;
using OpenSSL.X509;
using System.Xml.Schema;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;

namespace DocasneUloziskoHlasov
{
    /// <summary>
    /// Holds all state in static fields, so the helpers depend on Main having set the relevant
    /// fields for the chosen mode first.
    /// </summary>
    class Program
    {
        /// <summary>
        /// XSD paths read from the config file; the matching XDocument fields below are loaded from
        /// them only inside the mode that needs them.
        /// </summary>
        private static string voteInputSchemaFile;
        private static string voteDecryptedSchemaFile;
        private static string voteDecryptedWithTimeStampSchemaFile;
        /// <summary>
        /// Number of certificate files in Certs; the same number also names the current private key
        /// file, Certs/&lt;n&gt;.pem.
        /// </summary>
        private static int totalSisCertificateNumber;
        private static string caRootCertPublicKeyFile;
        private static string activeCertPass;
        private static string temporaryCertificateFile;
        /// <summary>
        /// Relative to the working directory; read at startup and rewritten after a "-z" run with
        /// the count lowered by one.
        /// </summary>
        private static string configFile = "duhConfig.xml";

        /// <summary>
        /// Filled from Certs/n.der down to Certs/1.der, so index 0 holds the serial of the current
        /// certificate, the one whose private key is loaded.
        /// </summary>
        private static int[] activeCertificatesSN;
        /// <summary>
        /// Private key loaded from the password-protected .pem file; decipherVote uses it to unwrap
        /// each envelope's symmetric key.
        /// </summary>
        private static CryptoKey temporaryCertificate;
        /// <summary>
        /// Every certificate check in verifyCertificate uses this key, so it is loaded before
        /// either mode runs.
        /// </summary>
        private static CryptoKey caRootCertPublicKey;
        /// <summary>
        /// Loaded only in "-z" mode; decipherVote reads voteDecryptedSchema directly, so it must be
        /// set before any decryption.
        /// </summary>
        private static XDocument voteInputSchema;
        private static XDocument voteDecryptedSchema;
        private static XDocument voteDecryptedWithTimeStampSchema;

        //vrati nahodny subor s definovanou priponou zo zadaneho adresara
        private static string getRandomFile(string path, string extension)
        {
            // Stays null when the path is empty or anything throws; with no matching files,
            // ElementAt(0) throws and the method returns null.
            string randomFileName = null;

            if (!String.IsNullOrEmpty(path))
            {
                try
                {
                    DirectoryInfo directory = new DirectoryInfo(path);
                    // The file extension is lowercased before comparing, so callers must pass a
                    // lowercase extension with its dot, such as ".xml", which also matches
                    // "A.XML"; only the top level of the directory is searched.
                    IEnumerable<FileInfo> files = directory.GetFiles("*.*").Where(f => f.Extension.ToLower() == extension);
                    SecureRandom random = new SecureRandom();
                    // The upper bound is exclusive, so with three matching files the index is 0, 1
                    // or 2.
                    randomFileName = files.ElementAt(random.Next(0, files.Count())).FullName;
                }
                catch
                {

                }
            }
            return randomFileName;
        }

        /// <summary>
        /// Converts OpenSSL's colon-separated hex text into a BouncyCastle BigInteger, for example
        /// "01:00:01" becomes "010001", which is 65537; it returns null when the text cannot be
        /// parsed.
        /// </summary>
        public static BigInteger opensslBigToBigInteger(string opensslInt)
        {
            try
            {
                string temp = opensslInt.Replace(":", "");
                // Strips the line breaks and indentation OpenSSL puts into long values, so the
                // remaining text is plain hexadecimal.
                temp = Regex.Replace(temp, "\\s+", "");
                return new BigInteger(temp, 16);
            }
            catch
            {
                return null;
            }
         }

        //dekodovanie obalku s hlasom
        private static XDocument decipherVote(XDocument vote, CryptoKey cert)
        {
            // Both reads sit outside the try, so a missing element or bad base64 throws to the
            // caller instead of returning null.
            byte[] votersInputData = Convert.FromBase64String(vote.XPathSelectElement("/voteBallotThirdEnvelope/voteBallotEncrypted").Value);
            byte[] encryptedKeyWithInitVector = Convert.FromBase64String(vote.XPathSelectElement("/voteBallotThirdEnvelope/voteBallotEncryptionKey").Value);

            try
            {
                OpenSSL.Crypto.RSA rsa = cert.GetRSA();

                // The RSA private key unwraps, with OAEP padding, a blob that carries both the
                // initialization vector and the AES key.
                byte[] decKeyWithInitVector = rsa.PrivateDecrypt(encryptedKeyWithInitVector, OpenSSL.Crypto.RSA.Padding.OAEP);
                CipherContext ctxAes = new CipherContext(Cipher.AES_256_CBC);

                // The blob is split by position: its first 8 bytes go to initVector and the next
                // 256 bytes to decKey, so a blob shorter than 264 bytes makes BlockCopy throw and
                // the method return null.
                byte[] initVector = new byte[8];
                Buffer.BlockCopy(decKeyWithInitVector, 0, initVector, 0, initVector.Length);
                byte[] decKey = new byte[256];
                Buffer.BlockCopy(decKeyWithInitVector, initVector.Length, decKey, 0, decKey.Length);

                byte[] decryptedVote = ctxAes.Decrypt(votersInputData, decKey, initVector);

                // The plaintext is read as ASCII XML and must match the second-envelope schema
                // before anything else happens.
                XDocument decipheredVote = XDocument.Parse(Encoding.ASCII.GetString(decryptedVote));
                if (!Validate_XML(decipheredVote, voteDecryptedSchema))
                    return null;

                // Copies the third envelope's timestamp after the root's last child, so the result
                // can pass the timestamp-bearing schema that the caller checks next.
                decipheredVote.Root.LastNode.AddAfterSelf(vote.XPathSelectElement("/voteBallotThirdEnvelope/timestamp"));
                return decipheredVote;
            }
            catch
            {
                // A null result makes the caller's Validate_XML call fail, so the vote is logged
                // as rejected.
                return null;
            }
        }

        //overenie pravosti ceritifkatu
        private static bool verifyCertificate(X509Certificate inputCert)
        {
            // Checks only that the certificate is signed by the root key loaded in Main.
            return inputCert.Verify(caRootCertPublicKey);
        }

        //overenie casovej peciatky
        private static bool verifyTimestamp(XDocument vote)
        {
            X509Certificate timestampCert;
            // The timestamp certificate arrives as base64 DER; it is written into a memory BIO
            // because FromDER reads from a BIO.
            BIO cert = BIO.MemoryBuffer();

            try
            {
                cert.Write(Convert.FromBase64String(vote.XPathSelectElement("/voteBallotSecondEnvelope/timestamp/certificate").Value));
                timestampCert = X509Certificate.FromDER(cert);
            }
            catch
            {
                return false;
            }

            // The timestamp signature is checked only after its certificate chains to the root
            // key.
            if (!verifyCertificate(timestampCert))
                return false;

            try
            {
                OpenSSL.Crypto.RSA rsa = timestampCert.PublicKey.GetRSA();

                //casova peciatka je podpisana cez seriove cislo, hash dat, cas a certifikat
                byte[] serialNumber = Encoding.ASCII.GetBytes(vote.XPathSelectElement("/voteBallotSecondEnvelope/timestamp/serialNumber").Value);
                // The signed data is built from element texts: serial number and dateTime as ASCII
                // bytes, dataHash base64-decoded, plus the certificate's DER bytes.
                byte[] dataHash = Convert.FromBase64String(vote.XPathSelectElement("/voteBallotSecondEnvelope/timestamp/dataHash").Value);
                byte[] dateTime = Encoding.ASCII.GetBytes(vote.XPathSelectElement("/voteBallotSecondEnvelope/timestamp/dateTime").Value);
                byte[] certificate = timestampCert.DER;
                byte[] signature = Convert.FromBase64String(vote.XPathSelectElement("/voteBallotSecondEnvelope/timestamp/signature").Value);

                // Rebuilds the public key for BouncyCastle from OpenSSL's hex text of the modulus
                // and exponent; any failure in the conversion ends in the catch and returns false.
                RsaKeyParameters rsaKeyParameters = new RsaKeyParameters(false, opensslBigToBigInteger(rsa.PublicModulus.ToString()), opensslBigToBigInteger(rsa.PublicExponent.ToString()));

                // RSA-PSS with SHA-512 in verify mode (Init with false).
                PssSigner signer = new PssSigner(new RsaEngine(), new Sha512Digest());
                signer.Init(false, rsaKeyParameters);
                // The updates must run in this order (serial, hash, dateTime, certificate),
                // because the signature covers their concatenation in exactly that sequence.
                signer.BlockUpdate(serialNumber, 0, serialNumber.Length);
                signer.BlockUpdate(dataHash, 0, dataHash.Length);
                signer.BlockUpdate(dateTime, 0, dateTime.Length);
                signer.BlockUpdate(certificate, 0, certificate.Length);

                //overenie platnosti podpisu pomocou verejneho klucu casovej peciatky
                if (!signer.VerifySignature(signature))
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        //overenie neporusenosti obalku s presunovanym hlasom
        private static bool verifyVote(XDocument vote)
        {
            X509Certificate voterInputCert;
            BIO cert = BIO.MemoryBuffer();

            // This write sits outside the try, so a missing voterSignCertificate element throws to
            // the caller rather than returning false.
            cert.Write(Convert.FromBase64String(vote.XPathSelectElement("/voteBallotSecondEnvelope/voterSignCertificate").Value));
            try
            {
                voterInputCert = X509Certificate.FromDER(cert);
            }
            catch
            {
                return false;
            }

            // Order of checks: voter certificate against the root key, then the timestamp, and
            // only then the ballot signature; the first failure returns false.
            if (!verifyCertificate(voterInputCert))
                return false;

            if (!verifyTimestamp(vote))
                return false;

            try
            {
                OpenSSL.Crypto.RSA rsa = voterInputCert.PublicKey.GetRSA();

                //digitalny podpis 2. obalky doruceny od volica
                byte[] signature = Convert.FromBase64String(vote.XPathSelectElement("/voteBallotSecondEnvelope/voteBallotSignature").Value);
                //hlasovaci listok 2. obalky
                byte[] voteBallot = Convert.FromBase64String(vote.XPathSelectElement("/voteBallotSecondEnvelope/voteBallot").Value);

                RsaKeyParameters rsaKeyParameters = new RsaKeyParameters(false, opensslBigToBigInteger(rsa.PublicModulus.ToString()), opensslBigToBigInteger(rsa.PublicExponent.ToString()));

                PssSigner signer = new PssSigner(new RsaEngine(), new Sha512Digest());
                signer.Init(false, rsaKeyParameters);
                // The voter's signature covers only the base64-decoded voteBallot bytes, not the
                // timestamp.
                signer.BlockUpdate(voteBallot, 0, voteBallot.Length);

                //overenie platnosti podpisu pomocou verejneho klucu
                if (!signer.VerifySignature(signature))
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        //vrati true, ak je validovaney subor vo formate xml a splna danu schemu
        public static bool Validate_XML(XDocument validated_xml, XDocument xsd_schema)
        {
            // Returns false for any exception, which includes a null document, a malformed schema
            // and the first validation error.
            Boolean isValid = true;
            try
            {
                XmlSchemaSet sc = new XmlSchemaSet();
                // The schema set is rebuilt from the schema's text on every call.
                sc.Add(null, System.Xml.XmlReader.Create(new StringReader(xsd_schema.ToString())));
                // With a null handler the first validation error throws; the final true attaches
                // schema information to the validated document.
                validated_xml.Validate(sc, null, true);
            }
            catch
            {
                isValid = false;
            }
            return isValid;
        }

        static void Main(string[] args)
        {
            Console.WriteLine("Docasne Ulozisko Hlasov (DUH)");

            try
            {
                // A missing file, missing element or non-numeric count all land in the catch
                // below.
                XDocument duhConfigXMLDoc = XDocument.Load(configFile);

                voteDecryptedSchemaFile = duhConfigXMLDoc.XPathSelectElement("/duhConfig/voteDecryptedSchemaFile").Value.Trim();
                voteDecryptedWithTimeStampSchemaFile = duhConfigXMLDoc.XPathSelectElement("/duhConfig/voteDecryptedWithTimeStampSchemaFile").Value.Trim();
                voteInputSchemaFile = duhConfigXMLDoc.XPathSelectElement("/duhConfig/voteInputSchemaFile").Value.Trim();
                // This count n both sizes activeCertificatesSN and names the current key file
                // Certs/n.pem.
                totalSisCertificateNumber = int.Parse(duhConfigXMLDoc.XPathSelectElement("/duhConfig/totalSisCertificateNumber").Value.Trim());

                caRootCertPublicKeyFile = duhConfigXMLDoc.XPathSelectElement("/duhConfig/caRootCertPublicKeyFile").Value.Trim();

                //priradim poradie aktualne posledneho certifikatu z adresara Certs
                temporaryCertificateFile = "Certs/" + totalSisCertificateNumber + ".pem";
            }
            catch
            {
                Console.WriteLine("Chyba: Poskodeny alebo neexistujuci konfiguracny subor duhConfig.xml");
                return;
            }

            if (args.Length > 0)
            {
                try
                {
                    // Only the public key of the DER root certificate is kept.
                    caRootCertPublicKey = X509Certificate.FromDER(BIO.File(caRootCertPublicKeyFile, "r")).PublicKey;
                }
                catch
                {
                    Console.WriteLine("Chyba: Neplatny alebo neexistujuci korenovy certifikat");
                    return;
                }


                //pomocou casovej peciatky urci ktore DOH uz pouzivajuci TOSS nemozu prijmat
                if (args[0] == "--zmena-certifikatu" || args[0] == "-z")
                {
                    //kontroly vstupu
                    if (args.Length < 2 || args[1] == null)
                    {
                        // Shown when "-z" is given without the key password.
                        Console.WriteLine("Chybny parameter\n\nDostupne parametre:\n --zmena-certifikatu (-z) <heslo aktualneho certifikatu SiS>\n --prenos-na-scs (-p)");
                        return;
                    }

                    activeCertPass = args[1];
                    try
                    {
                        // The password from the command line decrypts the PEM private key of the
                        // current certificate.
                        temporaryCertificate = CryptoKey.FromPrivateKey(BIO.File(temporaryCertificateFile, "r"), activeCertPass);
                    }
                    catch
                    {
                        Console.WriteLine("Chyba: Neplatny alebo neexistujuci aktualny certifikat SiS");
                        return;
                    }


                    activeCertificatesSN = new int[totalSisCertificateNumber];
                    //ziskanie cisiel sériových rad vseky aktivnych certifikatov TOSS
                    try
                    {
                        // Example with n = 3: Certs/3.der goes to index 0, 2.der to index 1 and
                        // 1.der to index 2; any missing file aborts the run.
                        for (int i = totalSisCertificateNumber; i > 0; i--)
                        {
                            X509Certificate CertInFile = X509Certificate.FromDER(BIO.File("Certs/" + i + ".der", "r"));
                            activeCertificatesSN[totalSisCertificateNumber - i] = CertInFile.SerialNumber;
                        }
                    }
                    catch
                    {
                        Console.WriteLine("Chyba: Neboli najdene vsetky certifikaty SiS");
                        return;
                    }

                    // Relative path; a WaitForNextRound subfolder is expected inside it.
                    string incomingVotesDir = "IncomingVotes/";
                    //nahratie schemy 3. obalky, 2. obalky a 2. obalky s casovou peciatkou
                    try
                    {
                        voteInputSchema = XDocument.Load(voteInputSchemaFile);
                    }
                    catch
                    {
                        Console.WriteLine("Chyba: Neplatna XML schema pre 3. obalku s casovou peciatkou");
                        return;
                    }

                    try
                    {
                        voteDecryptedSchema = XDocument.Load(voteDecryptedSchemaFile);
                    }
                    catch
                    {
                        Console.WriteLine("Chyba: Neplatna XML schema pre 2. obalku");
                        return;
                    }
                    try
                    {
                        voteDecryptedWithTimeStampSchema = XDocument.Load(voteDecryptedWithTimeStampSchemaFile);
                    }
                    catch
                    {
                        Console.WriteLine("Chyba: Neplatna XML schema pre 2. obalku s casovou peciatkou");
                        return;
                    }

                    DirectoryInfo incomingDirInfo = new DirectoryInfo(incomingVotesDir);
                    // The count is taken once, so the loop runs once per .xml file present at the
                    // start, and each pass draws one random file from those still in the folder.
                    int incomingDirFileCount = incomingDirInfo.GetFileSystemInfos("*.xml").Length;

                    XDocument decryptedVote = null;
                    // SHA-512 gives 64 bytes, whose base64 form is always 88 characters; "-p" mode
                    // relies on that fixed width when it reads .tsl lines.
                    SHA512 sha = SHA512.Create();

                    for (int i = 0; i < incomingDirFileCount; i++)
                    {
                        // Handled files are moved or deleted, so a later draw does not pick them
                        // again.
                        string randomFilePath = getRandomFile(incomingVotesDir, ".xml");
                        string vote3SNStr;
                        try
                        {
                            // decryptedVote first holds the raw third envelope and is later
                            // replaced by its decrypted content.
                            decryptedVote = XDocument.Parse(File.ReadAllText(randomFilePath));
                            if (!Validate_XML(decryptedVote, voteInputSchema))
                            {
                                // Envelopes that fail the input schema are moved aside without
                                // decryption.
                                File.Move(randomFilePath, "InvalidVotesForTransfer/" + Path.GetFileName(randomFilePath));
                                continue;
                            }

                            // Serial number of the certificate the envelope was encrypted for; it
                            // decides whether the vote is handled now, later or never.
                            vote3SNStr = decryptedVote.XPathSelectElement("/voteBallotThirdEnvelope/temporaryTOSSCertificateSerialNumber").Value;
                        }
                        catch
                        {
                            // A read or parse failure sets "-1", so the file goes through the
                            // serial routing below and is moved to InvalidVotesForTransfer unless
                            // -1 is an active serial.
                            vote3SNStr = "-1";
                        }

                        try
                        {
                            // Only envelopes for the current certificate, index 0, can be
                            // decrypted this round.
                            if (int.Parse(vote3SNStr) == activeCertificatesSN[0])
                            {
                                // The timestamp is taken before decryption because decryptedVote
                                // is then replaced, or set to null on failure.
                                XElement timeStamp = decryptedVote.XPathSelectElement("/voteBallotThirdEnvelope/timestamp");
                                decryptedVote = decipherVote(decryptedVote, temporaryCertificate);


                                // On failure the timestamp's serial number, data hash and time are
                                // appended as one line to the rejected-timestamp list, and the
                                // envelope is moved aside.
                                if (!Validate_XML(decryptedVote, voteDecryptedWithTimeStampSchema))
                                {
                                    string vote2rejectedFileName = "VotesForTransfer/falseVotesTimestampList.toss";
                                    File.AppendAllText(vote2rejectedFileName, (timeStamp.XPathSelectElement("//serialNumber").Value + " " +
                                                        timeStamp.XPathSelectElement("//dataHash").Value + " " + timeStamp.XPathSelectElement("//dateTime").Value + "\n"));
                                    File.Move(randomFilePath, "InvalidVotesForTransfer/" + Path.GetFileName(randomFilePath));
                                    continue;
                                }

                                // Only votes that pass the certificate, timestamp and signature
                                // checks are stored.
                                if (verifyVote(decryptedVote))
                                {
                                    string timestampSerialNumber = decryptedVote.XPathSelectElement("/voteBallotSecondEnvelope/timestamp/serialNumber").Value;

                                    byte[] voterCertificate = Convert.FromBase64String(decryptedVote.XPathSelectElement("/voteBallotSecondEnvelope/voterSignCertificate").Value);
                                    BIO voterCertificateBIO = BIO.MemoryBuffer();
                                    voterCertificateBIO.Write(voterCertificate);
                                    X509Certificate cert = X509Certificate.FromDER(voterCertificateBIO);
                                    // The voter certificate's serial names the .tsl index, so
                                    // every accepted vote from the same voter certificate lands in
                                    // one index file.
                                    string cisloVolicaSn = cert.SerialNumber.ToString();


                                    string voteBallotFileName = "VotesStorage/" + cisloVolicaSn + ".tsl";
                                    //preskocit mena, ktore uz obsadili hlasy z predchadzajucich kol
                                    int storedVoteNumber = i;
                                    // Picks the first free number starting from the loop index,
                                    // for example i = 2 with 2.xml and 3.xml already present gives
                                    // 4.
                                    while (File.Exists("VotesStorage/" + storedVoteNumber.ToString() + ".xml"))
                                        storedVoteNumber++;

                                    // Appends one line "<base64 SHA-512 of the voteBallot text>
                                    // <timestamp serial> <stored file number>", the format "-p"
                                    // mode parses.
                                    File.AppendAllText(voteBallotFileName, (Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(decryptedVote.XPathSelectElement("/voteBallotSecondEnvelope/voteBallot").Value)))) + " " + timestampSerialNumber + " " + storedVoteNumber.ToString() + "\n");

                                    // ulozim 2. obalku s casovou peciatkou a presuniem 3. obalku
                                    string fullDecryptedVoteFileName = "VotesStorage/" + storedVoteNumber.ToString() + ".xml";
                                    // The decrypted second envelope with its timestamp is stored
                                    // under the number written to the index, and the incoming file
                                    // is removed.
                                    decryptedVote.Save(fullDecryptedVoteFileName);
                                    File.Delete(randomFilePath);
                                }
                                else
                                {
                                    // A vote that fails verification is saved in decrypted form
                                    // under its original file name in the invalid folder.
                                    string fullNoStampVoteFileName = "InvalidVotesForTransfer/" + Path.GetFileName(randomFilePath);
                                    decryptedVote.Save(fullNoStampVoteFileName);
                                    File.Delete(randomFilePath);
                                }
                            }
                            else
                            {
                                // A serial held by another active certificate means the envelope
                                // waits for a later round; any other serial is rejected.
                                if (activeCertificatesSN.Contains(int.Parse(vote3SNStr)))
                                {
                                    File.Move(randomFilePath, incomingVotesDir + "WaitForNextRound/" + Path.GetFileName(randomFilePath));
                                }
                                else
                                {
                                    File.Move(randomFilePath, "InvalidVotesForTransfer/" + Path.GetFileName(randomFilePath));
                                }
                            }
                        }
                        catch
                        {
                            // On error the file stays in IncomingVotes and is only reported.
                            Console.WriteLine("Chyba: Hlas " + Path.GetFileName(randomFilePath) + " nebolo mozne spracovat");
                        }
                    }


                    try
                    {
                        XDocument duhConfigXMLDoc = XDocument.Load(configFile);
                        // Lowering the count makes the next "-z" run use Certs/(n-1).pem as the
                        // current key and collect one fewer serial number.
                        duhConfigXMLDoc.XPathSelectElement("/duhConfig/totalSisCertificateNumber").Value = (totalSisCertificateNumber - 1).ToString();
                        duhConfigXMLDoc.Save(configFile);
                    }
                    catch
                    {
                        Console.WriteLine("Upozornenie: Nie je mozne zmenit polozku totalSisCertificateNumber v duhConfig.xml. Zmenu je potrebne vykonat rucne.");
                    }

                    //move files from <incoming vote dir>/WaitForNextRound to <incoming vote dir>

                    DirectoryInfo waitForNextRoundDirInfo = new DirectoryInfo(incomingVotesDir + "WaitForNextRound/");
                    // Waiting envelopes move back into IncomingVotes, the parent of
                    // WaitForNextRound, so the next run sees them.
                    FileInfo[] waitForNextRoundDirFileInfoList = waitForNextRoundDirInfo.GetFiles();

                    foreach (FileInfo fi in waitForNextRoundDirFileInfoList)
                    {
                        fi.MoveTo(fi.Directory.Parent.FullName + "/" + fi.Name);
                    }



                }
                else if (args[0] == "--prenos-na-scs" || args[0] == "-p")
                {
                    //nahratie schemy pre hlasy s casovou peciatkou
                    try
                    {
                        // Only this schema is needed here; stored votes already carry their
                        // timestamp.
                        voteDecryptedWithTimeStampSchema = XDocument.Load(voteDecryptedWithTimeStampSchemaFile);
                    }
                    catch
                    {
                        Console.WriteLine("Chyba: Neplatna XML schema pre 2. obalku s casovou peciatkou");
                        return;
                    }

                    string tempSubmissionDir = "VotesStorage/";
                    string validVotesDir = "VotesForTransfer/";
                    string invalidVotesDir = "InvalidVotesForTransfer/";
                    // One instant is captured so every leftover vote gets identical creation,
                    // access and write times.
                    DateTime t = DateTime.UtcNow;

                    DirectoryInfo tempSubmissionDirInfo = new DirectoryInfo(tempSubmissionDir);
                    // The count is fixed before the loop; each pass draws one random index file,
                    // and an index is deleted once handled.
                    int tempSubmissionDirFileCount = tempSubmissionDirInfo.GetFileSystemInfos("*.tsl").Length;

                    for (int i = 0; i < tempSubmissionDirFileCount; i++)
                    {
                        string randomFilePath = getRandomFile(tempSubmissionDir, ".tsl");

                        try
                        {
                            string[] allVotes = File.ReadAllLines(randomFilePath, Encoding.ASCII);
                            // Sorting places lines with the same ballot hash next to each other,
                            // since the hash is the start of every line.
                            Array.Sort(allVotes);
                            
                            //najnovsi podpisany hlas od jedneho volica
                            string tempHash = "";
                            string currentHash = "";
                            int prevFileSN = -1;
                            int fileSN = -1;
                            int prevFileID = -1;
                            int fileID = -1; 
                            int finalFileSN = -1;
                            int finalFileID = -1;


                            foreach (string vote in allVotes)
                            {
                                tempHash = currentHash;
                                // The first 88 characters are the base64 hash; the middle field is
                                // the timestamp serial and the last field the stored file number,
                                // and a malformed line throws to the outer catch, leaving the
                                // index in place.
                                currentHash = vote.Substring(0, 88);
                                fileSN = Int32.Parse(vote.Substring((vote.IndexOf(' ') + 1), (vote.LastIndexOf(' ') - vote.IndexOf(' ') - 1)));
                                fileID = Int32.Parse(vote.Substring(vote.LastIndexOf(' ') + 1));

                                // Within a run of equal hashes the smallest timestamp serial is
                                // kept; a larger one is skipped.
                                if (currentHash == tempHash)
                                {
                                    if (fileSN > prevFileSN)
                                        continue;

                                    prevFileSN = fileSN;
                                    prevFileID = fileID;
                                }
                                else
                                {
                                    // When a new hash starts, the previous run's kept entry
                                    // replaces the final choice if its serial is larger. Example:
                                    // lines (A,3,11), (A,5,10), (B,7,12) keep 3/11 for A, then B's
                                    // 7 wins, so file 12 is chosen.
                                    if (prevFileSN > finalFileSN)
                                    {
                                        finalFileSN = prevFileSN;
                                        finalFileID = prevFileID;
                                    }
                                    prevFileSN = fileSN;
                                    prevFileID = fileID;
                                }
                            }

                            // The last run has no following line to close it, so it is compared
                            // here.
                            if (prevFileSN > finalFileSN)
                            {
                                finalFileSN = prevFileSN;
                                finalFileID = prevFileID;
                            }
                            // finalFileID stays -1 when the index had no usable line, which points
                            // at a missing file and takes the catch path.
                            string currentVoteSCSFile = tempSubmissionDir + finalFileID.ToString() + ".xml";

                            try
                            {
                                XDocument finalVote = XDocument.Load(currentVoteSCSFile);
                                // A stored vote that fails the schema is left in place; it is
                                // swept into the invalid folder below.
                                if (!Validate_XML(finalVote, voteDecryptedWithTimeStampSchema))
                                    continue;

                                // Only the voteBallot element is written, named by the loop index
                                // so each pass writes a distinct file.
                                finalVote.XPathSelectElement("/voteBallotSecondEnvelope/voteBallot").Save(validVotesDir + i.ToString() + ".xml");
                                File.Delete(currentVoteSCSFile);
                            }
                            catch
                            {
                                // If the chosen vote cannot be loaded or saved, the index is still
                                // deleted and the loop moves on.
                                try
                                {
                                    File.Delete(randomFilePath);
                                }
                                catch
                                {
                                    continue;
                                }
                                continue;
                            }

                            File.Delete(randomFilePath);
                        }
                        catch
                        {
                            continue;
                        }

                    }

                    //move remaining votes into InvalidVotesForTransfer
                    DirectoryInfo invalidVoteDirInfo = new DirectoryInfo(invalidVotesDir);
                    // Existing invalid votes set the starting number for the leftover files moved
                    // below.
                    int invalidVoteDirFileCount = invalidVoteDirInfo.GetFileSystemInfos("*.xml").Length;

                    // What is left in VotesStorage are the stored votes that no index selected.
                    int remainingVotesCount = tempSubmissionDirInfo.GetFileSystemInfos("*.xml").Length;

                    for (int i = 0; i < remainingVotesCount; i++)
                    {
                        string randomFile = getRandomFile(tempSubmissionDir, ".xml");
                        // Each leftover is reduced to its voteBallot element in place, dropping
                        // signature, certificate and timestamp.
                        XDocument.Load(randomFile).XPathSelectElement("/voteBallotSecondEnvelope/voteBallot").Save(randomFile);

                        // All three times are set to the single instant taken before the loop.
                        File.SetCreationTimeUtc(randomFile, t);
                        File.SetLastAccessTimeUtc(randomFile, t);
                        File.SetLastWriteTimeUtc(randomFile, t);
                        //preskocit mena, ktore uz obsadili hlasy odmietnute pri zmene certifikatu
                        while (File.Exists(invalidVotesDir + (invalidVoteDirFileCount + i).ToString() + ".xml"))
                            invalidVoteDirFileCount++;
                        // Names continue after the existing invalid files, skipping taken numbers;
                        // for example with 0.xml to 3.xml present, the first leftover becomes
                        // 4.xml.
                        File.Move(randomFile, invalidVotesDir + (invalidVoteDirFileCount + i).ToString() + ".xml");
                    }

                    // Deleting recursively also removes any .tsl indexes that were not processed,
                    // and the folder is recreated empty for the next election round.
                    Directory.Delete(tempSubmissionDir, true);
                    Directory.CreateDirectory(tempSubmissionDir);
                }
                else
                {
                    // Any other first argument only prints the usage text.
                    Console.WriteLine("Neznamy parameter\n\nDostupne parametre:\n --zmena-certifikatu (-z) <heslo aktualneho certifikatu SiS>\n --prenos-na-scs (-p)");
                    return;
                }
            }
            else
            {
                // With no arguments nothing is processed after the config file is read.
                Console.WriteLine("Nezadany parameter\n\nDostupne parametre:\n --zmena-certifikatu (-z) <heslo aktualneho certifikatu SiS>\n --prenos-na-scs (-p)");
                return;
            }
        }
    }
}
