using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace BuscarActualizacion
{
    class Criptografia
    {
        /// <summary>
        /// Se cifra el mensaje 
        /// </summary>
        public static string CifrarMensaje(string key, string msj)
        {
            // Any failure inside the try returns this empty string.
            string ret = "";
            Aes aes = Aes.Create();
            aes.GenerateIV(); //Se genera una semilla (Vector de inicialización 
            // SHA-256 gives a 32-byte key (AES-256). The decrypting side must append the same
            // suffix and use the same encoding.
            aes.Key = SHA256.HashData(Encoding.Default.GetBytes(key + "SALT_PLACEHOLDER"));
            // Se inserta el hash al inicio del mensaje, luego se agrega un salto de línea y por último se agrega un null, esto de ultimo es para evitar los errores de cifrado de CryptoStream
            try
            {
                using (var msjStream = new MemoryStream())
                {
                    using (var aesEncrypt = new CryptoStream(msjStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(aesEncrypt))
                    {
                        // Plaintext is the 32-char MD5 hex of msj, a newline, msj and a trailing
                        // null. A reader can split at the first newline to check the hash.
                        sw.Write(Criptografia.GetMd5Hash(msj) + "\n" + msj + "\0");
                        sw.Flush();
                        // The padded last block is only written here, so this must come before
                        // ToArray or the output is truncated.
                        aesEncrypt.FlushFinalBlock();
                        //Se juntan todos los bytes para después pasar a base64 y así tener un strin seguro
                        byte[] msjBytes = msjStream.ToArray();
                        // Layout is a 4-byte big-endian IV length, then the IV, then the
                        // ciphertext. With the 16-byte AES IV the header is 20 bytes, and the
                        // length is stored as 0,0,0,16.
                        byte[] res = new byte[4 + aes.IV.Length + msjBytes.Length]; // 4 porque se almacena el tamaño de la variable como int
                        //se almacena el tamaño de IV, que sera el inicio de todo
                        int count = aes.IV.Length;
                        res[0] = (byte)(count >> 24);
                        res[1] = (byte)(count >> 16);
                        res[2] = (byte)(count >> 8);
                        res[3] = (byte)(count);
                        //seguido del vector de cifrado
                        for (int i = 0; i < aes.IV.Length; i++)
                        {
                            res[i + 4] = aes.IV[i];
                        }
                        //por último se almacena el mensaje cifrado en si, desde el principio del vector de cifrado se almacena la info
                        for (int i = aes.IV.Length + 4; i < res.Length; i++)
                        {
                            res[i] = msjBytes[i - (aes.IV.Length + 4)];
                        }
                        ret = Convert.ToBase64String(res);

                    }
                    
                }
            }
            catch
            {
            }
            
            aes.Dispose();
            return ret;
        }
        /// <summary>
        /// Retorna el hash.
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            string ret = "";
            using (MD5 md5 = MD5.Create())
            {
                byte[] data = md5.ComputeHash(Encoding.Default.GetBytes(input));
                md5.Clear();
                StringBuilder sBuilder = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("x2"));
                }

                ret = sBuilder.ToString();
            }

            return ret;
        }
        
    }
}
