/*
 * Symmetric cipher choices numbered from 1: Rc2 is 2, TripleDes 4.
 */
namespace MessageCore
{
	public enum EncryptionAlgorithm
	{
		Des = 1,
		Rc2,
		Rijndael,
		TripleDes,
	}
}
