/*
 * Copies smartcard data out of native structures into managed values: slot details, certificates,
 * RSA public and private keys, the selected token's properties, mechanism codes and a container
 * name. The counts, record pointers and handles come through P11Library, which is imported
 * statically, and every getter only reads them, so they must already describe the loaded token
 * when any getter runs. Indexed getters check the index against a count, step a byte pointer by a
 * fixed record size (28 for slots, 24 for certificates, 32 for public keys, 16 for private keys),
 * ask a helper for a length, and copy that many bytes into a new array. Getters on the selected
 * token or mechanism return null, -1 or -1.0F when their handle is null.
 * getPrivateKeyIdForCertificate links the certificate and private key tables by comparing IDs.
 */
using P11AuxLibrary;
using static P11AuxLibrary.P11Library;

namespace SmartcardLibrary
{
    /// <summary>
    /// CardLibrary implements the high-level interface for the smartcard system.
    /// The CardLibrary object managed by this class retrieves appropriate information from a 
    /// security token via P11Library to provide a system of certificates and keys for
    /// a client program. The CardLibrary class also initialises underlying communications with a 
    /// security token, and will indicate success or failure.
    /// 
    /// Most of the public methods exposed by this class will return data, such as key IDs, token serial numbers,
    /// and so on. Note, however, that this class does not perform any actual cryptographic operations on data.
    /// For such operations, a crypto library must be used.
    /// </summary>

    public partial class CardLibrary
    {
        //-----------------------------------------------------------
        // Constants
        //-----------------------------------------------------------


        public const bool IsNCipher = false; // set to true if using nCipher library
        /// <summary>
        /// OK and the 1001 to 1004 codes are local status values, while the remaining codes reuse
        /// PKCS#11 return values, so results from either source can be compared against this single
        /// set.
        /// </summary>
        public const int OK = 0; // OK
        public const int INIT_DLL_NOT_FOUND = 1001; 							   // Cannot find dll - P11 driver or PointSec dlls are not in path
        public const int INIT_FUNCTION_LIST_NOT_FOUND = 1002; 				   // Found dll, but cannot load function list
        public const int INIT_NO_SLOT_FOUND = 1003; 							   // No slot found. Return nr. of slots
        public const int SLOT_INDEX_INVALID = 1004; 							   // Parameter slotindex supplied to getSlotInfo function is out of bounds. 
        /// <summary>
        /// 160 is 0xA0 in hexadecimal, and 164 and 256 below are 0xA4 and 0x100, so a raw login
        /// result can be compared with these constants directly.
        /// </summary>
        public const int PIN_INCORRECT = 160; 								   // Returned by TokenLogin function. (CKR_PIN_INCORRECT)
        public const int PIN_LOCKED = 164;                                        // Returned by TokenLogin function. (CKR_PIN_LOCKED)
        public const int USER_ALREADY_LOGGED_IN = 256;						   // Returned by TokenLogin function. (CKR_USER_ALREADY_LOGGED_IN)

        //-----------------------------------------------------------
        // Get cardlibrary data functions
        //-----------------------------------------------------------

        // These functions are written in C++ and tapped into this C# DLL. You will need to check the SDK
        // for equivalent functions on your system.

        //-----------------------------------------------------------
        // Slot functions
        //-----------------------------------------------------------
        public static int getSlotCount()
        {
            // The same count, cast to int, is the upper bound that every slot getter below checks.
            return (int)CSlotNum;
        }


        public static unsafe byte[] getSlotDescription(int slotIndex)
        {
            // An index equal to or greater than the slot count returns null, so callers loop from
            // 0 to getSlotCount() - 1.
            if (slotIndex >= (int)CSlotNum)
            {
                return null;
            }
            // Slot records are 28 bytes apart; slot 2 begins 56 bytes after m_pSlotInfo. The cast
            // to byte* makes the addition count bytes, not whole SlotInfo elements.
            int currentPos = slotIndex * 28;
            SlotInfo* curStruct = ((SlotInfo *)((byte *)m_pSlotInfo + currentPos));
            // The length comes from its own helper; a length of 0 gives an empty array, not null.
            int len = GetSlotDesLen(curStruct);
            byte[] SlotDescription = new byte[len];
            // GetSlotDescription is called again for each byte and indexed at i, so it must return
            // the same buffer on every call for the copy to be consistent.
            for (int i = 0; i < len; ++i)
                SlotDescription[i] = GetSlotDescription(curStruct)[i];

            return SlotDescription;
        }


