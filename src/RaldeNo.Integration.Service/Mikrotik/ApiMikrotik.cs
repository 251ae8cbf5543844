/*
 * Opens a TCP connection to a RouterOS API endpoint in the constructor and then trades sentences
 * over it. Send encodes each word with a variable-length prefix and ends the sentence with a zero
 * byte. Read decodes words back until a !done or !fatal sentence arrives. Login sends a plain
 * name/password login and, when the reply carries a ret challenge, answers with an MD5 response.
 * One client and its stream are shared by every call, so calls must run one after another, and
 * Close releases both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RaldeNo.Services.Core;

namespace RaldeNo.Integration.Service.Mikrotik
{
    /// <summary>
    /// Cliente da API do RouterOS (TCP, porta 8728 por padrão; "host:porta" escolhe outra).
    /// Cada palavra vai com o tamanho na frente e cada sentença termina com uma palavra vazia.
    /// </summary>
    public class ApiMikrotik
    {
        #region Private Atributes

        private const int DefaultPort = 8728;

        /// <summary>
        /// Used both as the socket send/receive timeouts and as the limit for the connection
        /// attempt, since the socket timeouts do not cover connecting.
        /// </summary>
        private const int TimeoutMilliseconds = 15000;

        private readonly TcpClient _client;

        private readonly NetworkStream _stream;

        #endregion

        #region Constructors

        public ApiMikrotik(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new ApplicationException("Endereço do MikroTik não configurado.");

            string address = host.Trim();
            int port = DefaultPort;
            int separator = address.LastIndexOf(':');

            // "host:porta"; um IPv6 sem porta (mais de um ':') fica como está
            if (separator > 0 && separator == address.IndexOf(':') && int.TryParse(address.Substring(separator + 1), out int parsedPort))
            {
                port = parsedPort;
                address = address.Substring(0, separator);
            }

            _client = new TcpClient();
            _client.ReceiveTimeout = TimeoutMilliseconds;
            _client.SendTimeout = TimeoutMilliseconds;

            using (var cancellation = new CancellationTokenSource(TimeoutMilliseconds))
            {
                try
                {
                    // Blocks the caller until the connect finishes or the 15-second token cancels
                    // it.
                    _client.ConnectAsync(address, port, cancellation.Token).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    // The client is closed before throwing because the constructor returns no
                    // object the caller could close.
                    _client.Close();
                    throw new TimeoutException($"Tempo esgotado ao conectar no MikroTik {address}:{port}.");
                }
                catch (SocketException)
                {
                    _client.Close();
                    throw;
                }
            }

            _stream = _client.GetStream();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Login do RouterOS 6.43+ (/login =name= =password=). Um RouterOS mais antigo responde com um desafio (=ret=),
        /// e então o login segue pelo MD5 do desafio.
        /// </summary>
        public bool Login(string user, string password)
        {
            Send(new[] { "/login", $"=name={user}", $"=password={password}" });

            // Read returns only after adding at least one sentence, so reply[0] always exists; a
            // !trap for bad credentials is first and fails the check below.
            List<string> reply = Read();

            if (!reply[0].StartsWith("!done", StringComparison.OrdinalIgnoreCase))
            {
                ErrorsLogger.LogError("MIKROTIK", $"Login recusado pelo MikroTik: {string.Join(" ", reply)}");
                return false;
            }

            // Example: "!done=ret=9f" splits into ["!done", "ret", "9f"], so a challenge follows;
            // a bare "!done" gives one element and means the plain login was accepted.
            string[] words = reply[0].Split('=');

            if (words.Length < 3 || words[1] != "ret")
                return true;

            // The response is "00" followed by the lowercase hex MD5 computed from the password
            // and the challenge.
            Send(new[] { "/login", $"=name={user}", $"=response=00{challengeResponse(password, words[2])}" });

            reply = Read();

            if (!reply[0].StartsWith("!done", StringComparison.OrdinalIgnoreCase))
            {
                ErrorsLogger.LogError("MIKROTIK", $"Login recusado pelo MikroTik: {string.Join(" ", reply)}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the whole sentence in memory and writes it with one call; the trailing zero byte
        /// is the empty word that ends the sentence.
        /// </summary>
        public void Send(string[] command)
        {
            using (var buffer = new MemoryStream())
            {
                foreach (string word in command)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(word);

                    writeLength(buffer, bytes.Length);
                    buffer.Write(bytes, 0, bytes.Length);
                }

                buffer.WriteByte(0);

                // GetBuffer returns the internal array, which can be longer than the data written,
                // so the explicit Length limits what is sent.
                _stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }

        /// <summary>
        /// Lê as sentenças da resposta até o !done (ou !fatal). Cada sentença vem como uma string só, com as palavras
        /// emendadas, por exemplo "!re=.id=*3=name=teste", "!done=ret=*4" e "!fatal=not logged in".
        /// Em words, quando dada, vão também as palavras de cada sentença, separadas (um valor pode conter '=').
        /// </summary>
        public List<string> Read(List<string[]> words = null)
        {
            List<string> sentences = new List<string>();
            StringBuilder sentence = new StringBuilder();
            List<string> sentenceWords = new List<string>();

            while (true)
            {
                // A zero length is the empty word that ends a sentence.
                int length = readLength();

                if (length > 0)
                {
                    string word = Encoding.UTF8.GetString(readBytes(length));
                    sentenceWords.Add(word);

                    // palavras sem '=' (a mensagem do !fatal, por exemplo) ficam separadas por '=' como os atributos
                    if (sentence.Length > 0 && !word.StartsWith("="))
                        sentence.Append('=');

                    sentence.Append(word);
                    continue;
                }

                // An empty word with nothing pending is skipped instead of producing an empty
                // sentence.
                if (sentence.Length == 0)
                    continue;

                string text = sentence.ToString();
                sentences.Add(text);
                words?.Add(sentenceWords.ToArray());
                sentence.Clear();
                sentenceWords.Clear();

                // !re and !trap sentences are collected and reading goes on, so a reply of !trap
                // then !done comes back as both sentences.
                if (text.StartsWith("!done", StringComparison.OrdinalIgnoreCase) || text.StartsWith("!fatal", StringComparison.OrdinalIgnoreCase))
                    return sentences;
            }
        }

        public void Close()
        {
            _stream.Close();
            _client.Close();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The high bits of the first byte tell readLength how many bytes follow. Example: 200
        /// (0xC8) falls in the second range, 200 | 0x8000 = 0x80C8, sent as 0x80 then 0xC8. Lengths
        /// of 0x10000000 or more get a 0xF0 byte and then the full four-byte length.
        /// </summary>
        private static void writeLength(Stream buffer, int length)
        {
            if (length < 0x80)
            {
                buffer.WriteByte((byte)length);
            }
            else if (length < 0x4000)
            {
                writeBigEndian(buffer, (uint)length | 0x8000, 2);
            }
            else if (length < 0x200000)
            {
                writeBigEndian(buffer, (uint)length | 0xC00000, 3);
            }
            else if (length < 0x10000000)
            {
                writeBigEndian(buffer, (uint)length | 0xE0000000, 4);
            }
            else
            {
                buffer.WriteByte(0xF0);
                writeBigEndian(buffer, (uint)length, 4);
            }
        }

        private static void writeBigEndian(Stream buffer, uint value, int count)
        {
            // Writes the lowest count bytes of value, most significant first.
            for (int i = count - 1; i >= 0; i--)
            {
                buffer.WriteByte((byte)(value >> (8 * i)));
            }
        }

        /// <summary>
        /// Reverses writeLength. Example: 0x80 0xC8 matches the 10xxxxxx form and gives ((0x80
        /// &amp; 0x3F) &lt;&lt; 8) | 0xC8 = 200.
        /// </summary>
        private int readLength()
        {
            int first = readByte();

            if ((first & 0x80) == 0x00)
                return first;

            if ((first & 0xC0) == 0x80)
                return ((first & 0x3F) << 8) | readByte();

            if ((first & 0xE0) == 0xC0)
                return ((first & 0x1F) << 16) | (readByte() << 8) | readByte();

            if ((first & 0xF0) == 0xE0)
                return ((first & 0x0F) << 24) | (readByte() << 16) | (readByte() << 8) | readByte();

            if (first == 0xF0)
                return (readByte() << 24) | (readByte() << 16) | (readByte() << 8) | readByte();

            // First bytes 0xF1 to 0xFF match none of the length forms and are rejected.
            throw new IOException($"Byte de controle inesperado na resposta do MikroTik: 0x{first:X2}.");
        }

        private int readByte()
        {
            int value = _stream.ReadByte();

            // Stream.ReadByte gives -1 at end of stream; turning it into an exception keeps -1 out
            // of the length arithmetic.
            if (value < 0)
                throw new IOException("Conexão encerrada pelo MikroTik.");

            return value;
        }

        private byte[] readBytes(int length)
        {
            byte[] bytes = new byte[length];

            // ReadExactly keeps reading until length bytes arrive and throws EndOfStreamException
            // if the stream ends first.
            _stream.ReadExactly(bytes, 0, length);

            return bytes;
        }

        /// <summary>
        /// Hashes a zero byte, the UTF-8 password and the hex-decoded challenge, in that order. The
        /// zero stays at index 0 because the new array is zero-filled and copying starts at 1. A
        /// challenge that is not valid hex makes Convert.FromHexString throw FormatException.
        /// </summary>
        private static string challengeResponse(string password, string challenge)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password ?? string.Empty);
            byte[] challengeBytes = Convert.FromHexString(challenge);
            byte[] data = new byte[1 + passwordBytes.Length + challengeBytes.Length];

            passwordBytes.CopyTo(data, 1);
            challengeBytes.CopyTo(data, 1 + passwordBytes.Length);

            return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
        }

        #endregion
    }
}
