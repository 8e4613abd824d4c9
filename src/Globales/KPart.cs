/*
 * Joins caller key bytes and K2 as text, then re-encodes, building input for AES key hashing.
 */
namespace Globales
{
    using System.Text;
    static class KPart
	{
		public static byte[] Combinar(ReadOnlySpan<byte> K1)
		{
			string resultado = Encoding.Default.GetString(K1);
			resultado += Encoding.Default.GetString(K2);
			return Encoding.Default.GetBytes(resultado);
		}
		public static readonly byte[] K2 = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
    }
}