        public static unsafe byte[] getSlotManufacturerId(int slotIndex)
        {
            if (slotIndex >= (int)CSlotNum)
            {
                return null;
            }
            // Same 28-byte slot stride as getSlotDescription.
            int currentPos = slotIndex * 28;
            SlotInfo* curStruct = ((SlotInfo *)((byte *)m_pSlotInfo + currentPos));
            int len = GetSlotManufacturerIdLen(curStruct);
            byte[] SlotManufacturerId = new byte[len];
            for (int i = 0; i < len; ++i)
                SlotManufacturerId[i] = GetSlotManufacturerId(curStruct)[i];

            return SlotManufacturerId;
        }

        public static unsafe int getSlotFlags(int slotIndex)
        {
            // Out of range returns 0, which is the same value as a slot whose flags are all clear.
            if (slotIndex >= (int)CSlotNum)
            {
                return 0;
            }
            int currentPos = slotIndex * 28;
            SlotInfo* curStruct = ((SlotInfo *)((byte *)m_pSlotInfo + currentPos));
            return (int)GetSlotFlagsValue(curStruct);
        }

        public static unsafe float getSlotHardwareVersion(int slotIndex)
        {
            if (slotIndex >= (int)CSlotNum)
            {
                // Out of range returns 0.0F, not the -1.0F the token version getters use when
                // there is no token.
                return 0.0F;
            }
            int currentPos = slotIndex * 28;
            SlotInfo* curStruct = ((SlotInfo *)((byte *)m_pSlotInfo + currentPos));
            return GetSlotHardwareVersionValue(curStruct);
        }

        public static unsafe float getSlotFirmwareVersion(int slotIndex)
        {
            if (slotIndex >= (int)CSlotNum)
            {
                return 0.0F;
            }
            int currentPos = slotIndex * 28;
            SlotInfo* curStruct = ((SlotInfo *)((byte *)m_pSlotInfo + currentPos));
            return GetSlotFirmwareVersionValue(curStruct);
        }


        //-----------------------------------------------------------
        // Certificate in token functions
        //-----------------------------------------------------------
        public static int getCertificateCount()
        {
            // This count is the upper bound that getCertificate, getCertificateId and
            // getCertificateLabel check.
            return m_iCertNum;
        }

        public static unsafe byte[] getCertificate(int certificateIndex)
        {
            if (certificateIndex >= m_iCertNum)
            {
                return null;
            }
            // Certificate records are 24 bytes apart; certificate 3 begins 72 bytes after
            // m_pCertInToken.
            int currentPos = certificateIndex * 24;
            CertificateInToken* curStruct = ((CertificateInToken *)((byte *)m_pCertInToken + currentPos));
            // The certificate bytes are copied as stored, with no parsing or validation here.
            int len = GetCertificateLen(curStruct);
            byte[] CertificateData = new byte[len];
            for (int i = 0; i < len; ++i)
                CertificateData[i] = GetCertificate(curStruct)[i];

            return CertificateData;
        }


        public static unsafe byte[] getCertificateId(int certificateIndex)
        {
            if (certificateIndex >= m_iCertNum)
            {
                return null;
            }
            // Same 24-byte certificate stride as getCertificate; this ID is what
            // getPrivateKeyIdForCertificate compares against private key IDs.
            int currentPos = certificateIndex * 24;
            CertificateInToken* curStruct = ((CertificateInToken *)((byte *)m_pCertInToken + currentPos));
            int len = GetCertificateIdLen(curStruct);
            byte[] CertificateIdInToken = new byte[len];
            for (int i = 0; i < len; ++i)
                CertificateIdInToken[i] = GetCertificateId(curStruct)[i];

            return CertificateIdInToken;
        }


        public static unsafe byte[] getCertificateLabel(int certificateIndex)
        {
            if (certificateIndex >= m_iCertNum)
            {
                return null;
            }
            // Label bytes are returned raw; no text decoding happens here.
            int currentPos = certificateIndex * 24;
            CertificateInToken* curStruct = ((CertificateInToken *)((byte *)m_pCertInToken + currentPos));
            int len = GetCertificateLabelLen(curStruct);
            byte[] CertificateLabelInToken = new byte[len];
            for (int i = 0; i < len; ++i)
                CertificateLabelInToken[i] = GetCertificateLabel(curStruct)[i];

            return CertificateLabelInToken;
        }



        //-----------------------------------------------------------
        // RSAPublicKeyInToken functions
        //-----------------------------------------------------------
        public static int getPublicKeyCount()
        {
            // This count is the upper bound for every public key getter below.
            return m_iPublicKeyNum;
        }

