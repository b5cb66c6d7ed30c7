/*
 * Builds, signs and sends an electronic vote from a Windows Forms window. At startup the
 * constructor reads the settings from vaConfig.xml, and Form1_Load then loads the response schema
 * and downloads and validates the candidate list. The candidate list fills the selector.
 * createVote_Click wraps the chosen ballot in three nested envelopes: encrypted, then signed by
 * the voter, then encrypted again. It saves the result and keeps it in the shared vote field.
 * buttonSendVote_Click blinds the ballot's random identifier and sends a copy over TCP, then
 * unblinds the server's signature, checks it and lets the user save the response.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

using System.Security.Cryptography;
using System.Xml.Schema;
//OpenSSL
using OpenSSL;
using OpenSSL.Core;
using OpenSSL.Crypto;
using OpenSSL.X509;
//Bouncy castle
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Signers;
using RSA = OpenSSL.Crypto.RSA;

namespace VolebnaAplikacia
{
    public partial class Form1 : Form
    {
        //do Configu
        string candidatesListSchemaFile;
        /// <summary>
        /// Settings filled by the constructor from vaConfig.xml; if that file is missing or any
        /// element is absent, they keep their defaults (null or 0) and later steps fail in their
        /// own catch blocks.
        /// </summary>
        string voteResponseSchemaFile;
        string outputVoteFileName;
        IPAddress temporaryOnlineStorageServerAddress;
        string temporaryDirectoryPath;
        int publishingServerTimeout;
        /// <summary>
        /// Certificate and list settings are used as download URLs for SaveFileFromURL, not as
        /// local paths.
        /// </summary>
        string candidatesListUrl;
        string firstEnvelopeEncryptionCert;
        string thirdEnvelopeEncryptionCert;
        string blindSignatureOnlineServerCert;
        int temporaryOnlineStorageServerPort;

        // ostatne
        string configFile = "vaConfig.xml";
        /// <summary>
        /// One password dialog is reused for every vote; createVote_Click reads its password
        /// property after ShowDialog returns OK.
        /// </summary>
        PasswordForm passForm = new PasswordForm();

        /// <summary>
        /// Set only after the downloaded list passes schema validation, so showCandidatesList_click
        /// can treat non-null as "valid list loaded".
        /// </summary>
        XPathDocument candidatesList;
        string candidatesListFileName;

        /// <summary>
        /// Shared vote state: holds the final third envelope after createVote_Click, and is read by
        /// buttonSendVote_Click and replaced by buttonResendVote_Click.
        /// </summary>
        System.Xml.Linq.XDocument vote;

        /// <summary>
        /// Loaded once in Form1_Load and used to check every server response before any field of it
        /// is read.
        /// </summary>
        XDocument voteResponseSchema;
        
        


        public Form1()
        {
            InitializeComponent();
            // Only the load button starts visible; every later step reveals the controls it
            // enables.
            buttonLoadCandidatesList.Visible = true;
            buttonShowCandidatesList.Visible = false;
            buttonCreateVote.Visible = false;
            buttonSendVote.Visible = false;
            richTextBox1.Visible = false;
            try
            {
                // Any missing element makes XPathSelectElement return null, and the following
                // .Value throws, so one bad entry aborts the rest of the reading and lands in the
                // catch.
                XDocument configDocument = XDocument.Load(configFile);
                candidatesListSchemaFile = configDocument.XPathSelectElement("/vaConfig/candidatesListSchemaFile").Value.Trim();
                voteResponseSchemaFile = configDocument.XPathSelectElement("/vaConfig/voteResponseSchemaFile").Value.Trim();
                outputVoteFileName = configDocument.XPathSelectElement("/vaConfig/outputVoteFileName").Value.Trim();
                // IPAddress.Parse and Int32.Parse also throw on malformed text, which reports the
                // same config error.
                temporaryOnlineStorageServerAddress = System.Net.IPAddress.Parse(configDocument.XPathSelectElement("/vaConfig/temporaryOnlineStorageServerAddress").Value.Trim());
                temporaryDirectoryPath = configDocument.XPathSelectElement("/vaConfig/temporaryDirectoryPath").Value.Trim();
                publishingServerTimeout = Int32.Parse(configDocument.XPathSelectElement("/vaConfig/publishingServerTimeout").Value.Trim());
                candidatesListUrl = configDocument.XPathSelectElement("/vaConfig/candidatesListUrl").Value.Trim();
                firstEnvelopeEncryptionCert = configDocument.XPathSelectElement("/vaConfig/firstEnvelopeEncryptionCert").Value.Trim();
                thirdEnvelopeEncryptionCert = configDocument.XPathSelectElement("/vaConfig/thirdEnvelopeEncryptionCert").Value.Trim();
                blindSignatureOnlineServerCert = configDocument.XPathSelectElement("/vaConfig/blindSignatureOnlineServerCert").Value.Trim();
                temporaryOnlineStorageServerPort = Int32.Parse(configDocument.XPathSelectElement("/vaConfig/temporaryOnlineStorageServerPort").Value.Trim());
            }
            catch (Exception){
                // The form still opens after this message; with voteResponseSchemaFile left null,
                // Form1_Load then fails to load the schema and stops before contacting the server.
                MessageBox.Show("Chyba: Poskodeny alebo neexistujuci konfiguracny subor vaConfig.xml");
              }
        }

        /// <summary>
        /// Downloads a URL to a local file and reports success as a bool instead of throwing, so
        /// callers only need an if-check.
        /// </summary>
        public static bool SaveFileFromURL(string url,string destinationFileName, int timeoutInSeconds)
        {
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
            // The timeout is in seconds and WebRequest wants milliseconds, e.g. a configured 10
            // becomes 10000.
            request.Timeout = timeoutInSeconds*1000;
            try
            {
                // Error HTTP statuses surface here as a WebException from GetResponse, and the
                // catch turns them into false.
                HttpWebResponse response = (HttpWebResponse) request.GetResponse();
                if (HttpStatusCode.OK == response.StatusCode)
                {
                    using (Stream remoteStream = response.GetResponseStream())
                    {
                        // FileMode.Create overwrites any earlier download with the same name, so
                        // each call replaces the cached file.
                        using (Stream localStream = new FileStream(destinationFileName, FileMode.Create, FileAccess.Write))
                        {
                            // Copies in 4096-byte chunks until Read returns 0, which marks the end
                            // of the response stream.
                            var buffer = new byte[4096];
                            int read;
                            while (0 < (read = remoteStream.Read(buffer, 0, buffer.Length)))
                            {
                                localStream.Write(buffer, 0, read);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Network, file and write errors are all reported as the same false result.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the selector from the validated list; also called directly by
        /// loadCandidatesList_click after a successful load.
        /// </summary>
        private void showCandidatesList_click(object sender, EventArgs e)
        {
            if (candidatesList != null)
            {
                XPathNavigator candidatesNavigator = candidatesList.CreateNavigator();
                // Uses a relative path from the document root, so it matches candidate elements
                // under a candidateList root element.
                XPathNodeIterator candidateNamesIterator = candidatesNavigator.Select("candidateList/candidate");
                // The blank-ballot entry takes index 0, so every candidate's SelectedIndex (later
                // written into the ballot) is one higher than its position in the list; the first
                // candidate gets 1.
                candidateListSelector.Items.Add("Prázdny hlas");
                while (candidateNamesIterator.MoveNext())
                {
                    candidateListSelector.Items.Add(candidateNamesIterator.Current.SelectSingleNode("name").Value);
                }
                // Preselects the blank ballot, so SelectedItem is never null when createVote_Click
                // reads it.
                candidateListSelector.SelectedIndex = 0;
                candidateListSelector.Visible = true;
                // The create button needs both a loaded list and a 20-character identifier; this
                // handles the case where the identifier was entered first.
                if (inputNIH.Text.Length == 20) buttonCreateVote.Visible = true;
            }
        }

        /// <summary>
        /// Runs after the constructor, so the config fields are already set (or left at defaults)
        /// here.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            try {
                voteResponseSchema = XDocument.Load(voteResponseSchemaFile);
                } catch (Exception){
                    MessageBox.Show("Chyba: Neplatna XML schema pre odpoved volebneho servera", "Chyba");
                    // Returning here skips the candidate download, leaving the window without a
                    // list.
                    return;
                }
                // Loads the list automatically, so the user normally never presses the load
                // button.
                loadCandidatesList_click(this, null);
        }

        /// <summary>
        /// Downloads the candidate list into the temporary directory, validates it and displays it,
        /// or closes the application on either failure.
        /// </summary>
        private void loadCandidatesList_click(object sender, EventArgs e)
        {
            // Plain concatenation, so the configured directory must end with a separator, e.g.
            // "temp/" gives "temp/candidateList.xml".
            candidatesListFileName = temporaryDirectoryPath + "candidateList.xml";
            bool result = SaveFileFromURL(candidatesListUrl, candidatesListFileName, publishingServerTimeout);
            if (!result)
            {
                MessageBox.Show("Chyba: Publikačný server nie je dostupný.", "Chyba");
                // Application.Exit only queues the shutdown, so the return is needed to stop this
                // method from going on to validate a file that was never written.
                Application.Exit();
                return;
            }
            // The list is parsed for use only after it matches the configured schema.
            if (Validate_XML_File(candidatesListFileName,candidatesListSchemaFile))
            {
                candidatesList = new XPathDocument(candidatesListFileName);
                buttonLoadCandidatesList.Visible = false;
                // Passes the original sender on and a null EventArgs, which
                // showCandidatesList_click does not use.
                showCandidatesList_click(sender, null);
            }
            else
            {
                MessageBox.Show("Chyba: Zoznam kandidátov je poškodený.", "Chyba");
                Application.Exit();
            }
        }

        /// <summary>
        /// Loads an XML file and an XSD file and returns whether the XML conforms; any load, schema
        /// or validation error gives false.
        /// </summary>
        public static bool Validate_XML_File(string xml, string xsd)
        {
            bool success = true;
            try
            {
                XDocument doc = XDocument.Load(xml);
                XDocument schema = XDocument.Load(xsd);

                XmlSchemaSet schemas = new XmlSchemaSet();
                // The schema document is turned back into text and read through an XmlReader,
                // because XmlSchemaSet.Add takes a reader, not an XDocument.
                schemas.Add(null, System.Xml.XmlReader.Create(new StringReader(schema.ToString())));

                // With a null handler, Validate throws on the first schema error, and the catch
                // turns that throw into the false result.
                doc.Validate(schemas, null, true);
            }
            catch (Exception ex)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Same check as Validate_XML_File, but for documents already in memory, such as a parsed
        /// server response.
        /// </summary>
        public static bool Validate_XML_Loaded(XDocument validated_xml, XDocument xsd_schema)
        {
            bool success = true;
            try
            {
                XmlSchemaSet schemas = new XmlSchemaSet();
                schemas.Add(null, System.Xml.XmlReader.Create(new StringReader(xsd_schema.ToString())));

                // The final true adds schema information to the validated document's nodes; it
                // does not change the result.
                validated_xml.Validate(schemas, null, true);
            }
            catch (Exception ex)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Hybrid-encrypts the ballot document with a fresh random symmetric key, and wraps that
        /// key and IV with RSA-OAEP under the given certificate's public key. Returns null on any
        /// failure.
        /// </summary>
        private XDocument createFirstEnvelope(XDocument vote, X509Certificate eVotingCertificate)
        {
            try {
            RSA rsa = eVotingCertificate.PublicKey.GetRSA();

            //AES ENCRYPTION
            CipherContext aesContext = new CipherContext(Cipher.AES_256_CBC);

            //AES256 Key, 256B
            byte[] aesKey = new byte[256]; 
            // Key and IV come from separate SHA1PRNG instances, and both are new for every
            // envelope.
            SecureRandom.GetInstance("SHA1PRNG").NextBytes(aesKey);

            //AES Initial Vector, 8B
            byte[] initVector = new byte[8]; 
            SecureRandom.GetInstance("SHA1PRNG").NextBytes(initVector);

            
            Encoding encoding = Encoding.UTF8;

            // The RSA-wrapped blob is the IV followed by the key: bytes 0-7 hold the IV and bytes
            // 8-263 hold the key, so a receiver must split it at offset initVector.Length.
            byte[] aesKeyAndIV = new byte[initVector.Length + aesKey.Length];

            Buffer.BlockCopy(initVector /*Source*/, 
                0    /*Source Index*/, 
                aesKeyAndIV /*Dest*/, 
                0   /*Dest Index*/,
                initVector.Length/*Count*/ );

            Buffer.BlockCopy(aesKey /*Source*/, 
                 0    /*Source Index*/, 
                 aesKeyAndIV /*Dest*/, 
                 initVector.Length  /*Dest Index*/,
                 aesKey.Length/*Count*/ );

            //Build first envelope
            XName rootXmlTag = "voteBallotFirstEnvelope";
            // The ballot's XML text is encrypted as UTF-8, and both the ciphertext and the wrapped
            // key are stored as Base64 element text.
            XElement vote1stenvelope = new XElement(rootXmlTag,
                                                    new XElement("voteBallotEncrypted", Convert.ToBase64String(aesContext.Encrypt(encoding.GetBytes(vote.ToString()),
                                                                        aesKey,
                                                                        initVector))),
                                                    new XElement("voteBallotEncryptionKey", Convert.ToBase64String(rsa.PublicEncrypt(aesKeyAndIV, RSA.Padding.OAEP))));
             
            //CREATE XDOCUMENT FOR SAVING TO FILE
            XDocument vote1st = new XDocument();
            vote1st.AddFirst(vote1stenvelope);
            return vote1st;
            } catch (Exception ex)
            {
                // A null return is passed straight into createSecondEnvelope, which then fails in
                // its own catch, so a failure here ends up as the error message in
                // createVote_Click.
                return null;
            }
        }

        /// <summary>
        /// Produces an RSA-PSS signature with SHA-512 over subject, using the voter's private key
        /// converted from OpenSSL to BouncyCastle form. Returns null on failure.
        /// </summary>
        private byte [] voteSign(byte []subject, RSA rsa)
        {
            try {

            RsaEngine engine = new RsaEngine();
            // The key is built from the modulus and the private exponent only, with the true flag
            // marking it private; the hex text from OpenSSL is converted through
            // opensslBigToBigInteger.
            RsaKeyParameters key = new RsaKeyParameters(true, opensslBigToBigInteger(rsa.PublicModulus.ToString()), opensslBigToBigInteger(rsa.PrivateExponent.ToString()));

            // PSS salt randomness comes from BouncyCastle's default SecureRandom, because Init
            // gets the key without a random source.
            PssSigner signer = new PssSigner(engine, new Sha512Digest());
            signer.Init(true, key);
            signer.BlockUpdate(subject, 0, subject.Length);
                return signer.GenerateSignature();
            } catch {
                // A null signature makes Convert.ToBase64String in createSecondEnvelope throw, so
                // signing failures also make that envelope null.
                return null;
            }

        }

        /// <summary>
        /// Signs the first envelope's text with the voter's key and packs the signed bytes, the
        /// voter's DER certificate and the signature as Base64. Returns null on failure.
        /// </summary>
        private XDocument createSecondEnvelope(XDocument vote, X509Certificate voterSignCertificate, CryptoKey voterPrivateKey)
        {
            try {
            RSA rsa = voterPrivateKey.GetRSA();
            
            // The same byte array is both stored and signed, so a verifier can decode voteBallot
            // and check voteBallotSignature over exactly those bytes.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(vote.ToString());

            XName rootXmlTag = "voteBallotSecondEnvelope";
            XElement vote2ndenvelope = new XElement(rootXmlTag,
                                                    new XElement("voteBallot", Convert.ToBase64String(bytes)),
                                                    new XElement("voterSignCertificate", Convert.ToBase64String(voterSignCertificate.DER)),
                                                    new XElement("voteBallotSignature", Convert.ToBase64String(this.voteSign(bytes, rsa))));

            XDocument vote2nd = new XDocument();
            vote2nd.AddFirst(vote2ndenvelope);
            return vote2nd;
            } catch (Exception ex)
            {
                // A null first envelope makes vote.ToString() throw here, which turns into null
                // for the next step.
                return null;
            }

        }

        /// <summary>
        /// Encrypts the second envelope the same way as createFirstEnvelope, with the IV then the
        /// key wrapped under the temporary storage certificate, and adds routing data in plain
        /// text.
        /// </summary>
        private XDocument createThirdEnvelope(XDocument vote, X509Certificate eVotingTemporaryStorageCertificate)
        {
            try {
            RSA rsa = eVotingTemporaryStorageCertificate.PublicKey.GetRSA();

             //AES ENCRYPTION
            CipherContext aesContext = new CipherContext(Cipher.AES_256_CBC);
            
            //AES256 Key, 256B
            byte[] aesKey = new byte[256]; 
            SecureRandom.GetInstance("SHA1PRNG").NextBytes(aesKey);

            //AES Initial Vector, 8B
            byte[] initVector = new byte[8]; 
            SecureRandom.GetInstance("SHA1PRNG").NextBytes(initVector);

            
            // Encodes as ASCII, unlike the UTF-8 used in the first envelope; the second envelope's
            // payload is Base64 and element names, so its text is ASCII.
            ASCIIEncoding encoding = new ASCIIEncoding();

            byte[] aesKeyAndIV = new byte[initVector.Length + aesKey.Length];

            Buffer.BlockCopy(initVector /*Source*/, 
                0    /*Source Index*/, 
                aesKeyAndIV /*Dest*/, 
                0   /*Dest Index*/,
                initVector.Length/*Count*/ );

            Buffer.BlockCopy(aesKey /*Source*/, 
                 0    /*Source Index*/, 
                 aesKeyAndIV /*Dest*/, 
                 initVector.Length  /*Dest Index*/,
                 aesKey.Length/*Count*/ );

            //Build third envelope
            XName rootXmlTag = "voteBallotThirdEnvelope";
            // The certificate serial and the identifier from inputNIH stay unencrypted; the
            // identifier is read from the textbox at call time, and the controls are disabled by
            // then.
            XElement vote3rdenvelope = new XElement(rootXmlTag,
                                                    new XElement("voteBallotEncrypted", Convert.ToBase64String(aesContext.Encrypt(encoding.GetBytes(vote.ToString()),
                                                                        aesKey,
                                                                        initVector))),
                                                    new XElement("voteBallotEncryptionKey", Convert.ToBase64String(rsa.PublicEncrypt(aesKeyAndIV, RSA.Padding.OAEP))),
                                                    new XElement("temporaryTOSSCertificateSerialNumber", eVotingTemporaryStorageCertificate.SerialNumber),
                                                    new XElement("randomVoteIdentifier", inputNIH.Text));
             
            //CREATE XDOCUMENT FOR SAVING TO FILE
            XDocument vote3rd = new XDocument();
            vote3rd.AddFirst(vote3rdenvelope);
            return vote3rd;
            } catch (Exception ex)
            {
                return null;
            }
        }



        /// <summary>
        /// Builds the ballot, downloads both envelope certificates, asks for the voter's
        /// certificate and password, nests the three envelopes and saves the result to
        /// outputVoteFileName.
        /// </summary>
        private void createVote_Click(object sender, EventArgs e)
        {
            // Locks the inputs so the identifier and choice cannot change while the vote is built;
            // every early failure below unlocks them again.
            buttonCreateVote.Enabled = false;
            buttonGenerateNIH.Enabled = false;
            inputNIH.Enabled = false;
            candidateListSelector.Enabled = false;
            //create vote ballot node
            XName ballotNode = "voteBallot";
            // The ballot holds both the selector index (0 means the blank vote) and the displayed
            // name, plus the identifier that later goes into the third envelope.
            XElement ballot = new XElement(ballotNode,
                                         new XElement("selectedChoice",
                                                           new XElement("index", candidateListSelector.SelectedIndex),
                                                           new XElement("name", candidateListSelector.SelectedItem)),
                                          new XElement("randomVoteIdentifier", inputNIH.Text));

            //download firstEnvelopeEncryptionCert
            bool result = SaveFileFromURL(firstEnvelopeEncryptionCert,temporaryDirectoryPath+"firstEnvelopeCert.cer",publishingServerTimeout);
            // Both certificates must be on disk before any envelope is built, because they are
            // read back from these fixed file names.
            if (!result)
                {
                    MessageBox.Show("Chyba: Publikačný server nie je dostupný. Hlas nebol vytvorený", "Chyba");
                    buttonCreateVote.Enabled = true;
                    buttonGenerateNIH.Enabled = true;
                    inputNIH.Enabled = true;
                    candidateListSelector.Enabled = true;
                    return;
                }
            //download thirdEnvelopeEncryptionCert
            result = SaveFileFromURL(thirdEnvelopeEncryptionCert, temporaryDirectoryPath+"thirdEnvelopeCert.cer", publishingServerTimeout);
            if (!result)
            {
                MessageBox.Show("Chyba: Publikačný server nie je dostupný. Hlas nebol vytvorený", "Chyba");
                buttonCreateVote.Enabled = true;
                buttonGenerateNIH.Enabled = true;
                inputNIH.Enabled = true;
                candidateListSelector.Enabled = true;
                return;
            }

            // Starts from an empty document; the ballot is added only after both dialogs succeed.
            vote = new XDocument();
            openFileDialog3.Title = "Zvoľte certifikát na tvorbu elektronického podpisu";
            // Only files matching *.DER are offered; the matching private key must sit beside the
            // certificate.
            openFileDialog3.Filter = "Certifikáty | *.DER";
            if (openFileDialog3.ShowDialog() == DialogResult.OK)
            {
                // Cancelling either dialog returns without building a vote.
                if (passForm.ShowDialog() == DialogResult.OK)
                {
                    vote.AddFirst(ballot);
                    try {

                        // Arguments are evaluated left to right, so the first envelope is built
                        // before the voter's key is read. The key path swaps the certificate's
                        // last three characters for "pem", e.g. "voter.der" becomes "voter.pem",
                        // which assumes a three-letter extension.
                        vote = createThirdEnvelope(
                                createSecondEnvelope(
                                    createFirstEnvelope(vote,
                                        X509Certificate.FromDER(
                                            BIO.File(temporaryDirectoryPath+"firstEnvelopeCert.cer", "r")
                                        )),
                                    X509Certificate.FromDER(
                                           BIO.File(openFileDialog3.FileName, "r")
                                       ),
                                    CryptoKey.FromPrivateKey(
                                             BIO.File(
                                                 openFileDialog3.FileName.Substring(0, openFileDialog3.FileName.Length - 3) + "pem", "r"
                                             ),
                                             passForm.password
                                         )
                                ),
                                X509Certificate.FromDER(
                                    BIO.File(temporaryDirectoryPath+"thirdEnvelopeCert.cer", "r")
                                )
                            ); 

                        // A failed step inside the chain leaves vote null, so Save throws and the
                        // catch below shows the error; success therefore always means a complete
                        // third envelope.
                        vote.Save(outputVoteFileName);
                        buttonSendVote.Visible = true;
                        buttonCreateVote.Enabled = false;
                        buttonGenerateNIH.Enabled = false;
                        inputNIH.Enabled = false;
                        candidateListSelector.Enabled = false;
                    }catch (Exception ex){
                        // A wrong password, a missing .pem file or any envelope failure all end in
                        // this same message, after which the inputs are unlocked for another try.
                        MessageBox.Show("Chyba: Hlas nebol vytvorený. Zlé heslo?", "Chyba");
                        buttonCreateVote.Enabled = true;
                        buttonGenerateNIH.Enabled = true;
                        inputNIH.Enabled = true;
                        candidateListSelector.Enabled = true;
                    }
                }
            }
        }
        /// <summary>
        /// Converts OpenSSL big-number text to a BouncyCastle BigInteger by removing colons and
        /// whitespace and parsing the rest as hex; e.g. "01:00:01" becomes "010001", which is
        /// 65537.
        /// </summary>
        public static BigInteger opensslBigToBigInteger(string opensslInt)
        {
            try {
            string hex = opensslInt.Replace(":", "");
            hex = Regex.Replace(hex, @"\s+", "");
            return new BigInteger(hex, 16);
            } catch (Exception e)
            {
                // Returns null on parse failure; callers pass the result straight into
                // RsaKeyParameters.
                return null;
            }
        }
       
        /// <summary>
        /// Makes a random identifier: 256 random bytes are hashed with SHA-512, and the first 20
        /// characters of the 88-character Base64 digest are kept.
        /// </summary>
        private void generateNIH_Click(object sender, EventArgs e)
        {
            byte[] randomBytes = new byte[256];
            new SecureRandom().NextBytes(randomBytes);

            // hashuj na sha512
            SHA512 sha512 = SHA512.Create();

            // vypis ho ako string do textboxu
            inputNIH.Text = Convert.ToBase64String(sha512.ComputeHash(randomBytes)).Substring(0, 20);
            // Setting Text already fires inputNIH_TextChanged; this line also requires that the
            // candidate list was loaded, shown by the hidden load button.
            if(!buttonLoadCandidatesList.Visible) buttonCreateVote.Visible = true;
        }

        /// <summary>
        /// Blinds the vote's identifier for the server's blind-signature key and sends a copy of
        /// the vote carrying the blinded value. It then unblinds and verifies the returned
        /// signature and offers to save the response.
        /// </summary>
        private void buttonSendVote_Click(object sender, EventArgs e)
        {
            // Reads the unblinded identifier from the stored third envelope; vote is never
            // modified here, so a resend can blind it again with a fresh factor.
            string nih = vote.XPathSelectElement("/voteBallotThirdEnvelope/randomVoteIdentifier").Value;

            //download blindSignatureOnlineServerCert
            bool downloaded = SaveFileFromURL(blindSignatureOnlineServerCert, temporaryDirectoryPath + "blindSignatureCert.cer", publishingServerTimeout);
            if (!downloaded)
            {
                MessageBox.Show("Chyba: Publikačný server nie je dostupný. Hlas nebol vytvorený", "Chyba");
                return;
            }
            
            //GET CERTIFIKATE
            RSA rsa;
            // The server certificate's modulus and public exponent are copied into a BouncyCastle
            // public key; the false flag marks it public.
            RsaKeyParameters pubkey;
            try {
            rsa = X509Certificate.FromDER(
                    BIO.File(temporaryDirectoryPath+"blindSignatureCert.cer", "r")).PublicKey.GetRSA();
            pubkey = new RsaKeyParameters(false, opensslBigToBigInteger(rsa.PublicModulus.ToString()), opensslBigToBigInteger(rsa.PublicExponent.ToString()));
            } catch (Exception ex)
            {
                 MessageBox.Show("Chyba: Interná chyba aplikácie", "Chyba");
                return;
            }

            // These ASCII bytes are the message that is blinded now and verified at the end, and
            // their Base64 form is written into the saved response.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(nih);

            // create random blind
            RsaBlindingFactorGenerator blindFactorGen = new RsaBlindingFactorGenerator();
            blindFactorGen.Init(pubkey);
            // A new random blinding factor is made on every send, so the server cannot link the
            // blinded value to the later unblinded signature.
            BigInteger blindingFactor = blindFactorGen.GenerateBlindingFactor();

            //PASS THE DATA TO BLINDED ENGINE
            // create PSSSigner with blind engine
            RsaBlindingEngine engine = new RsaBlindingEngine();
            RsaBlindingParameters blindKeyParameters = new RsaBlindingParameters(pubkey, blindingFactor);
            // With a blinding engine, PssSigner's output is the PSS-encoded identifier multiplied
            // by the blinding factor, not a signature; the server's raw RSA signature on it is
            // unblinded below.
            PssSigner signer = new PssSigner(engine, new Sha512Digest());

            //add random data for signer --> used for signature , I'm sending the NIH
            byte[] random = SecureRandom.GetSeed(20);
            // The 20 seed bytes feed the PSS salt, so each send produces a different encoding.
            ParametersWithRandom blindSigParams = new ParametersWithRandom(blindKeyParameters, new SecureRandom(random));

            // get parameters for signing
            signer.Init(true, blindSigParams);


            // push data to signer
            signer.BlockUpdate(bytes, 0, bytes.Length);


            // generate blind signature
            byte[] blindNihSignature = signer.GenerateSignature();

            //NIH v hlase ostava pre dalsie odoslanie, posiela sa kopia so zaslepenym NIH
            XDocument blindedVote = new XDocument(vote);
            // Only the copy gets the blinded value in place of the identifier; the original vote
            // keeps the plain one.
            blindedVote.XPathSelectElement("/voteBallotThirdEnvelope/randomVoteIdentifier").Value = Convert.ToBase64String(blindNihSignature);
            Socket clientSocket;
            try {
            // Only connection errors (SocketException) are caught here; the request is fully sent
            // before the response is read.
            clientSocket = sendConnectionSendPhase(temporaryOnlineStorageServerAddress,temporaryOnlineStorageServerPort, Encoding.ASCII.GetBytes(blindedVote.ToString()));
            } catch (SocketException)
            {
                MessageBox.Show("Chyba: Volebný server nie je dostupný.", "Chyba");
                return;
            }
            // A null result from a dropped connection makes the parse below throw, which is
            // reported as an invalid response.
            byte[] resxml = sendConnectionResponsePhase(clientSocket);
            XDocument doc;
            try {
            // The response is decoded as ASCII, then parsed and checked against the schema before
            // any element is read.
            doc = XDocument.Parse(System.Text.Encoding.ASCII.GetString(resxml)); 
            } catch (Exception ex)
            {
                MessageBox.Show("Chyba: Neplatná odpoveď volebného servera", "Chyba");
                return;
            }
                //kontrola schemy
                bool result = Validate_XML_Loaded(doc, voteResponseSchema);
                // Schema validation ensures that the XPath lookups below find their elements, so
                // their .Value calls do not hit null.
                if (!result)
                {
                    MessageBox.Show("Chyba: Neplatná odpoveď volebného servera", "Chyba");
                    return;
                }
                //update docu
            doc.XPathSelectElement("/voteResponse/signatureNIH/nihData").Value = Convert.ToBase64String(bytes);
            // Replaces the server's nihData with the identifier bytes, so the saved response names
            // the real identifier rather than whatever the server returned there.
            byte[] blindSignedNihSig = Convert.FromBase64String(doc.XPathSelectElement("/voteResponse/signatureNIH/nihSignature").Value);
            engine.Init(false, blindKeyParameters);
            // Initialised for decryption, the blinding engine divides out the blinding factor,
            // which turns the server's signature on the blinded value into a plain RSA-PSS
            // signature on the identifier.
            byte[] nihSig = engine.ProcessBlock(blindSignedNihSig, 0, blindSignedNihSig.Length);
            doc.XPathSelectElement("/voteResponse/signatureNIH/nihSignature").Value = Convert.ToBase64String(nihSig);
            //overenie podpisu
            PssSigner verifier = new PssSigner(new RsaEngine(), new Sha512Digest());
            // Checks the unblinded signature as ordinary SHA-512 PSS against the public key; this
            // only succeeds if the server signed with the key from the downloaded certificate.
            verifier.Init(false, pubkey);
            verifier.BlockUpdate(bytes, 0, bytes.Length);
            if (verifier.VerifySignature(nihSig))
            {
                // Shows the identifier decoded back from nihData, and the timestamp serial number
                // from the response.
                MessageBox.Show("NIH: " + System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(
                    doc.XPathSelectElement("//nihData").Value)) + "\nTS S/N: " + doc.XPathSelectElement("//timestamp/serialNumber").Value);
                saveFileDialog1.OverwritePrompt = true;
                saveFileDialog1.Filter = "eVote súbory (*.evote)| *.evote";
                if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The saved file holds the response with the unblinded signature, not the
                    // blinded one the server returned.
                    doc.Save(saveFileDialog1.FileName);
                }
            }
            else
            {
                MessageBox.Show("Chyba: Neplatný podpis NIH volebným serverom", "Chyba");
            }
 
        }

        //odosle data na ipadresa:port a vrati socket
        private Socket sendConnectionSendPhase(IPAddress ip_address, int port, byte[] sendData)
        {
            // Opens an IPv4 TCP connection, sends the whole payload, then shuts down only the
            // sending side and returns the still-open socket for sendConnectionResponsePhase to
            // read and dispose.
            Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            clientSocket.Connect(ip_address, port);
            clientSocket.Send(sendData);
            // Closing the send direction signals the end of the request, so the server can read
            // until end of stream; the receiving direction stays open for the reply.
            clientSocket.Shutdown(SocketShutdown.Send);
            return clientSocket;
        }

        //zo socketu (z metody vyssie) precita odpoved
        private byte[] sendConnectionResponsePhase(Socket clientSocket)
        {
            // Reads until the peer closes the connection and returns all bytes received, or null
            // if a receive fails.
            byte[] buffer = new byte[256];
            byte[] accumulator = new byte[0];
            while (true)
            {
                int receivedLen;
                try
                {
                    // Receive blocks until data arrives and returns 0 only when the server closes
                    // its side.
                    receivedLen = clientSocket.Receive(buffer);
                }
                catch
                {
                    MessageBox.Show("Chyba: Spojenie prerušené", "Chyba");
                    return null;
                }

                // Each pass copies the accumulator into a larger array, e.g. a 300-byte reply
                // arrives as 256, then 44, then 0 bytes, giving 256, 300 and again 300 bytes.
                byte[] NewBuffer = new byte[accumulator.Length + receivedLen];
                Buffer.BlockCopy(accumulator, 0, NewBuffer, 0, accumulator.Length);
                Buffer.BlockCopy(buffer, 0, NewBuffer, accumulator.Length, receivedLen);
                accumulator = NewBuffer;

                // The zero-length read is appended (adding nothing) before the loop exits, so the
                // result holds exactly the bytes received.
                if (receivedLen == 0) { break; }
            }
            // The socket is disposed only on this normal path.
            clientSocket.Dispose();
            return accumulator;
        }

        /// <summary>
        /// Reloads a previously stored third envelope from a fixed relative path into vote and
        /// repeats the whole send with a fresh blinding factor.
        /// </summary>
        private void buttonResendVote_Click(object sender, EventArgs e)
        {
            vote = XDocument.Load("temp/lastSentVote.xml");
            buttonSendVote_Click(sender, e);
        }

        /// <summary>
        /// Turns the five predefined XML entities back into characters; null or empty input is
        /// returned unchanged.
        /// </summary>
        static string UnescapeXML(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            string product = s;
            product = product.Replace("&apos;", "'");
            product = product.Replace("&quot;", "\"");
            product = product.Replace("&gt;", ">");
            product = product.Replace("&lt;", "<");
            // "&amp;" is replaced last so that escaped entity text stays literal, e.g. "&amp;lt;"
            // becomes "&lt;" and not "<".
            product = product.Replace("&amp;", "&");
            return product;
        }

        /// <summary>
        /// Shows the create button exactly when the identifier is 20 characters long, the length
        /// generateNIH_Click produces; any other length hides it.
        /// </summary>
        private void inputNIH_TextChanged(object sender, EventArgs e)
        {
            if (inputNIH.TextLength == 20)
            {   
                buttonCreateVote.Visible = true;
            }
            else
            {
                buttonCreateVote.Visible = false;
            }
        }
 

 
        
    }
}
