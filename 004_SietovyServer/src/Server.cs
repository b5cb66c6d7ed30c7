/*
 * Accepts votes over TCP and stores them. The constructor reads `sisConfig.xml`, loads the
 * certificate and password-protected private key, and builds `blindSignKey` from the key's modulus
 * and private exponent. It then starts a listener thread, which gives each client its own
 * `HandleClientComm` thread. The handler reads the whole request, unescapes and parses it, and
 * validates it against a schema. It then removes `randomVoteIdentifier` and RSA-signs its bytes.
 * It sends the SHA-512 of the rest to a timestamp service and validates the reply. Under an
 * exclusive file lock it increments `Data/maxSavedVotes.toss`, saves the vote with its timestamp
 * as `votes/<id>.xml`, and answers with a `voteResponse`. Both sides end a message by shutting
 * down sending and read until zero bytes arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Security.Cryptography;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

using OpenSSL.Crypto;
using OpenSSL.X509;
using OpenSSL.Core;
using Org.BouncyCastle.Crypto;

namespace SietovyServer
{
	class Server
	{
		/// <summary>
		/// A relative path, so it resolves against the current working directory.
		/// </summary>
		static string configFile = "sisConfig.xml";		
		
		private int onlineServerPort;
		private IPAddress onlineTimeStampAddress;
		private int onlineTimeStampPort;
		private string blindSignatureCertificateFile;
		private string blindSignaturePrivateKeyFile;
		/// <summary>
		/// Static and set by the constructor; every client thread reads these.
		/// </summary>
		static string voteInputSchemaFile;
		static string timestampSchemaFile;
		private TcpListener tcpListener;
		private Thread listenThread;
		private X509Certificate blindSignatureCertificate;
		private CryptoKey blindSignaturePrivateKey;
		/// <summary>
		/// Holds only the modulus and private exponent; each `BlindSign` call builds its own
		/// `RsaEngine` over it.
		/// </summary>
		static RsaKeyParameters blindSignKey;
		
		/// <summary>
		/// Returns false instead of throwing on any failure. That covers a bad schema, a validation
		/// error (with a null handler, `Validate` throws) and a null document.
		/// </summary>
		public static bool Validate_XML(XDocument validated_xml, XDocument xsd_schema)
		{
			bool ret = true;
			try
			{
				XmlSchemaSet schemas = new XmlSchemaSet();
				schemas.Add(null, XmlReader.Create(new StringReader(xsd_schema.ToString())));
				validated_xml.Validate(schemas, null, true);
			}
			catch
			{
				ret=false;
			}
			
			return ret;
		}
		
		/// <summary>
		/// `&amp;amp;` is replaced last, so "&amp;amp;lt;" becomes "&amp;lt;" and not "&lt;".
		/// </summary>
		private static string UnescapeXML(string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;

			string returnString = s;
			returnString = returnString.Replace("&apos;", "'");
			returnString = returnString.Replace("&quot;", "\"");
			returnString = returnString.Replace("&gt;", ">");
			returnString = returnString.Replace("&lt;", "<");
			returnString = returnString.Replace("&amp;", "&");
			return returnString;
		}
		
		/// <summary>
		/// Hashes the ASCII form of the vote to a 64-byte SHA-512 digest and sends only that. It
		/// returns null on connect failure, no reply or unparsable reply. The caller has already
		/// removed `randomVoteIdentifier`, so the digest does not cover it.
		/// </summary>
		private XDocument GetTimeStamp(XDocument vote)
		{
		SHA512 hash = SHA512.Create();
		byte[] dataToSend = hash.ComputeHash(Encoding.ASCII.GetBytes(vote.ToString()));
		Socket sender;
			try
			{
				sender = sendConnectionSendPhase(onlineTimeStampAddress, onlineTimeStampPort, dataToSend);
			}
			catch
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: nie je mozne nadviazat spojenie s Poskytovatelom sluzby casovej peciatky");
				return null;
			}
		
		byte[] responseData = sendConnectionResponsePhase(sender);
		
			if(responseData == null)
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Poskytovatel sluzby casovej peciatky neodpoveda");
				return null;
			}
			
			try
			{
				return XDocument.Parse(Encoding.ASCII.GetString(responseData));
			}
			catch
			{
				return null;
			}
		}
		
		public static BigInteger opensslBigToBigInteger(string opensslInt)
		{
			try
			{
				// Accepts hex text with colons and whitespace: "0A:FF" becomes "0AFF", which is
				// 2815. It returns null if parsing fails.
				string hexs = opensslInt.Replace(":","");
				hexs = Regex.Replace(hexs, "\\s+","");	
				return new BigInteger(hexs,16);
			}
			catch
			{
				return null;
			}
		}
		
		byte[] BlindSign(byte[] subject)
		{
		// An `RsaEngine` set up with private parameters computes m^d mod n on the bytes as given,
		// with no padding or hashing. Input larger than the modulus throws, which gives null.
		RsaEngine engine = new RsaEngine();
			try
			{
				engine.Init(true,blindSignKey);
				return engine.ProcessBlock(subject,0,subject.Length);
			}
			catch
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Podpis NIH nie je mozne vytvorit");
				return null;
			}
		}
		
		private XElement SignNIH(string nih)
		{
			try
			{
				// Invalid base64 throws, and so does a null signature passed to `ToBase64String`;
				// both make this return null. The element carries the data, the DER certificate
				// and the signature, each in base64.
				var nihData = Convert.FromBase64String(nih);
				var nihSignature = BlindSign(nihData);
				
				return new XElement("signatureNIH",
					new XElement("nihData",Convert.ToBase64String(nihData)),
					new XElement("tossSignCertificate",Convert.ToBase64String(blindSignatureCertificate.DER)),
					new XElement("nihSignature", Convert.ToBase64String(nihSignature)));
			}
			catch
			{
				return null;
			}
			
		}
		
		public Server(string blindSignaturePrivateKeyPassword)
		{
			// Each step returns early with a message, so any failure leaves no listener thread and
			// the object serves nothing. The key must load before `blindSignKey` can be built from
			// it.
			try
			{
				var config = XDocument.Load(configFile);
				onlineServerPort = int.Parse(config.XPathSelectElement("/sisConfig/onlineServerPort").Value.Trim());
				onlineTimeStampAddress = IPAddress.Parse(config.XPathSelectElement("/sisConfig/onlineTimeStampAddress").Value.Trim());
				voteInputSchemaFile = config.XPathSelectElement("/sisConfig/voteInputSchemaFile").Value.Trim();
				timestampSchemaFile = config.XPathSelectElement("/sisConfig/timestampSchemaFile").Value.Trim();
				onlineTimeStampPort = int.Parse(config.XPathSelectElement("/sisConfig/onlineTimeStampPort").Value.Trim());
				blindSignatureCertificateFile = config.XPathSelectElement("/sisConfig/blindSignatureCertificateFile").Value.Trim();
				blindSignaturePrivateKeyFile = config.XPathSelectElement("/sisConfig/blindSignaturePrivateKeyFile").Value.Trim();
			}
			catch
			{
				Console.WriteLine("Chyba: Poskodeny alebo neexistujuci konfiguracny subor sisConfig.xml");
				return;
			}
			
			
			try
			{
				blindSignatureCertificate = X509Certificate.FromDER(BIO.File(blindSignatureCertificateFile, "r"));
			}
			catch
			{
				Console.WriteLine("Chyba: Poskodeny alebo neexistujuci certifikat pre overenie podpisu NIH");
				return;
			}
			
			
			try
			{
				blindSignaturePrivateKey = CryptoKey.FromPrivateKey(BIO.File(blindSignaturePrivateKeyFile, "r"),blindSignaturePrivateKeyPassword);
			}
			catch
			{
				Console.WriteLine("Chyba: Poskodeny alebo neexistujuci sukromny kluc (alebo heslo) pre podpis NIH");
				return;
			}
			
			try
			{
				// A null from `opensslBigToBigInteger` makes this constructor throw, which is
				// reported as a damaged key.
				blindSignKey = new RsaKeyParameters(true, opensslBigToBigInteger(blindSignaturePrivateKey.GetRSA().PublicModulus.ToString()), opensslBigToBigInteger(blindSignaturePrivateKey.GetRSA().PrivateExponent.ToString()));
			}
			catch
			{
				Console.WriteLine("Chyba: Poskodeny sukromny kluc (alebo heslo) pre podpis NIH");
				return;
			}
			
			try
			{
				// Listens on every interface; the port is bound only when the thread calls
				// `Start`.
				tcpListener = new TcpListener(IPAddress.Any, onlineServerPort);
				listenThread = new Thread(new ThreadStart(ListenForClients));
				listenThread.Start();
			}
			catch
			{
				Console.WriteLine("Chyba: Port " + onlineServerPort.ToString() + " nie je dostupny");
			}
		}
		
		private void ListenForClients()
		{
			tcpListener.Start();
			Console.WriteLine("Sietovy Server (SiS)");
			// Runs forever; accept errors are skipped and the loop goes on.
			while (true)
			{
				try
				{
					//blocks until a client has connected to the server
					TcpClient client = tcpListener.AcceptTcpClient();		
					Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
					clientThread.Start(client);
				}
				catch
				{
					continue;
				}
			}
		}
		
		// 2. faza
		private byte[] receiveConnectionReceivePhase(NetworkStream clientStream)
		{
			// Appends chunks of up to 1024 bytes until the client closes its sending side. A
			// 1500-byte request reads as 1024, 476, then 0. A socket error gives null, and a
			// client that sends nothing gives an empty array.
			byte[] data = new byte[0];
			byte[] dataBlock = new byte[1024];
			while (true)
			{
				byte[] tmpData;
				int numberOfBytesRead = 0;
				try
				{
					//blocks until a client sends a message
					numberOfBytesRead = clientStream.Read(dataBlock, 0, dataBlock.Length);

					tmpData = new byte[data.Length + numberOfBytesRead];
					Buffer.BlockCopy(data,0,tmpData, 0, data.Length);
					Buffer.BlockCopy(dataBlock, 0, tmpData, data.Length, numberOfBytesRead);
					data = tmpData;
				}
				catch
				{
					//a socket error has occured
					data = null;
					break;
				}
				
				if (numberOfBytesRead == 0)
				{
					break;
				}
			}
			
			return data;
		}
		
		// 3. faza
		private void receiveConnectionResponsePhase(NetworkStream clientStream, byte[] data)
		{
			clientStream.Write(data, 0, data.Length);
		}
		
		private Socket sendConnectionSendPhase(IPAddress ip_address, int port, byte[] sendData)
		{
    		// Connects over IPv4 and sends everything. Shutting down the send side tells the peer
    		// the request is complete, while the socket stays open to read the reply.
    		Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    		sender.Connect(ip_address, port);
			sender.Send(sendData);
			sender.Shutdown(SocketShutdown.Send);
			return sender;
		}
		
		private byte[] sendConnectionResponsePhase(Socket clientSocket)
		{
		// Mirrors the receive phase with 256-byte chunks and disposes the socket once `Receive`
		// returns 0. An error returns null.
		byte[] receiveData = new byte[256];
		byte[] data = new byte[0];
			while(true)
			{
				int bytes_rec;
				try
				{            
	    			bytes_rec = clientSocket.Receive(receiveData);
				}
				catch
				{
					return null;
				}
				
				byte[] tmpData = new byte[data.Length + bytes_rec];
				Buffer.BlockCopy(data, 0, tmpData, 0, data.Length);
				Buffer.BlockCopy(receiveData, 0, tmpData, data.Length, bytes_rec);
				data = tmpData;
				
				if(bytes_rec == 0)
				{
					break;
				}
			}
			clientSocket.Dispose();
			return data;
		}
		
		private void HandleClientComm(object client)
		{
		// Both schemas are reloaded from disk on every connection.
		XDocument voteInputSchema;
			try
			{
				voteInputSchema = XDocument.Load(voteInputSchemaFile);
			}
			catch
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Neplatna XML schema pre 3. obalku");
				return;
			}
			
		XDocument timestampSchema;	
			try
			{
				timestampSchema = XDocument.Load(timestampSchemaFile);
			}
			catch
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Neplatna XML schema pre casovu peciatku");
				return;
			}
			
		byte[] voteInput;
		TcpClient tcpClient;
		NetworkStream clientStream;
			try
			{
				tcpClient = (TcpClient)client;
				//blocking-load
				clientStream = tcpClient.GetStream();
				voteInput = receiveConnectionReceivePhase(clientStream);
			}
			catch
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Spojenie s volebnou aplikaciou zlyhalo");
				return;
			}	
			
			if(voteInput == null || voteInput.Length == 0)
			{
				tcpClient.Close();
				return;
			}
			
		XDocument clientVote;
			try
			{
				// `Encoding.ASCII` turns bytes above 127 into '?' before the unescaped text is
				// parsed.
				clientVote = XDocument.Load(new StringReader(UnescapeXML(Encoding.ASCII.GetString(voteInput))));
			}
			catch
			{
				tcpClient.Close();
				return;
			}	
			
			if(!Validate_XML(clientVote,voteInputSchema))
			{
				tcpClient.Close();
				return;
			}
			
		// The identifier is removed from the vote, so neither the timestamp digest nor the saved
		// file contains it. Its signed form goes only into the response to the client.
		XElement nih = clientVote.XPathSelectElement("//randomVoteIdentifier");
			nih.Remove();
			nih = SignNIH(nih.Value);
			
			if(nih == null)
			{
				tcpClient.Close();
				return;
			}			
			
		XDocument timestamp = GetTimeStamp(clientVote);
			if(!Validate_XML(timestamp,timestampSchema))
			{
				tcpClient.Close();
				return;
			}
			
		XDocument serverResponse = new XDocument(new XElement("voteResponse", timestamp.Root, nih));
			
			bool fileInUse = false;
			StreamReader reader = null;
			FileStream highest_id_file = null;
			if(!File.Exists("Data/maxSavedVotes.toss"))
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Subor maxSavedVotes.toss je nedostupny");
				tcpClient.Close();
				return;
			}
			// Holding the exclusive handle from read to write makes read-increment-write atomic
			// across handler threads and the `-z` command, which opens the same file the same way.
			do
			{
				fileInUse = false;
				try
				{
					highest_id_file = File.Open("Data/maxSavedVotes.toss", FileMode.Open, FileAccess.ReadWrite, FileShare.None);
					reader = new StreamReader(highest_id_file);
				}
				catch
				{
					fileInUse = true;
				}
			}while(fileInUse);
			
			int newVoteId;
			try
			{
				// A file holding "41" gives id 42, which is written back and used for
				// `votes/42.xml`.
				newVoteId = int.Parse(reader.ReadLine())+1;
			}
			catch
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Subor maxSavedVotes.toss je poskodeny");
				highest_id_file.Close();
				tcpClient.Close();
				return;
			}
			
			try
			{													
				// Truncate before writing. Closing the writer also closes the stream, which
				// releases the lock.
				highest_id_file.SetLength(0);
				StreamWriter writer = new StreamWriter(highest_id_file);
				writer.Write(newVoteId);
				writer.Close();
			}
			catch
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Subor maxSavedVotes.toss je nedostupny");
				highest_id_file.Close();
				tcpClient.Close();
				return;
			}
						
			// The timestamp becomes the last child of the vote's root.
			clientVote.Root.LastNode.AddAfterSelf(timestamp.Root);
			
			try
			{
				// The counter has already advanced, so a failed save leaves that id unused.
				clientVote.Save("votes/" + newVoteId.ToString() + ".xml");
			}
			catch
			{
				Console.WriteLine(DateTime.Now.ToString() + " Chyba: Chyba pri ukladani hlasu");
				tcpClient.Close();
				return;
			}
			
			try
			{
				// The response is sent only after the vote is stored, and send errors are ignored.
				receiveConnectionResponsePhase(clientStream, Encoding.ASCII.GetBytes(serverResponse.ToString()));
			}
			catch
			{
				
			}
			tcpClient.Close();
		}
	}
}