        public static unsafe byte[] getPublicKeyModulus(int keyIndex)
        {
            if (keyIndex >= m_iPublicKeyNum)
            {
                return null;
            }
            // Public key records are 32 bytes apart; key 1 begins 32 bytes after
            // m_pPublicKeyInToken.
            int currentPos = keyIndex * 32;
            RSAPublicKeyInToken* curStruct = ((RSAPublicKeyInToken *)((byte *)m_pPublicKeyInToken + currentPos));
            // Modulus and exponent come back as separate raw byte arrays, in whatever byte order
            // the helpers store them.
            int len = GetPublicKeyModulusLen(curStruct);
            byte[] PublicKeyModulus = new byte[len];
            for (int i = 0; i < len; ++i)
                PublicKeyModulus[i] = GetPublicKeyModulus(curStruct)[i];

            return PublicKeyModulus;
        }


        public static unsafe byte[] getPublicKeyPublicExponent(int keyIndex)
        {
            if (keyIndex >= m_iPublicKeyNum)
            {
                return null;
            }
            int currentPos = keyIndex * 32;
            RSAPublicKeyInToken* curStruct = ((RSAPublicKeyInToken *)((byte *)m_pPublicKeyInToken + currentPos));
            int len = GetPublicKeyPublicExponentLen(curStruct);
            byte[] PublicKeyPublicExponentInToken = new byte[len];
            for (int i = 0; i < len; ++i)
                PublicKeyPublicExponentInToken[i] = GetPublicKeyPublicExponent(curStruct)[i];

            return PublicKeyPublicExponentInToken;
        }


        public static unsafe byte[] getPublicKeyId(int keyIndex)
        {
            if (keyIndex >= m_iPublicKeyNum)
            {
                return null;
            }
            // Same 32-byte public key stride as getPublicKeyModulus.
            int currentPos = keyIndex * 32;
            RSAPublicKeyInToken* curStruct = ((RSAPublicKeyInToken *)((byte *)m_pPublicKeyInToken + currentPos));
            int len = GetPublicKeyIdLen(curStruct);
            byte[] PublicKeyId = new byte[len];
            for (int i = 0; i < len; ++i)
                PublicKeyId[i] = GetPublicKeyId(curStruct)[i];

            return PublicKeyId;
        }


        public static unsafe byte[] getPublicKeyLabel(int keyIndex)
        {
            if (keyIndex >= m_iPublicKeyNum)
            {
                return null;
            }
            int currentPos = keyIndex * 32;
            RSAPublicKeyInToken* curStruct = ((RSAPublicKeyInToken *)((byte *)m_pPublicKeyInToken + currentPos));
            int len = GetPublicKeyLabelLen(curStruct);
            byte[] PublicKeyLabelInToken = new byte[len];
            for (int i = 0; i < len; ++i)
                PublicKeyLabelInToken[i] = GetPublicKeyLabel(curStruct)[i];

            return PublicKeyLabelInToken;
        }

        //-----------------------------------------------------------
        // Private key functions
        //-----------------------------------------------------------
        public static int getPrivateKeyCount()
        {
            // This count bounds getPrivateKeyId and getPrivateKeyLabel and is also the loop limit
            // in getPrivateKeyIdForCertificate.
            return m_iPrivateKeyNum;
        }


        public static unsafe byte[] getPrivateKeyId(int keyIndex)
        {
            if (keyIndex >= m_iPrivateKeyNum)
            {
                return null;
            }
            // Private key records are 16 bytes apart; key 2 begins 32 bytes after
            // m_pPrivateKeyInToken.
            int currentPos = keyIndex * 16;
            RSAPrivateKeyInToken* curStruct = ((RSAPrivateKeyInToken *)((byte *)m_pPrivateKeyInToken + currentPos));
            int len = GetPrivateKeyIdLen(curStruct);
            byte[] PrivateKeyId = new byte[len];
            for (int i = 0; i < len; ++i)
                PrivateKeyId[i] = GetPrivateKeyId(curStruct)[i];

            return PrivateKeyId;
        }

