/*
 * Reads slots, token info, mechanisms, certificates and RSA keys from a PKCS#11 driver through
 * Pkcs11Interop, and copies each result into one zeroed native block that CardLibrary keeps and
 * frees. OpenLibrary must run first: it loads the driver and keeps the list of slots that hold a
 * token. OpenSlot then opens the one session and selects the slot that ReadMechanisms,
 * ReadMechanismInfo, Login and the Read*s calls all use. BuildTable lays every table out as
 * fixed-size entries followed by their bytes, and the accessor functions turn an entry's ByteField
 * back into a pointer and a length. Free releases any block handed out here, and CloseLibrary ends
 * the session and the driver.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace P11AuxLibrary
{
    /// <summary>
    /// P11Library talks to the PKCS#11 driver through Pkcs11Interop and copies what it reads into
    /// the native tables that CardLibrary walks. The calls that read the driver throw
    /// Pkcs11Exception, so that CardLibrary can hand its CK_RV back to the client as a code.
    /// </summary>
    public static unsafe class P11Library
    {
        /// <summary>
        /// One factory set serves both loading the driver and creating the search attributes in
        /// ReadObjects.
        /// </summary>
        private static readonly Pkcs11InteropFactories m_factories = new Pkcs11InteropFactories();
        private static IPkcs11Library m_library;
        /// <summary>
        /// The indexes into this list are the slot indexes of the table OpenLibrary returns, so
        /// OpenSlot can take a table index directly.
        /// </summary>
        private static List<ISlot> m_slots;
        /// <summary>
        /// Set only together with m_session and cleared with it in CloseSession, so a slot is
        /// selected exactly when a session is open on it.
        /// </summary>
        private static ISlot m_selectedSlot;
        private static ISession m_session;

        /// <summary>
        /// A static constructor runs before the first member is used, so the resolver is in place
        /// before Pkcs11Interop loads anything. For every other name it returns IntPtr.Zero, which
        /// lets the default resolution go on.
        /// </summary>
        static P11Library()
        {
            // Pkcs11Interop calls dlopen from a library named "libdl", and Debian 12 has only
            // libdl.so.2, so without this mapping every driver fails to load.
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, assembly, path) =>
                name == "libdl" && NativeLibrary.TryLoad("libdl.so.2", out IntPtr handle) ? handle : IntPtr.Zero);
        }

        //-----------------------------------------------------------
        // PKCS#11 calls
        //-----------------------------------------------------------

        /// <summary>
        /// Loads and initialises the driver, then builds the table of the slots that hold a token.
        /// </summary>
        public static SlotInfo* OpenLibrary(string p11DriverPath, out uint slotNum)
        {
            m_library = m_factories.Pkcs11LibraryFactory.LoadPkcs11Library(m_factories, p11DriverPath, AppType.MultiThreaded);
            // Only slots with a token present are listed, so a slot index and getSlotCount count
            // token slots only.
            m_slots = m_library.GetSlotList(SlotsType.WithTokenPresent);
            slotNum = (uint)m_slots.Count;
            // The infos are read once into a list so that the byte fields and the number fields
            // below come from the same reads.
            List<ISlotInfo> slotInfos = m_slots.Select(slot => slot.GetSlotInfo()).ToList();
            // The two arrays must follow the order of SlotInfo's first two ByteFields, Description
            // then ManufacturerId, because BuildTable fills the fields by position.
            SlotInfo* table = (SlotInfo*)BuildTable(sizeof(SlotInfo),
                slotInfos.Select(info => new[] { Text(info.SlotDescription), Text(info.ManufacturerId) }).ToList());
            // BuildTable leaves the number fields zeroed, so they are filled here, entry by entry.
            for (int i = 0; i < slotInfos.Count; i++)
            {
                table[i].Flags = (uint)slotInfos[i].SlotFlags.Flags;
                table[i].HardwareVersion = Version(slotInfos[i].HardwareVersion);
                table[i].FirmwareVersion = Version(slotInfos[i].FirmwareVersion);
            }
            return table;
        }

        /// <summary>
        /// Closes the session and finalises the driver. Safe to call when nothing is open.
        /// </summary>
        public static void CloseLibrary()
        {
            // The session is disposed before the library it belongs to.
            CloseSession();
            m_library?.Dispose();
            m_library = null;
            m_slots = null;
        }

        /// <summary>
        /// Opens a session on a slot of the table that OpenLibrary built and reads its token info.
        /// The session is opened first, so the session counts include it.
        /// </summary>
        public static TokenInfo* OpenSlot(int slotIndex)
        {
            // The earlier session is closed first, so at most one is open. If OpenSession then
            // throws, m_session and m_selectedSlot stay null and nothing counts as selected.
            CloseSession();
            // The index is not range-checked here; CardLibrary.getSlotInfo checks it against
            // getSlotCount before calling.
            m_session = m_slots[slotIndex].OpenSession(SessionType.ReadOnly);
            // The slot is recorded only after its session has opened.
            m_selectedSlot = m_slots[slotIndex];
            ITokenInfo info = m_selectedSlot.GetTokenInfo();
            // The five texts follow TokenInfo's five ByteFields in order; the numbers after them
            // are written below.
            TokenInfo* token = (TokenInfo*)BuildTable(sizeof(TokenInfo), new List<byte[][]> { new[] {
                Text(info.Label), Text(info.ManufacturerId), Text(info.Model), Text(info.SerialNumber), Text(info.UtcTimeString) } });
            token->Flags = (uint)info.TokenFlags.Flags;
            token->MaxSessionCount = (uint)info.MaxSessionCount;
            token->SessionCount = (uint)info.SessionCount;
            token->MaxRwSessionCount = (uint)info.MaxRwSessionCount;
            token->RwSessionCount = (uint)info.RwSessionCount;
            token->MaxPinLen = (uint)info.MaxPinLen;
            token->MinPinLen = (uint)info.MinPinLen;
            token->TotalPublicMemory = (uint)info.TotalPublicMemory;
            token->FreePublicMemory = (uint)info.FreePublicMemory;
            token->TotalPrivateMemory = (uint)info.TotalPrivateMemory;
            token->FreePrivateMemory = (uint)info.FreePrivateMemory;
            token->HardwareVersion = Version(info.HardwareVersion);
            token->FirmwareVersion = Version(info.FirmwareVersion);
            return token;
        }

        public static int* ReadMechanisms(out uint mechanismNum)
        {
            // Needs OpenSlot first, because m_selectedSlot is null until then.
            List<CKM> mechanisms = m_selectedSlot.GetMechanismList();
            mechanismNum = (uint)mechanisms.Count;
            // At least one int is allocated, so an empty list still yields a block that can be
            // freed while mechanismNum is 0.
            int* codes = (int*)NativeMemory.AllocZeroed((nuint)Math.Max(mechanisms.Count, 1), sizeof(int));
            for (int i = 0; i < mechanisms.Count; i++)
                codes[i] = (int)mechanisms[i];
            return codes;
        }

        public static MechanismInfo* ReadMechanismInfo(int mechanismCode)
        {
            IMechanismInfo info = m_selectedSlot.GetMechanismInfo((CKM)(uint)mechanismCode);
            // The caller owns this block and releases it with Free.
            MechanismInfo* mechanism = (MechanismInfo*)NativeMemory.AllocZeroed((nuint)sizeof(MechanismInfo));
            mechanism->MinKeySize = (uint)info.MinKeySize;
            mechanism->MaxKeySize = (uint)info.MaxKeySize;
            mechanism->Flags = (uint)info.MechanismFlags.Flags;
            return mechanism;
        }

        public static void Login(string pin)
        {
            // Logs in as the normal user on the open session. A wrong PIN or a second login makes
            // Pkcs11Interop throw Pkcs11Exception, whose CK_RV CardLibrary returns.
            m_session.Login(CKU.CKU_USER, pin);
        }

        public static CertificateInToken* ReadCertificates(out int certNum)
        {
            // The attribute order Value, Id, Label must match the ByteField order of
            // CertificateInToken.
            return (CertificateInToken*)ReadObjects(CKO.CKO_CERTIFICATE, sizeof(CertificateInToken), out certNum,
                CKA.CKA_VALUE, CKA.CKA_ID, CKA.CKA_LABEL);
        }

        public static RSAPublicKeyInToken* ReadPublicKeys(out int publicKeyNum)
        {
            // Modulus, PublicExponent, Id, Label, in the ByteField order of RSAPublicKeyInToken.
            return (RSAPublicKeyInToken*)ReadObjects(CKO.CKO_PUBLIC_KEY, sizeof(RSAPublicKeyInToken), out publicKeyNum,
                CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT, CKA.CKA_ID, CKA.CKA_LABEL);
        }

        public static RSAPrivateKeyInToken* ReadPrivateKeys(out int privateKeyNum)
        {
            // Id then Label, as in RSAPrivateKeyInToken.
            return (RSAPrivateKeyInToken*)ReadObjects(CKO.CKO_PRIVATE_KEY, sizeof(RSAPrivateKeyInToken), out privateKeyNum,
                CKA.CKA_ID, CKA.CKA_LABEL);
        }

        public static void Free(void* block)
        {
            // NativeMemory.Free does nothing for null, so CardLibrary can free pointers that were
            // never filled.
            NativeMemory.Free(block);
        }

        private static void CloseSession()
        {
            // After this, the object and mechanism reads need a new OpenSlot, because the selected
            // slot is cleared with the session.
            m_session?.Dispose();
            m_session = null;
            m_selectedSlot = null;
        }

        /// <summary>
        /// Finds the objects of one class on the selected slot, keys only when they are RSA keys,
        /// and lays the given attributes of each out as the byte fields of one entry.
        /// </summary>
        private static byte* ReadObjects(CKO objectClass, int entrySize, out int count, params CKA[] attributes)
        {
            // Every search matches on the class; for public and private keys the key type is
            // added, so keys of other types are not read.
            List<IObjectAttribute> template = new List<IObjectAttribute> { m_factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass) };
            if (objectClass != CKO.CKO_CERTIFICATE)
                template.Add(m_factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
            List<CKA> attributeTypes = attributes.ToList();
            // GetAttributeValue returns the values in the order of attributeTypes. An attribute
            // without a value becomes an empty array, so BuildTable's length sum and copy still
            // work and the field gets length 0.
            List<byte[][]> entries = m_session.FindAllObjects(template)
                .Select(handle => m_session.GetAttributeValue(handle, attributeTypes)
                    .Select(attribute => attribute.GetValueAsByteArray() ?? new byte[0]).ToArray())
                .ToList();
            count = entries.Count;
            return BuildTable(entrySize, entries);
        }

        //-----------------------------------------------------------
        // Table building
        //-----------------------------------------------------------

        /// <summary>
        /// Lays the entries out in one zeroed native block, entrySize bytes each, and the bytes of
        /// every field after them. The byte fields take the first ByteField slots of each entry,
        /// in the order given; the caller fills the number fields that follow them.
        /// </summary>
        private static byte* BuildTable(int entrySize, List<byte[][]> entries)
        {
            // The bytes start right after the last entry. With two 28-byte SlotInfo entries whose
            // texts are 10 and 15, then 12 and 15 bytes, dataPos starts at 56 and total is 108.
            int dataPos = entries.Count * entrySize;
            int total = dataPos + entries.Sum(fields => fields.Sum(bytes => bytes.Length));
            // A table with no entries still gets a one-byte block, so the caller always holds a
            // pointer it can free. Zeroing leaves every number field at 0 until the caller writes
            // it.
            byte* block = (byte*)NativeMemory.AllocZeroed((nuint)Math.Max(total, 1));
            for (int i = 0; i < entries.Count; i++)
            {
                byte* entry = block + i * entrySize;
                ByteField* fields = (ByteField*)entry;
                for (int f = 0; f < entries[i].Length; f++)
                {
                    byte[] bytes = entries[i][f];
                    // The offset is taken from the entry, not the block, so Bytes needs only the
                    // entry pointer. In the example above, entry 1 sits at 28 and its description
                    // at 81, giving offset 53.
                    fields[f].Offset = (int)(block + dataPos - entry);
                    fields[f].Length = bytes.Length;
                    // A zero-length field copies nothing, but still gets its offset.
                    Marshal.Copy(bytes, 0, (IntPtr)(block + dataPos), bytes.Length);
                    dataPos += bytes.Length;
                }
            }
            return block;
        }

        // The token pads its text with blanks to a fixed width; the tables hold it without them.
        private static byte[] Text(string text)
        {
            // Only trailing spaces are removed, so a label "demo" padded with blanks to the
            // token's width becomes the 4 bytes of "demo".
            return Encoding.UTF8.GetBytes(text.TrimEnd(' '));
        }

        // Pkcs11Interop gives a version as "major.minor" with two minor digits, so {2,6} is "2.06".
        private static float Version(string version)
        {
            // The invariant culture parses the '.' as the decimal point whatever the process
            // locale is.
            return float.Parse(version, CultureInfo.InvariantCulture);
        }

        private static byte* Bytes(void* entry, ByteField field)
        {
            // Valid only for an entry inside a block that BuildTable made and that has not yet
            // been freed, since the offset points into that block's data area.
            return (byte*)entry + field.Offset;
        }

        //-----------------------------------------------------------
        // Accessor functions that CardLibrary calls
        //-----------------------------------------------------------

        public static int GetSlotDesLen(SlotInfo* slot) => slot->Description.Length;
        /// <summary>
        /// Each byte field has a Len and a pointer getter; the caller copies Length bytes from the
        /// pointer, and a zero length means there is nothing to copy.
        /// </summary>
        public static byte* GetSlotDescription(SlotInfo* slot) => Bytes(slot, slot->Description);
        public static int GetSlotManufacturerIdLen(SlotInfo* slot) => slot->ManufacturerId.Length;
        public static byte* GetSlotManufacturerId(SlotInfo* slot) => Bytes(slot, slot->ManufacturerId);
        public static uint GetSlotFlagsValue(SlotInfo* slot) => slot->Flags;
        public static float GetSlotHardwareVersionValue(SlotInfo* slot) => slot->HardwareVersion;
        public static float GetSlotFirmwareVersionValue(SlotInfo* slot) => slot->FirmwareVersion;

        public static int GetCertificateLen(CertificateInToken* cert) => cert->Value.Length;
        public static byte* GetCertificate(CertificateInToken* cert) => Bytes(cert, cert->Value);
        public static int GetCertificateIdLen(CertificateInToken* cert) => cert->Id.Length;
        public static byte* GetCertificateId(CertificateInToken* cert) => Bytes(cert, cert->Id);
        public static int GetCertificateLabelLen(CertificateInToken* cert) => cert->Label.Length;
        public static byte* GetCertificateLabel(CertificateInToken* cert) => Bytes(cert, cert->Label);

        public static int GetPublicKeyModulusLen(RSAPublicKeyInToken* key) => key->Modulus.Length;
        public static byte* GetPublicKeyModulus(RSAPublicKeyInToken* key) => Bytes(key, key->Modulus);
        public static int GetPublicKeyPublicExponentLen(RSAPublicKeyInToken* key) => key->PublicExponent.Length;
        public static byte* GetPublicKeyPublicExponent(RSAPublicKeyInToken* key) => Bytes(key, key->PublicExponent);
        public static int GetPublicKeyIdLen(RSAPublicKeyInToken* key) => key->Id.Length;
        public static byte* GetPublicKeyId(RSAPublicKeyInToken* key) => Bytes(key, key->Id);
        public static int GetPublicKeyLabelLen(RSAPublicKeyInToken* key) => key->Label.Length;
        public static byte* GetPublicKeyLabel(RSAPublicKeyInToken* key) => Bytes(key, key->Label);

        public static int GetPrivateKeyIdLen(RSAPrivateKeyInToken* key) => key->Id.Length;
        public static byte* GetPrivateKeyId(RSAPrivateKeyInToken* key) => Bytes(key, key->Id);
        public static int GetPrivateKeyLabelLen(RSAPrivateKeyInToken* key) => key->Label.Length;
        public static byte* GetPrivateKeyLabel(RSAPrivateKeyInToken* key) => Bytes(key, key->Label);

        /// <summary>
        /// The token getters read the single entry OpenSlot built. Its pointer becomes invalid once
        /// CardLibrary frees it on a new selection or on release.
        /// </summary>
        public static int GetTokenLabelLen(TokenInfo* token) => token->Label.Length;
        public static byte* GetTokenLabel(TokenInfo* token) => Bytes(token, token->Label);
        public static int GetTokenManufacturerIDLen(TokenInfo* token) => token->ManufacturerId.Length;
        public static byte* GetTokenManufacturerID(TokenInfo* token) => Bytes(token, token->ManufacturerId);
        public static int GetTokenModelLen(TokenInfo* token) => token->Model.Length;
        public static byte* GetTokenModel(TokenInfo* token) => Bytes(token, token->Model);
        public static int GetTokenSerialNumberLen(TokenInfo* token) => token->SerialNumber.Length;
        public static byte* GetTokenSerialNumber(TokenInfo* token) => Bytes(token, token->SerialNumber);
        public static int GetTokenUTCTimeLen(TokenInfo* token) => token->UTCTime.Length;
        public static byte* GetTokenUTCTime(TokenInfo* token) => Bytes(token, token->UTCTime);
        public static uint GetTokenFlagsValue(TokenInfo* token) => token->Flags;
        public static uint GetTokenMaxSessionCountValue(TokenInfo* token) => token->MaxSessionCount;
        public static uint GetTokenSessionCountValue(TokenInfo* token) => token->SessionCount;
        public static uint GetTokenMaxRWSessionCountValue(TokenInfo* token) => token->MaxRwSessionCount;
        public static uint GetTokenRWSessionCountValue(TokenInfo* token) => token->RwSessionCount;
        public static uint GetTokenMaxPinLenValue(TokenInfo* token) => token->MaxPinLen;
        public static uint GetTokenMinPinLenValue(TokenInfo* token) => token->MinPinLen;
        public static uint GetTokenTotalPublicMemoryValue(TokenInfo* token) => token->TotalPublicMemory;
        public static uint GetTokenFreePublicMemoryValue(TokenInfo* token) => token->FreePublicMemory;
        public static uint GetTokenTotalPrivateMemoryValue(TokenInfo* token) => token->TotalPrivateMemory;
        public static uint GetTokenFreePrivateMemoryValue(TokenInfo* token) => token->FreePrivateMemory;
        public static float GetTokenHardwareVersionValue(TokenInfo* token) => token->HardwareVersion;
        public static float GetTokenFirmwareVersionValue(TokenInfo* token) => token->FirmwareVersion;

        /// <summary>
        /// These read the block from the last ReadMechanismInfo call.
        /// </summary>
        public static uint GetMechanismMinKeySizeValue(MechanismInfo* mechanism) => mechanism->MinKeySize;
        public static uint GetMechanismMaxKeySizeValue(MechanismInfo* mechanism) => mechanism->MaxKeySize;
        public static uint GetMechanismFlagsValue(MechanismInfo* mechanism) => mechanism->Flags;
    }
}
