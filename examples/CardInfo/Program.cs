// Shows CardLibrary's calls in the order a client makes them:
// dotnet run --project examples/CardInfo -- MODULE SLOTINDEX PIN
using System;
using System.Linq;
using System.Text;
using SmartcardLibrary;

if (args.Length != 3)
{
    // Exactly three arguments are required; the usage error exits with 2, which sets it apart from
    // the 1 returned when a library call fails.
    Console.WriteLine("usage: CardInfo MODULE SLOTINDEX PIN");
    return 2;
}
// The getters return null when an index is out of range or nothing has been read, so these helpers
// print "(none)" or 0 instead of throwing.
string Text(byte[] bytes) => bytes == null ? "(none)" : Encoding.UTF8.GetString(bytes);
string Hex(byte[] bytes) => bytes == null ? "(none)" : Convert.ToHexString(bytes);
int Size(byte[] bytes) => bytes?.Length ?? 0;

// This must come first: it releases any earlier state, loads the driver and builds the slot table
// that the loop below reads.
int code = CardLibrary.initCardLibrary(args[0]);
Console.WriteLine($"initCardLibrary: {code}");
if (code != CardLibrary.OK)
    return 1;
// Only slots with a token present are counted. The versions print with two decimals because they
// arrive as floats such as 2.06.
for (int i = 0; i < CardLibrary.getSlotCount(); i++)
    Console.WriteLine($"slot {i}: {Text(CardLibrary.getSlotDescription(i))}, {Text(CardLibrary.getSlotManufacturerId(i))}, " +
        $"flags 0x{CardLibrary.getSlotFlags(i):x}, hardware {CardLibrary.getSlotHardwareVersion(i):0.00}, firmware {CardLibrary.getSlotFirmwareVersion(i):0.00}");

// Opens a session on the slot and reads its token, mechanisms and objects; every token getter
// below depends on this returning OK.
code = CardLibrary.getSlotInfo(int.Parse(args[1]));
Console.WriteLine($"getSlotInfo: {code}");
if (code != CardLibrary.OK)
    return 1;
Console.WriteLine($"token: {Text(CardLibrary.getTokenLabel())}, {Text(CardLibrary.getTokenManufacturerId())}, {Text(CardLibrary.getTokenModel())}, " +
    $"serial {Text(CardLibrary.getTokenSerialNumber())}, flags 0x{CardLibrary.getTokenFlags():x}, time {Text(CardLibrary.getTokenUTCTime())}");
Console.WriteLine($"  sessions {CardLibrary.getTokenSessionCount()}/{CardLibrary.getTokenMaxSessionCount()}, " +
    $"rw {CardLibrary.getTokenRWSessionCount()}/{CardLibrary.getTokenMaxRWSessionCount()}, PIN {CardLibrary.getTokenMinPinLen()}-{CardLibrary.getTokenMaxPinLen()}, " +
    $"public memory {CardLibrary.getTokenFreePublicMemory()}/{CardLibrary.getTokenTotalPublicMemory()}, " +
    $"private memory {CardLibrary.getTokenFreePrivateMemory()}/{CardLibrary.getTokenTotalPrivateMemory()}, " +
    $"hardware {CardLibrary.getTokenHardwareVersion():0.00}, firmware {CardLibrary.getTokenFirmwareVersion():0.00}");
for (int i = 0; i < CardLibrary.getMechanismCount(); i++)
{
    int mechanism = CardLibrary.getMechanismCode(i);
    // The key size and flag getters read the info of the last getMechanismInfo call, so it has to
    // run before them on each pass. After a failing code they give -1.
    code = CardLibrary.getMechanismInfo(mechanism);
    Console.WriteLine($"mechanism 0x{mechanism:x}: {code}, key sizes {CardLibrary.getMechanismMinKeySize()}-{CardLibrary.getMechanismMaxKeySize()}, flags 0x{CardLibrary.getMechanismFlags():x}");
}

// The result is only printed. After a wrong PIN the listing goes on, and the private key count
// stays 0, because only a successful login rereads the tables.
Console.WriteLine($"tokenLogin: {CardLibrary.tokenLogin(args[2])}");
Console.WriteLine($"{CardLibrary.getCertificateCount()} certificates, {CardLibrary.getPublicKeyCount()} public keys, {CardLibrary.getPrivateKeyCount()} private keys");
for (int i = 0; i < CardLibrary.getCertificateCount(); i++)
{
    // Must run before getContainerName in the same pass; when no private key matches, the name is
    // cleared and prints "(none)".
    code = CardLibrary.readContainerName(i);
    Console.WriteLine($"certificate {i}: {Text(CardLibrary.getCertificateLabel(i))}, ID {Hex(CardLibrary.getCertificateId(i))}, {Size(CardLibrary.getCertificate(i))} bytes, " +
        $"private key ID {Hex(CardLibrary.getPrivateKeyIdForCertificate(i))}, readContainerName {code}: {Text(CardLibrary.getContainerName())}");
}
for (int i = 0; i < CardLibrary.getPublicKeyCount(); i++)
    Console.WriteLine($"public key {i}: {Text(CardLibrary.getPublicKeyLabel(i))}, ID {Hex(CardLibrary.getPublicKeyId(i))}, " +
        $"modulus {Size(CardLibrary.getPublicKeyModulus(i)) * 8} bits, exponent {Hex(CardLibrary.getPublicKeyPublicExponent(i))}");
for (int i = 0; i < CardLibrary.getPrivateKeyCount(); i++)
    Console.WriteLine($"private key {i}: {Text(CardLibrary.getPrivateKeyLabel(i))}, ID {Hex(CardLibrary.getPrivateKeyId(i))}");
return 0;
