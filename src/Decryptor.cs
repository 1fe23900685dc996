/// <summary>
/// Reverses Encryptor: the salt comes off first, then the keyed XOR.
/// </summary>
public static class Decryptor
{
    public const string key = "MessageSystem.Inbound";

    public static void SimpleDesalt(byte[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = (byte)(data[i] - i * 31 - 7);
        }
    }

    public static void SimpleDecrypt(byte[] data, byte[] key)
    {
        Encryptor.SimpleEncrypt(data, key);
    }
}
