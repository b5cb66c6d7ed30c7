/*
 * Runs a TCP timestamp service on the loopback interface. Each accepted client gets its own
 * thread, which reads the request bytes until the client stops sending. It then increments a
 * serial number kept in a file and signs the serial, the request, the UTC time and the certificate
 * together with RSA-PSS over SHA-512. The reply is an XML document holding those parts and the
 * signature. The certificate and private key are loaded when the Server is constructed and are
 * shared by all client threads.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using OpenSSL.X509;
using OpenSSL.Core;
using OpenSSL.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace TimeStampServer
{
    class Server
    {

        private TcpListener tcpListener;
        private Thread listenThread;
        Int32 onlineServerPort = 7778;
        IPAddress tempOnlineStorageServerAddress = IPAddress.Parse("127.0.0.1");

        /// <summary>
        /// Both field initializers read their files during construction, so a missing or unreadable
        /// file makes the constructor throw before any listening starts.
        /// </summary>
        X509Certificate timestampCert = X509Certificate.FromDER(BIO.File("timestampCert.DER", "r"));
        CryptoKey timestampCertPrivateKey = CryptoKey.FromPrivateKey(BIO.File("timestampCert.pem", "r"), "PRIVATE_KEY_PASSPHRASE");

        /// <summary>
        /// Removes colons and whitespace from an OpenSSL hex dump and parses the rest as base 16,
        /// so "0A:1B" becomes "0A1B", which is 2587.
        /// </summary>
        public static BigInteger opensslBigToBigInteger(String opensslInt)
        {
            String hexOpensslNum = opensslInt.Replace(":", "");
            hexOpensslNum = Regex.Replace(hexOpensslNum, "\\s+", "");
            return new BigInteger(hexOpensslNum, 16);
        }

        /// <summary>
        /// Converts the OpenSSL RSA key to a BouncyCastle private key through its textual hex form,
        /// then produces a PSS signature with SHA-512 over the whole subject.
        /// </summary>
        private byte[] timestampSign(byte[] subject, OpenSSL.Crypto.RSA rsa)
        {

           Org.BouncyCastle.Crypto.IAsymmetricBlockCipher cipher = new RsaEngine();
           RsaKeyParameters priv = new RsaKeyParameters(true, opensslBigToBigInteger(rsa.PublicModulus.ToString()), opensslBigToBigInteger(rsa.PrivateExponent.ToString()));


            PssSigner signer = new PssSigner(cipher, new Sha512Digest());
            signer.Init(true, priv);
            signer.BlockUpdate(subject, 0, subject.Length);
            return signer.GenerateSignature();
        }

        /// <summary>
        /// Returns right after starting the accept thread; that thread is a foreground thread, so
        /// it keeps the process alive after Main returns.
        /// </summary>
        public Server()
        {
          
            this.tcpListener = new TcpListener(tempOnlineStorageServerAddress, onlineServerPort);
            this.listenThread = new Thread(new ThreadStart(ListenForClients));
            this.listenThread.Start();

        }


        /// <summary>
        /// Never exits; each accepted connection is handed to a new thread running
        /// HandleClientComm.
        /// </summary>
        private void ListenForClients()
        {
            this.tcpListener.Start();
            Console.WriteLine("Timestamp Server - Daemon");

            while (true)
            {
                //blocks until a client has connected to the server
                TcpClient client = this.tcpListener.AcceptTcpClient();

                //create a thread to handle communication with connected client
                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.Start(client);


            }

        }

        /// <summary>
        /// Collects everything the client sends until it closes its sending side. A 1500-byte
        /// request arriving as 1024 and 476 bytes grows the buffer to 1024, then 1500. Returns null
        /// if a read throws.
        /// </summary>
        private byte[] receiveConnectionReceivePhase(NetworkStream clientStream)
        {

            byte[] receivedData = new byte[0];
            byte[] receivedDataBlock = new byte[1024];
            int bytesRead = 0;

            while (true)
            {
                try
                {
                    bytesRead = clientStream.Read(receivedDataBlock, 0, receivedDataBlock.Length);
                    byte[] tempDataArray = new byte[receivedData.Length + bytesRead];
                    Buffer.BlockCopy(receivedData, 0, tempDataArray, 0, receivedData.Length);
                    Buffer.BlockCopy(receivedDataBlock, 0, tempDataArray, receivedData.Length, bytesRead);
                    receivedData = tempDataArray;
                }
                catch
                {
                    Console.WriteLine("Voting Application - connection error");
                    receivedData = null;
                    break;
                }
                // The zero-byte read is appended before this check, which is harmless because it
                // adds nothing.
                if (bytesRead == 0)
                {
                    Console.WriteLine("Voting Application - disconnected/waiting for response");
                    break;
                }
            }
            return receivedData;
        }

        private void receiveConnectionResponsePhase(NetworkStream clientStream, byte[] data)
        {
            clientStream.Write(data, 0, data.Length);
        }



        /// <summary>
        /// Empty or failed requests skip signing, and the connection is simply closed.
        /// </summary>
        private void HandleClientComm(object client)
        {
            Console.WriteLine("TOSS - connected");
            TcpClient tcpClient = (TcpClient)client;
            NetworkStream clientStream = tcpClient.GetStream();

            byte[] receivedData = receiveConnectionReceivePhase(clientStream);
            

            if (receivedData != null && receivedData.Length > 0)
            {
                bool error;
                StreamReader reader = null;

                FileStream fs = null;

                if (!File.Exists("maxSavedSerialNum.toss"))
                {
                    Console.WriteLine("TOSS - maxSavedSerialNum.toss not found");
                    tcpClient.Close();
                    return;
                }
                // Retries until the serial file opens with FileShare.None, so concurrent client
                // threads take turns on the increment.
                do
                {
                    error = false;
                    try
                    {
                        fs = File.Open("maxSavedSerialNum.toss",FileMode.Open, FileAccess.ReadWrite,
                            FileShare.None);
                        reader = new StreamReader(fs);
                    }
                    catch
                    {
                        error = true;
                    }
                } while (error);

                // A stored "41" yields serial 42, which is written back after truncating the file;
                // closing the writer also closes the stream and releases the lock.
                long serialNumToSave = long.Parse(reader.ReadLine()) + 1;
                fs.SetLength(0);
                StreamWriter writer = new StreamWriter(fs);
                writer.Write(serialNumToSave);
                writer.Close();
                

                // The timestamp text uses the current culture's default DateTime format.
                byte[] date = System.Text.Encoding.ASCII.GetBytes(DateTime.Now.ToUniversalTime().ToString());
                byte[] serialNum = System.Text.Encoding.ASCII.GetBytes(serialNumToSave.ToString());


                byte[] publicCert = timestampCert.DER;

                //signing
                byte[] dataForSign = new byte[receivedData.Length + date.Length + publicCert.Length + serialNum.Length];


                // The signed bytes are serial, request, date, then certificate DER, concatenated
                // with no separators.
                Buffer.BlockCopy(serialNum, 0, dataForSign, 0, serialNum.Length);
                Buffer.BlockCopy(receivedData, 0, dataForSign, serialNum.Length, receivedData.Length);
                Buffer.BlockCopy(date, 0, dataForSign, serialNum.Length + receivedData.Length, date.Length);
                Buffer.BlockCopy(publicCert, 0, dataForSign, serialNum.Length + receivedData.Length + date.Length, publicCert.Length);

                XDocument xDocument = new XDocument();

                // The dataHash element carries the received bytes themselves, Base64-encoded. The
                // serial, date and certificate are the same bytes that were signed.
                XElement root = new XElement("timestamp",
                   new XElement("serialNumber", System.Text.Encoding.ASCII.GetString(serialNum)),
                   new XElement("dataHash", Convert.ToBase64String(receivedData)),
                   new XElement("dateTime", System.Text.Encoding.ASCII.GetString(date)),
                   new XElement("certificate", Convert.ToBase64String(publicCert)),
                   new XElement("signature", Convert.ToBase64String(timestampSign(dataForSign, timestampCertPrivateKey.GetRSA())))
                   );

                xDocument.AddFirst(root);

                receiveConnectionResponsePhase(clientStream, System.Text.Encoding.ASCII.GetBytes(xDocument.ToString()));
                Console.WriteLine("TOSS - TS sent and connection terminated.");
            }

            tcpClient.Close();

        }
    }
}
