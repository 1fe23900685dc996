using System;

/// <summary>
/// 不同的网络库实现
/// </summary>
public enum NetworkBackend
{
    Lidgren, //UDP库
}

/// <summary>
/// 加密算法
/// </summary>
public enum CipherAlgorithm
{
    /// <summary>
    /// Values start at 1, so zero is no named algorithm.
    /// </summary>
    Des = 1,
    Rc2 = 2,
    Rijndael = 3, // AES
    TripleDes = 4,
}

/// <summary>
/// Members combine bitwise; Default (0) means reliable, ordered delivery.
/// </summary>
[Flags]
public enum DeliveryOptions
{
    Default = 0,
    Unreliable = 1 << 0,
    Unordered = 1 << 1,
}
