/*
 * Runs a TCP timestamping service. It reads a byte payload from each client until the client stops
 * sending and takes the next serial number from a counter file that it holds under an exclusive
 * lock. It then signs the serial, payload, current UTC time and certificate with RSA-PSS over
 * SHA-512 and sends back an XML document holding those parts. Configuration and the private key
 * are loaded once at construction, and only then does the listener thread start; every client is
 * handled on its own thread.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Threading;
using OpenSSL.Core;
using OpenSSL.Crypto;
using OpenSSL.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace PoskytovatelCasovejPeciatky
{
    class Program
    {
        /// <summary>
        /// Starts the server only with exactly two arguments, the flag and the private key
        /// password; anything else prints usage and exits.
        /// </summary>
        static void Main(string[] args)
        {
            // Because && binds tighter than ||, this reads as wrong count or unknown flag; for
            // example ["-s", "pw"] reaches the server and ["-s"] prints usage.
            if ((args.Length != 2) || (args[0] != "--spustit-server") && (args[0] != "-s"))
            {
                Console.WriteLine("Poskytovatel sluzby casovej peciatky");
                Console.WriteLine("Nezadany parameter" + "\n" + "Dostupne parametre:\n--spustit-server (-s) <heslo sukromneho kluca na tvorbu casovej peciatky>");
            }
            else
            {
                // The constructor returns after starting a foreground listener thread, so the
                // process keeps running after Main ends; on any setup error no thread exists and
                // the process exits.
                new Server(args[1]);
            }
        }
    }
    
    /// <summary>
    /// Holds the configuration, certificate and decrypted key shared read-only by all client
    /// threads after construction.
    /// </summary>
    class Server
    {
        private XDocument config = null;
        private int onlineServerPort = 0;
        private IPAddress tempOnlineStorageServerAddress = null;
        private X509Certificate timestampCert = null;
        private CryptoKey timestampCertPrivateKey = null;
        private string timestampCertPrivateKeyPassword = null;

        private TcpListener tcpListener;
        private Thread listenThread;
        /// <summary>
        /// Relative path, so it is resolved against the process working directory, as is the serial
        /// counter file.
        /// </summary>
        private string configFile = "pcpConfig.xml";

        /// <summary>
        /// Strips colons and whitespace, then parses base 16, so "0A:FF" becomes "0AFF" and 2815;
        /// any parse failure yields null instead of throwing.
        /// </summary>
        public static BigInteger opensslBigToBigInteger(string opensslInt)
        {
            // OpenSSL hex text to BigInteger
            try
            {
                string temp = opensslInt.Replace(":", "");
                temp = Regex.Replace(temp, @"\s+", "");
                return new BigInteger(temp, 16);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Produces an RSA-PSS signature with SHA-512 over subject using the modulus and private
        /// exponent taken from the OpenSSL key, returning null on any error so the caller can drop
        /// the client.
        /// </summary>
        private byte[] timestampSign(byte[] subject, RSA rsa)

        {
            RsaEngine engine = new RsaEngine();
            try
            {
                // Vytvorenie nastaveni na sifrovanie a desifrovanie 
                RsaKeyParameters rsaKeyParameters = new RsaKeyParameters(true,
                    opensslBigToBigInteger(rsa.PublicModulus.ToString()), // Pouzitie rozsirujuce triedy opensslBigToBigInteger na prevod OpenSSL BIGNUM na .NET bezpecny BigInteger
                    opensslBigToBigInteger(rsa.PrivateExponent.ToString()));
                // Priprava Pss Signer s RSA a SHA512
                PssSigner signer = new PssSigner(engine, new Sha512Digest());
               
                signer.Init(true, rsaKeyParameters);
                signer.BlockUpdate(subject, 0, subject.Length);
              // The signature length equals the modulus size in bytes, for example 256 bytes for a
              // 2048-bit key.
              return signer.GenerateSignature();
            }
            catch
            {
                Console.WriteLine(DateTime.Now.ToString() + " Chyba: Chyba pri tvorbe casovej peciatky");
                return null;
            }
        }
    	
        /// <summary>
        /// Each stage catches its own failure, prints a specific message and returns early, so the
        /// listener is started only after the config, certificate and key have all loaded.
        /// </summary>
        public Server(string timestampCertPrivateKeyPassword) 
    	    {
            Console.WriteLine("Poskytovatel sluzby casovej peciatky");
            
			try
				{
				config = XDocument.Load(configFile);
				// Each XPath lookup must find its element; a missing one throws and lands in the
				// catch below.
				onlineServerPort = int.Parse(config.XPathSelectElement("/pcpConfig/onlineServerPort").Value.Trim());
				tempOnlineStorageServerAddress = IPAddress.Parse(config.XPathSelectElement("/pcpConfig/tempOnlineStorageServerAddress").Value.Trim());				
				timestampCert = X509Certificate.FromDER(BIO.File(config.XPathSelectElement("/pcpConfig/timestampCert").Value.Trim(), "r"));
				}
			catch
				{
                Console.WriteLine("Chyba: Poskodeny alebo neexistujuci konfiguracny subor " + configFile);
                return;
				}
			try
				{
				// Loaded separately so that a wrong password is reported apart from a damaged
				// config file.
				timestampCertPrivateKey = CryptoKey.FromPrivateKey(BIO.File(config.XPathSelectElement("/pcpConfig/timestampCertPrivateKey").Value.Trim(), "r"), timestampCertPrivateKeyPassword);
				}
			catch
				{ 
                Console.WriteLine("Chyba: Nespravne heslo alebo poskodeny konfiguracny subor " + configFile);
                return;
				}
			try
				{
                // Spustenie pocuvania na porte
                tcpListener = new TcpListener(tempOnlineStorageServerAddress, onlineServerPort);
                // Listening runs on its own thread so the constructor can return to Main.
                listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.Start();
				}
			catch
				{ 
                Console.WriteLine("Chyba: Server nie je mozne spustit");
				return;
				}
	        }
		
        /// <summary>
        /// Accepts clients forever; an accept error is logged and the loop continues with the next
        /// client.
        /// </summary>
        private void ListenForClients()
        {
		this.tcpListener.Start();
		while (true)
			{
            // Prijimanie klientov a ich poziadaviek
			try
				{
                TcpClient client = this.tcpListener.AcceptTcpClient();
                // One thread per client, so several requests may reach the serial counter file at
                // once.
                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.Start(client);
				}
			catch
				{ 
                Console.WriteLine(DateTime.Now.ToString() + " Chyba: Chyba spojenia so Sietovym serverom (SiS)");
				}
			}
        }

        /// <summary>
        /// Collects the whole request into one array, reading in blocks of up to 1024 bytes until
        /// Read returns 0 when the client stops sending; for 1500 bytes the reads give 1024, 476
        /// and 0, leaving 1500 bytes. Returns null on a read error.
        /// </summary>
        private byte[] receiveConnectionReceivePhase(NetworkStream clientStream)
        {
        // Sprava sa na vstupe po blokoch po 1024 bajtov do byte pola receivedData. Skoncit cyklus prijimania
        byte[] receivedData = new byte[0];
        byte[] receivedDataBlock = new byte[1024];
         while (true)
            {
            int bytesRead = 0;
			byte[] tempReceivedData;
            try
            	{
                //blocks until a client sends a message
                bytesRead = clientStream.Read(receivedDataBlock, 0, receivedDataBlock.Length); 
                // Each block grows the array by copying the old contents and appending only the
                // bytesRead valid bytes of the block.
                tempReceivedData = new byte[receivedData.Length + bytesRead];
                Buffer.BlockCopy(receivedData, 0, tempReceivedData, 0, receivedData.Length);
                Buffer.BlockCopy(receivedDataBlock, 0, tempReceivedData, receivedData.Length, bytesRead);
                receivedData = tempReceivedData;
            	}
            catch
            	{
                 Console.WriteLine(DateTime.Now.ToString() + " Chyba: Chyba spojenia so Sietovym serverom (SiS)");
                receivedData = null;
                break; // Koniec vstupu
            	}
            if (bytesRead == 0)
            	{
                break; // Koniec vstupu
            	}
            }

        return receivedData;
        }
        /// <summary>
        /// Sends the full response in one write; a write error is logged and otherwise ignored.
        /// </summary>
        private void receiveConnectionResponsePhase(NetworkStream clientStream, byte[] data)
			{
		    try
		 		{
     			clientStream.Write(data, 0, data.Length);
		 		}
            catch
            	{
                 Console.WriteLine(DateTime.Now.ToString() + " Chyba: Chyba spojenia so Sietovym serverom (SiS)");
                return;
            	}
			}

		/// <summary>
		/// Per-client worker: read the request, reserve a serial number, build and sign the
		/// timestamp, reply and close.
		/// </summary>
		private void HandleClientComm(object client)
			{

			TcpClient tcpClient = (TcpClient)client;
			NetworkStream clientStream = null; // gets a stream for reading and writing
            byte[] data;
			try
				{
				clientStream = tcpClient.GetStream();
                data = receiveConnectionReceivePhase(clientStream);
				}
			catch
				{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Chyba spojenia so Sietovym serverom (SiS)");
				return;
				}

        // Tvorba casovej peciatky
        if (data != null && data.Length > 0)
            {
            bool errorInDatabaseOperation;
			StreamReader sr = null; // Serova cislo
			FileStream fs = null; // Serove cislo
            // The counter file must already exist and hold a number; it is never created here.
            if (!System.IO.File.Exists("maxSavedSerialNum.toss"))
            	{
                Console.WriteLine(DateTime.Now.ToString() + " Chyba: Subor maxSavedSerialNum.toss neexistuje");
                tcpClient.Close();
                return;
            	}
            // Opening with FileShare.None fails while another thread holds the file, so this loop
            // retries until it gets exclusive access, which keeps serial numbers unique across
            // threads.
            do
                {
                errorInDatabaseOperation = false;
                try
                {
                    fs = System.IO.File.Open("maxSavedSerialNum.toss", System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                    sr = new System.IO.StreamReader(fs);
                }
                catch
                {
                    errorInDatabaseOperation = true;
                }
                } while (errorInDatabaseOperation); // Cakat kym sa zmen serove cislo akceptovatelnym sposobom dostupne na zapis do databazy

			long serialNumber;
            try
            	{
                // If the file holds 41, this request gets serial 42, which is written back below.
                serialNumber = long.Parse(sr.ReadLine()) + 1; // Zvysenie serioveho cisla a jeho ulozenie do databazy
            	}
            catch
            	{
                Console.WriteLine(DateTime.Now.ToString() + " Chyba: Subor maxSavedSerialNum.toss je poskodeny");
                fs.Close();
                tcpClient.Close();
                return;
            	}
            StreamWriter sw;
            try
				{
                // Truncates before writing so the new number fully replaces the old text.
                fs.SetLength(0);
                sw = new StreamWriter(fs);
                sw.Write(serialNumber);
				}
            catch
            	{
                 Console.WriteLine(DateTime.Now.ToString() + " Chyba: Chyba spojenia so Sietovym serverom (SiS)");
                fs.Close();
                tcpClient.Close();
                return;
            	}
            // Closing the writer flushes the new serial and closes the underlying file stream,
            // which releases the lock for waiting threads.
            sw.Close();

            // Tvorba casovej peciatky ako takej

			byte[] timeStampData = Encoding.ASCII.GetBytes(DateTime.Now.ToUniversalTime().ToString()); // Tvorba z casovej peciatky ako takej
			// The serial becomes decimal ASCII text, and the time text follows the current
			// culture's default date format.
			byte[] serialNumberData = Encoding.ASCII.GetBytes(serialNumber.ToString()); // Priprava serioveho cisla casovej peciatky
			byte[] cert = this.timestampCert.DER; // Certifikat casovej peciatky

			// Signed layout is serial, then payload, then time text, then certificate DER; with
			// serial "42" and a 64-byte payload the parts start at offsets 0, 2 and 66, then 66
			// plus the time length. A verifier must join the XML fields in this same order.
			byte[] dataForSign = new byte[data.Length + timeStampData.Length + cert.Length + serialNumberData.Length];

			Buffer.BlockCopy(serialNumberData, 0, dataForSign, 0, serialNumberData.Length); // Priprava byte[] pola z casovej peciatky, serioveho cisla, hashu dat a certifikatu casovej peciatky 
			Buffer.BlockCopy(data, 0, dataForSign, serialNumberData.Length, data.Length);
			Buffer.BlockCopy(timeStampData, 0, dataForSign, serialNumberData.Length + data.Length, timeStampData.Length);
			Buffer.BlockCopy(cert, 0, dataForSign, serialNumberData.Length + data.Length + timeStampData.Length, cert.Length);

            // Podpis casovej peciatky
            byte[] signature = timestampSign(dataForSign, this.timestampCertPrivateKey.GetRSA());
            // Signing failure closes the connection without any response.
            if (signature == null)
            	{
                tcpClient.Close();
                return;
            	}
            // Holds exactly the signed parts, with the payload and certificate in Base64 and the
            // serial and time as the same ASCII text that was signed.
            XDocument timestamp = new XDocument(
                     new XElement("timestamp",
                            new XElement("serialNumber", Encoding.ASCII.GetString(serialNumberData)),
                            new XElement("dataHash", Convert.ToBase64String(data)), // Data zo siete su uz hash dalsi v poradi
                            new XElement("dateTime", Encoding.ASCII.GetString(timeStampData)),
                            new XElement("certificate", Convert.ToBase64String(cert)),
                            new XElement("signature", Convert.ToBase64String(signature))
                            ));
            receiveConnectionResponsePhase(clientStream, Encoding.ASCII.GetBytes(timestamp.ToString()));
			}
			// Reached on success and also when the payload was empty, so an empty request gets no
			// reply.
			tcpClient.Close();
			}
		
    }


}
