/// <summary>
/// The client's wire encoding: a keyed XOR, then a salt added by position. Each byte's encoding
/// depends only on its position, the key and its value, so the first n bytes of an encoded buffer
/// decode on their own.
/// </summary>
public static class Encryptor
{
    public const string key = "MessageSystem.Outbound";

    public static byte[] exclusiveOR(byte[] left, byte[] right)
    {
        byte[] result = new byte[left.Length];
        for (int i = 0; i < left.Length; i++)
        {
            result[i] = (byte)(left[i] ^ right[i % right.Length]);
        }
        return result;
    }

    public static void SimpleEncrypt(byte[] data, byte[] key)
    {
        for (int i = 0; i < data.Length; i++)
        {
            data[i] ^= key[i % key.Length];
        }
    }

    public static void SimpleSalt(byte[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = (byte)(data[i] + i * 31 + 7);
        }
    }
}