        //Get a private key ID corresponds with certificateIndex
        public static unsafe byte[] getPrivateKeyIdForCertificate(int certIndex)
        {

            // Checks each private key in turn and returns a copy of the first one whose ID equals
            // the ID of certificate certIndex; keys whose ID length differs from the certificate's
            // are skipped without comparing bytes.
            for (int i = 0; i < m_iPrivateKeyNum; i++)
            {
                int currentPos = i * 16;
                RSAPrivateKeyInToken* curStruct = ((RSAPrivateKeyInToken *)((byte *)m_pPrivateKeyInToken + currentPos));
                int len = GetPrivateKeyIdLen(curStruct);

                // currentPos is reused for the certificate record at the 24-byte stride, so
                // certIndex 2 gives an offset of 48.
                currentPos = certIndex * 24;
                

                if (len == GetCertificateIdLen(((CertificateInToken *)((byte *)m_pCertInToken + currentPos))))
                {
                    byte* keyIdPtr = GetPrivateKeyId(curStruct);
                    byte* certIdPtr = GetCertificateId(((CertificateInToken *)((byte *)m_pCertInToken + currentPos)));
                    // When both IDs have length 0, the first private key with an empty ID counts
                    // as a match and an empty array is returned.
                    if (len <= 0)
                    {
                        return new byte[0];
                    }
                    int j = 0;
                    // The loop stops at the first differing byte and moves to the next key. j
                    // counts matched bytes, and the j == len check runs before the next
                    // comparison, so no byte past the ID is read. Example with len 3: IDs 01 02 03
                    // and 01 02 03 give j = 1, 2, 3 and a return; 01 02 03 and 01 09 03 stop after
                    // j = 1.
                    while (*keyIdPtr == *certIdPtr)
                    {
                        j++;
                        keyIdPtr++;
                        certIdPtr++;
                        if (j == len)
                        {
                            //found the match
                            byte[] PrivateKeyId = new byte[len];
                            // keyIdPtr has already been advanced past the ID, so the copy reads
                            // from a fresh GetPrivateKeyId pointer.
                            for (int k = 0; k < len; ++k)
                                PrivateKeyId[k] = GetPrivateKeyId(curStruct)[k];

                            return PrivateKeyId;
                        }

                    }
                }

            }

            // Null when there are no private keys or none has an ID equal to the certificate's.
            return null;
        }


        public static unsafe byte[] getPrivateKeyLabel(int keyIndex)
        {
            if (keyIndex >= m_iPrivateKeyNum)
            {
                return null;
            }
            // Same 16-byte private key stride as getPrivateKeyId.
            int currentPos = keyIndex * 16;
            RSAPrivateKeyInToken* curStruct = ((RSAPrivateKeyInToken *)((byte *)m_pPrivateKeyInToken + currentPos));
            int len = GetPrivateKeyLabelLen(curStruct);
            byte[] PrivateKeyLabelInToken = new byte[len];
            for (int i = 0; i < len; ++i)
                PrivateKeyLabelInToken[i] = GetPrivateKeyLabel(curStruct)[i];

            return PrivateKeyLabelInToken;
        }

        //-----------------------------------------------------------
        // Token functions
        //-----------------------------------------------------------

        public static unsafe byte[] getTokenLabel()
        {
            // Every token getter reads hcSelectedToken, not an index. With no selected token, byte
            // getters return null, int getters -1 and float getters -1.0F.
            if (hcSelectedToken == null)
            {
                return null;
            }

            // The label is copied with its full stored length, so any padding bytes it holds are
            // kept.
            int len = GetTokenLabelLen(hcSelectedToken);
            byte[] TokenLabel = new byte[len];
            for (int i = 0; i < len; ++i)
                TokenLabel[i] = GetTokenLabel(hcSelectedToken)[i];

            return TokenLabel;
        }


        public static unsafe byte[] getTokenManufacturerId()
        {
            if (hcSelectedToken == null)
            {
                return null;
            }

            int len = GetTokenManufacturerIDLen(hcSelectedToken);
            byte[] TokenManufacturerId = new byte[len];
            for (int i = 0; i < len; ++i)
                TokenManufacturerId[i] = GetTokenManufacturerID(hcSelectedToken)[i];

            return TokenManufacturerId;
        }


        public static unsafe byte[] getTokenModel()
        {
            if (hcSelectedToken == null)
            {
                return null;
            }

            int len = GetTokenModelLen(hcSelectedToken);
            byte[] TokenModel = new byte[len];
            for (int i = 0; i < len; ++i)
                TokenModel[i] = GetTokenModel(hcSelectedToken)[i];

            return TokenModel;
        }


        public static unsafe byte[] getTokenSerialNumber()
        {
            if (hcSelectedToken == null)
            {
                return null;
            }

            int len = GetTokenSerialNumberLen(hcSelectedToken);
            byte[] TokenSerialNumber = new byte[len];
            for (int i = 0; i < len; ++i)
                TokenSerialNumber[i] = GetTokenSerialNumber(hcSelectedToken)[i];

            return TokenSerialNumber;
        }

        public static unsafe int getTokenFlags()
        {
            if (hcSelectedToken == null)
            {
                // -1 keeps "no token" apart from a real flags value of 0.
                return -1;
            }

            return (int)GetTokenFlagsValue(hcSelectedToken);
        }

