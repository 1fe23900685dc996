/*
 * Builds a CBC-mode decryption transform for whichever cipher the factory was constructed with,
 * using the key and IV passed to each call.
 */
using System.Security.Cryptography;
internal class DecryptorFactory
{
	private CipherAlgorithm algorithm;
	private byte[] initializationVector;

	internal byte[] InitializationVector
	{
		set
		{
			initializationVector = value;
		}
	}

	internal DecryptorFactory(CipherAlgorithm cipherAlgorithm)
	{
		algorithm = cipherAlgorithm;
	}

	/// <summary>
	/// The key and IV lengths must suit the selected algorithm, or the provider throws a
	/// CryptographicException.
	/// </summary>
	internal ICryptoTransform GetCryptoServiceProvider(byte[] key, byte[] iv)
	{
		switch (algorithm)
		{
		case CipherAlgorithm.Des:
			return new DESCryptoServiceProvider
			{
				Mode = CipherMode.CBC,
				Key = key,
				IV = iv
			}.CreateDecryptor();
		case CipherAlgorithm.TripleDes:
			return new TripleDESCryptoServiceProvider
			{
				Mode = CipherMode.CBC
			}.CreateDecryptor(key, iv);
		case CipherAlgorithm.Rc2:
			return new RC2CryptoServiceProvider
			{
				Mode = CipherMode.CBC
			}.CreateDecryptor(key, iv);
		case CipherAlgorithm.Rijndael:
			return new RijndaelManaged
			{
				Mode = CipherMode.CBC
			}.CreateDecryptor(key, iv);
		default:
			// An unrecognised algorithm value fails here instead of returning null.
			throw new CryptographicException("Algorithm ID '" + algorithm + "' not supported.");
		}
	}
}
