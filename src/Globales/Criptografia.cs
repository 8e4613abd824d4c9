/*
 * Encrypts and decrypts text with AES, using as key the SHA-256 hash of the caller's key bytes
 * joined with the suffix from KPart. Encryption puts the lowercase hex MD5 of the message, a
 * newline, the message and a trailing NUL through the cipher. It then packs a 4-byte big-endian IV
 * length, the random IV and the ciphertext into one Base64 string. Decryption reverses that
 * layout, splits at the first newline and compares checksums. Malformed input, a failed decryption
 * or a mismatched checksum all return the literal string "Error" instead of throwing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace Globales
{

    /// <summary>
    /// CLASE PARA MANEJAR LA CRIPTOGRAFIA SIMETRICA
    /// </summary>
    static class Criptografia
    {
        /// <summary>
        /// FUNCIÓN QUE CIFRA UN MENSAJE Y LO RETORNA
        /// </summary>
        /// <param name="key"></param>
        /// <param name="msj"></param>
        /// <returns></returns>
        public static string CifrarMensaje(string key, string msj)
        {
            string mensajeCifrado = "";

            using Aes cifrador = Aes.Create();
            // A new random IV on each call makes equal inputs encrypt differently; the IV travels
            // in the output.
            cifrador.GenerateIV();
            // Hashing gives a 32-byte AES-256 key for any key length; DescifrarMensaje must derive
            // it the same way.
            cifrador.Key = SHA256.HashData(KPart.Combinar(Encoding.Default.GetBytes(key)));

            using MemoryStream buffer = new();
            using (CryptoStream cryp = new(buffer, cifrador.CreateEncryptor(), CryptoStreamMode.Write))
            {
                // Escribir los datos en el cryptostream
                using (StreamWriter writer = new(cryp))
                {
                    // The checksum is 32 hex characters, so the first newline always ends it, even
                    // when msj contains newlines.
                    string checksum = Convert.ToHexStringLower(MD5.HashData(Encoding.Default.GetBytes(msj)));
                    writer.Write(checksum + '\n' + msj + '\0');
                    writer.Flush();
                }

                // Disposing the writer closed the CryptoStream and wrote the final padded block,
                // so the buffer is complete here.
                byte[] cyp_result = buffer.ToArray();
                // For example, a 16-byte IV and 48 bytes of ciphertext give 4 + 16 + 48 = 68
                // bytes.
                byte[] resultado = new byte[4 + cifrador.IV.Length + cyp_result.Length];

                int IVLength = cifrador.IV.Length;
                // Copy iv length
                resultado[0] = (byte)(IVLength >> 24);
                // With a 16-byte IV the header reads 00 00 00 10.
                resultado[1] = (byte)((IVLength >> 16) & 0xFF);
                resultado[2] = (byte)((IVLength >> 8) & 0xFF);
                resultado[3] = (byte)(IVLength & 0xFF);

                // Copy IV
                Array.Copy(cifrador.IV, 0, resultado, 4, cifrador.IV.Length);
                // Copy cyp_result
                Array.Copy(cyp_result, 0, resultado, cifrador.IV.Length + 4, cyp_result.Length);

                mensajeCifrado = Convert.ToBase64String(resultado);
            }
            return mensajeCifrado;
        }

        /// <summary>
        /// FUNCIÓN PARA DESCIFRAR UN MENSAJE
        /// </summary>
        /// <param name="key"></param>
        /// <param name="msj"></param>
        /// <returns></returns>
        public static string DescifrarMensaje(string key, string msj)
        {
            byte[] cypByte;
            try
            {
                // Text that is not valid Base64 throws, which is caught below.
                cypByte = Convert.FromBase64String(msj);
            }
            catch
            {
                return "Error";
            }

            if (cypByte.Length < 4)
                return "Error";

            int ivLength = (cypByte[0] << 24) | cypByte[1] << 16 | cypByte[2] << 8 | cypByte[3];
            // Only the 16-byte AES block size is accepted; the second test keeps the IV copy
            // inside the array.
            if (ivLength != 16 || ivLength > cypByte.Length - 4) return "Error";

            string msjResultado = "";
            string checkSum;
            using Aes descifrador = Aes.Create();
            descifrador.Key = SHA256.HashData(KPart.Combinar(Encoding.Default.GetBytes(key)));
            byte[] iv = new byte[ivLength];
            Array.Copy(cypByte, 4, iv, 0, ivLength);
            descifrador.IV = iv;

            // The remaining bytes are ciphertext: 68 decoded bytes leave 48.
            byte[] buffer = new byte[cypByte.Length - (ivLength + 4)];
            Array.Copy(cypByte, ivLength + 4, buffer, 0, buffer.Length);
            using MemoryStream memoria = new(buffer);
            using (CryptoStream cryp = new(memoria, descifrador.CreateDecryptor(), CryptoStreamMode.Read))
            {
                StreamReader? reader = null;
                try
                {
                    reader = new StreamReader(cryp);
                    // A wrong key or altered bytes usually surface here as a padding
                    // CryptographicException.
                    msjResultado = reader.ReadToEnd();
                }
                catch (CryptographicException)
                {
                    return "Error";
                }
                finally
                {
                    try { reader?.Dispose(); } catch { }
                }
            }
            
            if(!msjResultado.Contains('\n'))
                    return "Error";

            checkSum = msjResultado[..msjResultado.IndexOf('\n')];
            // Only the first newline splits, so newlines inside the message are kept.
            msjResultado = msjResultado[(msjResultado.IndexOf('\n')+1)..];
            msjResultado = msjResultado.TrimEnd('\0');

            if (checkSum != Convert.ToHexStringLower(MD5.HashData(Encoding.Default.GetBytes(msjResultado))))
                return "Error";

            return msjResultado;
        }
    }
}
