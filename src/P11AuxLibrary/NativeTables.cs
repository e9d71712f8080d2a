using System.Runtime.InteropServices;

namespace P11AuxLibrary
{
    /// <summary>
    /// One byte field of a native table entry. An entry holds no pointers, so that its size is the
    /// same on every platform: the field keeps the distance from the entry's own address to its
    /// bytes, which lie in the same native block after the entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ByteField
    {
        public int Offset;
        public int Length;
    }

    // CardLibrary steps through the tables by fixed sizes: SlotInfo 28, CertificateInToken 24,
    // RSAPublicKeyInToken 32 and RSAPrivateKeyInToken 16 bytes, so these layouts must not change.
    [StructLayout(LayoutKind.Sequential)]
    public struct SlotInfo
    {
        public ByteField Description;
        public ByteField ManufacturerId;
        public uint Flags;
        public float HardwareVersion;
        public float FirmwareVersion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CertificateInToken
    {
        public ByteField Value;
        public ByteField Id;
        public ByteField Label;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RSAPublicKeyInToken
    {
        public ByteField Modulus;
        public ByteField PublicExponent;
        public ByteField Id;
        public ByteField Label;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RSAPrivateKeyInToken
    {
        public ByteField Id;
        public ByteField Label;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TokenInfo
    {
        public ByteField Label;
        public ByteField ManufacturerId;
        public ByteField Model;
        public ByteField SerialNumber;
        public ByteField UTCTime;
        public uint Flags;
        public uint MaxSessionCount;
        public uint SessionCount;
        public uint MaxRwSessionCount;
        public uint RwSessionCount;
        public uint MaxPinLen;
        public uint MinPinLen;
        public uint TotalPublicMemory;
        public uint FreePublicMemory;
        public uint TotalPrivateMemory;
        public uint FreePrivateMemory;
        public float HardwareVersion;
        public float FirmwareVersion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MechanismInfo
    {
        public uint MinKeySize;
        public uint MaxKeySize;
        public uint Flags;
    }
}
