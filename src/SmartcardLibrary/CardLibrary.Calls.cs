using System;
using System.Linq;
using System.Runtime.InteropServices;
using CrtImplementationDetails;
using Net.Pkcs11Interop.Common;
using P11AuxLibrary;
using static P11AuxLibrary.P11Library;

namespace SmartcardLibrary
{
    /// <summary>
    /// This part of CardLibrary loads the PKCS#11 driver, selects a slot, logs in and fills the
    /// native tables that the getters walk. Each call hands back OK, one of this library's 1001-1004
    /// codes, or the CK_RV of the PKCS#11 call that failed.
    /// </summary>
    public unsafe partial class CardLibrary
    {
        //-----------------------------------------------------------
        // State the getters read
        //-----------------------------------------------------------
        private static uint CSlotNum;
        private static SlotInfo* m_pSlotInfo;
        private static int m_iCertNum;
        private static CertificateInToken* m_pCertInToken;
        private static int m_iPublicKeyNum;
        private static RSAPublicKeyInToken* m_pPublicKeyInToken;
        private static int m_iPrivateKeyNum;
        private static RSAPrivateKeyInToken* m_pPrivateKeyInToken;
        private static TokenInfo* hcSelectedToken;
        private static uint m_iMechanismNum;
        private static int* m_pMechanismCode;
        private static MechanismInfo* hcMechanismInfo;
        private static int m_iContainerNameLen;
        private static byte* m_pContainerName;

        private static bool m_bReleaseRegistered;

        //-----------------------------------------------------------
        // Initialisation, slot selection and login
        //-----------------------------------------------------------

        public static int initCardLibrary(string p11DriverPath)
        {
            // The release runs at unload as well, so that the driver is finalised however the
            // client ends; one registration covers every later call.
            if (!m_bReleaseRegistered)
            {
                ModuleUninitializer._ModuleUninitializer.AddHandler(release);
                m_bReleaseRegistered = true;
            }
            release(null, EventArgs.Empty);

            // Pkcs11Interop reports a missing file and a file without the function list alike,
            // so the file is checked here first to tell the two codes apart.
            if (!NativeLibrary.TryLoad(p11DriverPath, out IntPtr handle))
            {
                return INIT_DLL_NOT_FOUND;
            }
            bool hasFunctionList = NativeLibrary.TryGetExport(handle, "C_GetFunctionList", out _);
            NativeLibrary.Free(handle);
            if (!hasFunctionList)
            {
                return INIT_FUNCTION_LIST_NOT_FOUND;
            }

            int result = pkcs11Result(() => m_pSlotInfo = OpenLibrary(p11DriverPath, out CSlotNum));
            return result == OK && CSlotNum == 0 ? INIT_NO_SLOT_FOUND : result;
        }

        public static int getSlotInfo(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= getSlotCount())
            {
                return SLOT_INDEX_INVALID;
            }
            clearSelection();
            return pkcs11Result(() =>
            {
                hcSelectedToken = OpenSlot(slotIndex);
                m_pMechanismCode = ReadMechanisms(out m_iMechanismNum);
                readObjectTables();
            });
        }

        public static int tokenLogin(string pin)
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }
            return pkcs11Result(() =>
            {
                Login(pin);
                // Private keys are visible only once logged in, so the tables are read again.
                readObjectTables();
            });
        }

        public static int getMechanismInfo(int mechanismCode)
        {
            if (hcSelectedToken == null)
            {
                return -1;
            }
            Free(hcMechanismInfo);
            hcMechanismInfo = null;
            return pkcs11Result(() => hcMechanismInfo = ReadMechanismInfo(mechanismCode));
        }

        /// <summary>
        /// The key container of a certificate is the label of its private key, found by the same
        /// ID match that getPrivateKeyIdForCertificate makes.
        /// </summary>
        public static int readContainerName(int certificateIndex)
        {
            clearContainerName();
            byte[] keyId = certificateIndex >= 0 && certificateIndex < m_iCertNum ? getPrivateKeyIdForCertificate(certificateIndex) : null;
            for (int i = 0; keyId != null && i < m_iPrivateKeyNum; i++)
            {
                if (getPrivateKeyId(i).SequenceEqual(keyId))
                {
                    byte[] label = getPrivateKeyLabel(i);
                    m_pContainerName = (byte*)NativeMemory.AllocZeroed((nuint)Math.Max(label.Length, 1));
                    Marshal.Copy(label, 0, (IntPtr)m_pContainerName, label.Length);
                    m_iContainerNameLen = label.Length;
                    return OK;
                }
            }
            return -1;
        }

        //-----------------------------------------------------------
        // Helpers and release
        //-----------------------------------------------------------

        // Runs the PKCS#11 part of a call: OK, or the CK_RV of the PKCS#11 call that failed.
        private static int pkcs11Result(Action work)
        {
            try
            {
                work();
            }
            catch (Pkcs11Exception e)
            {
                return (int)e.RV;
            }
            return OK;
        }

        private static void readObjectTables()
        {
            clearObjectTables();
            m_pCertInToken = ReadCertificates(out m_iCertNum);
            m_pPublicKeyInToken = ReadPublicKeys(out m_iPublicKeyNum);
            m_pPrivateKeyInToken = ReadPrivateKeys(out m_iPrivateKeyNum);
        }

        private static void clearObjectTables()
        {
            Free(m_pCertInToken);
            Free(m_pPublicKeyInToken);
            Free(m_pPrivateKeyInToken);
            m_pCertInToken = null;
            m_pPublicKeyInToken = null;
            m_pPrivateKeyInToken = null;
            m_iCertNum = m_iPublicKeyNum = m_iPrivateKeyNum = 0;
        }

        private static void clearContainerName()
        {
            Free(m_pContainerName);
            m_pContainerName = null;
            m_iContainerNameLen = 0;
        }

        // Frees everything read from the selected slot, so the token getters give null/-1 again.
        private static void clearSelection()
        {
            clearObjectTables();
            clearContainerName();
            Free(hcSelectedToken);
            Free(m_pMechanismCode);
            Free(hcMechanismInfo);
            hcSelectedToken = null;
            m_pMechanismCode = null;
            hcMechanismInfo = null;
            m_iMechanismNum = 0;
        }

        // The handler registered with ModuleUninitializer, and the first step of initCardLibrary.
        private static void release(object sender, EventArgs arguments)
        {
            clearSelection();
            CloseLibrary();
            Free(m_pSlotInfo);
            m_pSlotInfo = null;
            CSlotNum = 0;
        }
    }
}