        public static unsafe int getTokenMaxSessionCount()
        {
            if (hcSelectedToken == null)
            {
                // Session, PIN and memory counts are cast to int; -1 means no token, not a count.
                return -1;
            }

            return (int)GetTokenMaxSessionCountValue(hcSelectedToken);
        }

        public static unsafe int getTokenSessionCount()
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }

            return (int)GetTokenSessionCountValue(hcSelectedToken);
        }

        public static unsafe int getTokenMaxRWSessionCount()
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }

            return (int)GetTokenMaxRWSessionCountValue(hcSelectedToken);
        }


        public static unsafe int getTokenRWSessionCount()
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }

            return (int)GetTokenRWSessionCountValue(hcSelectedToken);
        }

        public static unsafe int getTokenMaxPinLen()
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }

            return (int)GetTokenMaxPinLenValue(hcSelectedToken);
        }

        public static unsafe int getTokenMinPinLen()
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }

            return (int)GetTokenMinPinLenValue(hcSelectedToken);
        }

        public static unsafe int getTokenTotalPublicMemory()
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }

            return (int)GetTokenTotalPublicMemoryValue(hcSelectedToken);
        }
        public static unsafe int getTokenFreePublicMemory()
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }

            return (int)GetTokenFreePublicMemoryValue(hcSelectedToken);
        }

        public static unsafe int getTokenTotalPrivateMemory()
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }

            return (int)GetTokenTotalPrivateMemoryValue(hcSelectedToken);
        }
        public static unsafe int getTokenFreePrivateMemory()
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }

            return (int)GetTokenFreePrivateMemoryValue(hcSelectedToken);
        }

        public static unsafe float getTokenHardwareVersion()
        {
            if (hcSelectedToken == null)
            {
                // -1.0F means no token, unlike the slot version getters, which return 0.0F for a
                // bad index.
                return -1.0F;
            }

            return GetTokenHardwareVersionValue(hcSelectedToken);
        }

        public static unsafe float getTokenFirmwareVersion()
        {
            if (hcSelectedToken == null)
            {
                return -1.0F;
            }

            return GetTokenFirmwareVersionValue(hcSelectedToken);
        }

        public static unsafe byte[] getTokenUTCTime()
        {
            if (hcSelectedToken == null)
            {
                return null;
            }

            // The time bytes are returned as stored; nothing here parses them into a date.
            int len = GetTokenUTCTimeLen(hcSelectedToken);
            byte[] TokenUTCTime = new byte[len];
            for (int i = 0; i < len; ++i)
                TokenUTCTime[i] = GetTokenUTCTime(hcSelectedToken)[i];

            return TokenUTCTime;

        }

        //-----------------------------------------------------------
        // Mechanism function
        //-----------------------------------------------------------
        public static int getMechanismCount()
        {
            // m_iMechanismNum is cast to int; it is the only bound for getMechanismCode, which
            // does no check of its own.
            return (int)m_iMechanismNum;
        }

        public static unsafe int getMechanismCode(int mechanismIndex)
        {

            // Pointer arithmetic here counts whole codes, not bytes, so index 3 reads the fourth
            // code. There is no bounds or null check, so callers must keep the index below
            // getMechanismCount().
            return *(m_pMechanismCode + mechanismIndex);
        }

        public static unsafe int getMechanismMinKeySize()
        {
            // The mechanism getters describe whatever hcMechanismInfo currently holds, not a code
            // picked by index; -1 means no mechanism info.
            if (hcMechanismInfo == null)
            {
                return -1;
            }

            return (int)GetMechanismMinKeySizeValue(hcMechanismInfo);
        }

        public static unsafe int getMechanismMaxKeySize()
        {
            if (hcMechanismInfo == null)
            {
                return -1;
            }

            return (int)GetMechanismMaxKeySizeValue(hcMechanismInfo);
        }

        public static unsafe int getMechanismFlags()
        {
            if (hcMechanismInfo == null)
            {
                return -1;
            }

            return (int)GetMechanismFlagsValue(hcMechanismInfo);
        }
        //-----------------------------------------------------------
        // Container name functions
        //-----------------------------------------------------------

        public static int getContainerNameLength()
        {
            return m_iContainerNameLen;
        }

        public static unsafe byte[] getContainerName()
        {
            // A null name pointer gives null; otherwise exactly m_iContainerNameLen bytes are
            // copied, the same value getContainerNameLength reports.
            if (m_pContainerName == null)
            {
                return null;
            }

            byte[] ContainerName = new byte[m_iContainerNameLen];
            for (int i = 0; i < m_iContainerNameLen; ++i)
                ContainerName[i] = m_pContainerName[i];

            return ContainerName;
        }
    }
}
