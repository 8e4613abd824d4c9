using System.Security.Cryptography;
using System.Text;

namespace BasesDatos
{
    /// <summary>
    /// Utilidades para obtener la contraseña de la base de datos
    /// </summary>
    static class CMotorBD
    {
        /// <summary>
        /// Devuelve la contraseña de la base de datos ya parseada
        /// </summary>
        /// <returns></returns>
        public static string GetPassSQL()
        {
            // Decrypts a fixed 16-byte block, one AES block, with the key built by Combinar.
            return GetPass([0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00]);
        }
        #region TOOLS
        /// <summary>
        /// Parte de la clave
        /// </summary>
        private static readonly byte[] K1 = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
        /// <summary>
        /// FUNCIÓN QUE COMBINA LAS PARTES DE UNA KEY
        /// </summary>
        /// <returns></returns>
        private static byte[] Combinar()
        {
            // Indices ascend and end with a 0 sentinel; i starts at 1, so k stops on the sentinel
            // after index 29 and never reads past the array.
            byte[] indices = [0x02, 0x03, 0x05, 0x07, 0x0B, 0x0D, 0x11, 0x13, 0x17, 0x1D, 0x00];
            byte[] key = [0x00, 0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x01, 0x01, 0x01, 0x00, 0x01, 0x00, 0x01, 0x01,
                          0x01, 0x00, 0x01, 0x00, 0x01, 0x01, 0x01, 0x00, 0x01, 0x01, 0x01, 0x01, 0x01, 0x00, 0x01, 0x01];

            byte[] random = RandomNumberGenerator.GetBytes(32);

            // Position 0 is outside the loop, so it is always taken from K1.
            key[0] = K1[0x00];
            
			byte k = 0x00;
            for(byte i = 0x01; i < 32; i++)
            {
                if (0x00 == key[i])
					key[i] += random[i];

				// Runs after the random fill, so listed positions always end up holding K1[i];
				// e.g. i=2 matches indices[0], key[2]=K1[2], k becomes 1.
				if (i == indices[k])
					key[indices[k++]] = K1[i];
			}
            return key;
        }
        /// <summary>
        /// Función que devuelve un secreto descifrado
        /// </summary>
        /// <param name="cifrado"></param>
        /// <returns></returns>
        public static string GetPass(byte[] cifrado)
        {
            string resultado = "";
            using Aes Cifrador = Aes.Create(); // Crear la instancia de tipo aes

            // 32 bytes selects AES-256.
            Cifrador.Key = Combinar();
            // AES requires a 16-byte IV, one block.
            Cifrador.IV = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
            // Any decryption or decoding failure is swallowed, so the caller gets an empty string
            // instead of an exception.
            try
            {
                resultado = Encoding.UTF8.GetString(Cifrador.CreateDecryptor().TransformFinalBlock(cifrado, 0, cifrado.Length));
            }
            catch { }

            return resultado;
        }
    }
    #endregion
}
