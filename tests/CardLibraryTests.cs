/*
 * Checks CardLibrary end to end against a SoftHSM2 token whose certificate and key files lie
 * beside the SOFTHSM2_CONF file. SelectDemo loads the driver and leaves the "demo" token selected,
 * so each test starts from a fresh initCardLibrary. The tests cover the slot and token tables, the
 * error codes for bad input and failing PKCS#11 calls, the clearing that each new read or the
 * unload handler does, and how login adds the private keys and lets a certificate find its key and
 * container name. Because CardLibrary keeps its state in static fields, parallel runs are disabled
 * for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CrtImplementationDetails;
using SmartcardLibrary;
using Xunit;

// CardLibrary's state is static, so the tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartcardLibrary.Tests
{
    /// <summary>
    /// These run against the SoftHSM2 token that tests/make-token.sh made in the folder of
    /// SOFTHSM2_CONF: a token "demo" beside the free slot SoftHSM2 always adds.
    /// </summary>
    public class CardLibraryTests
    {
        /// <summary>
        /// The SoftHSM2 module is loaded from this fixed path.
        /// </summary>
        private const string Module = "/usr/lib/softhsm/libsofthsm2.so";
        /// <summary>
        /// The folder of the config file holds the certXX.der and keyXX.pem files the token was
        /// made from, which the tests compare with what CardLibrary reads.
        /// </summary>
        private static readonly string TokenDir = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SOFTHSM2_CONF"));

        private static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

        /// <summary>
        /// Finds the certificate by the first byte of its ID, so the tests do not depend on the
        /// order in which the token returns its objects; First throws when no ID matches.
        /// </summary>
        private static int CertificateIndex(byte id) =>
            Enumerable.Range(0, CardLibrary.getCertificateCount()).First(i => CardLibrary.getCertificateId(i)[0] == id);

        // Loads the driver and selects the slot whose token is "demo"; returns its index.
        private static int SelectDemo()
        {
            Assert.Equal(CardLibrary.OK, CardLibrary.initCardLibrary(Module));
            for (int i = 0; i < CardLibrary.getSlotCount(); i++)
            {
                // Each getSlotInfo replaces the earlier selection, so the method returns with the
                // "demo" slot selected.
                Assert.Equal(CardLibrary.OK, CardLibrary.getSlotInfo(i));
                if (Text(CardLibrary.getTokenLabel()) == "demo")
                    return i;
            }
            throw new InvalidOperationException("no demo token; run tests/make-token.sh");
        }

        //-----------------------------------------------------------
        // Loading the driver and reading its slots
        //-----------------------------------------------------------

        [Fact]
        public void InitReadsEachSlotWithAToken()
        {
            Assert.Equal(CardLibrary.OK, CardLibrary.initCardLibrary(Module));
            // The demo token and the free slot are the two slots with a token present.
            Assert.Equal(2, CardLibrary.getSlotCount());
            for (int i = 0; i < 2; i++)
            {
                Assert.StartsWith("SoftHSM slot ID 0x", Text(CardLibrary.getSlotDescription(i)));
                Assert.Equal("SoftHSM project", Text(CardLibrary.getSlotManufacturerId(i)));
                // Bit 1 of the slot flags; only token slots are listed, so it is set for both.
                Assert.Equal(1, CardLibrary.getSlotFlags(i) & 1); // CKF_TOKEN_PRESENT
                // Exact float equality holds because "2.06" is parsed into the same float that the
                // literal 2.06F gives.
                Assert.Equal(2.06F, CardLibrary.getSlotHardwareVersion(i));
                Assert.Equal(2.06F, CardLibrary.getSlotFirmwareVersion(i));
            }
            // The descriptions differ by slot ID, which shows each entry's bytes come from its own
            // data and not from its neighbour's.
            Assert.NotEqual(Text(CardLibrary.getSlotDescription(0)), Text(CardLibrary.getSlotDescription(1)));
            // An index past the table gives null and a flags value of 0, not an exception.
            Assert.Null(CardLibrary.getSlotDescription(2));
            Assert.Equal(0, CardLibrary.getSlotFlags(2));
        }

        [Fact]
        public void InitTellsAMissingDriverFromAFileWithoutFunctionList()
        {
            // A path that cannot be loaded at all gives INIT_DLL_NOT_FOUND, and the earlier
            // release leaves no slots.
            Assert.Equal(CardLibrary.INIT_DLL_NOT_FOUND, CardLibrary.initCardLibrary("/nonexistent/libnone.so"));
            Assert.Equal(0, CardLibrary.getSlotCount());
            // The zlib library loads but lacks the C_GetFunctionList export, so the second code is
            // returned.
            Assert.Equal(CardLibrary.INIT_FUNCTION_LIST_NOT_FOUND, CardLibrary.initCardLibrary("libz.so.1"));
        }

        [Fact]
        public void ReleaseAtUnloadClearsEverythingAndInitWorksAgain()
        {
            // Every kind of state is filled here first: a selection, a login and a container name,
            // so the handler has each of them to clear.
            SelectDemo();
            Assert.Equal(CardLibrary.OK, CardLibrary.tokenLogin("1234"));
            Assert.Equal(CardLibrary.OK, CardLibrary.readContainerName(CertificateIndex(1)));

            // One handler however often initCardLibrary ran; run it as the unload does.
            Assert.Single(ModuleUninitializer._ModuleUninitializer);
            // Calling the registered handlers directly does what the unload would do.
            foreach (EventHandler handler in ModuleUninitializer._ModuleUninitializer)
                handler(null, EventArgs.Empty);

            // After release every count is 0 and every getter is empty again.
            Assert.Equal(0, CardLibrary.getSlotCount());
            Assert.Null(CardLibrary.getTokenLabel());
            Assert.Equal(0, CardLibrary.getMechanismCount());
            Assert.Equal(0, CardLibrary.getCertificateCount());
            Assert.Equal(0, CardLibrary.getPrivateKeyCount());
            Assert.Null(CardLibrary.getContainerName());
            // Login gives -1 because no token is selected any more.
            Assert.Equal(-1, CardLibrary.tokenLogin("1234"));

            // A new initCardLibrary after the release works from the start again.
            SelectDemo();
            Assert.Equal(CardLibrary.OK, CardLibrary.tokenLogin("1234"));
        }

        //-----------------------------------------------------------
        // Selecting a slot: token and mechanisms
        //-----------------------------------------------------------

        [Fact]
        public void SelectingASlotReadsItsTokenAndMechanisms()
        {
            int demo = SelectDemo();
            Assert.Equal("SoftHSM project", Text(CardLibrary.getTokenManufacturerId()));
            Assert.Equal("SoftHSM v2", Text(CardLibrary.getTokenModel()));
            Assert.Matches("^[0-9a-f]{16}$", Text(CardLibrary.getTokenSerialNumber()));
            Assert.Equal(0x404, CardLibrary.getTokenFlags() & 0x404); // token initialised, login required
            Assert.Equal(4, CardLibrary.getTokenMinPinLen());
            Assert.Equal(255, CardLibrary.getTokenMaxPinLen());
            Assert.Matches("^[0-9]{16}$", Text(CardLibrary.getTokenUTCTime()));
            Assert.Equal(2.06F, CardLibrary.getTokenHardwareVersion());
            Assert.Equal(2.06F, CardLibrary.getTokenFirmwareVersion());

            // The codes are collected through the getMechanismCode method group, one for each
            // index below the count.
            int[] codes = Enumerable.Range(0, CardLibrary.getMechanismCount()).Select(CardLibrary.getMechanismCode).ToArray();
            Assert.Contains(1, codes); // CKM_RSA_PKCS
            // The three getters below read the info fetched for mechanism 1.
            Assert.Equal(CardLibrary.OK, CardLibrary.getMechanismInfo(1));
            Assert.Equal(512, CardLibrary.getMechanismMinKeySize());
            Assert.Equal(16384, CardLibrary.getMechanismMaxKeySize());
            Assert.Equal(0x800, CardLibrary.getMechanismFlags() & 0x800); // CKF_SIGN

            // The free slot's token is uninitialised, so no session opens on it
            // (CKR_TOKEN_NOT_RECOGNIZED), and nothing of the demo token stays selected.
            Assert.Equal(225, CardLibrary.getSlotInfo(1 - demo));
            Assert.Null(CardLibrary.getTokenLabel());
            Assert.Equal(0, CardLibrary.getMechanismCount());
            // getSlotInfo clears the old selection before trying the new slot, so the earlier
            // mechanism info is gone and its getters give -1.
            Assert.Equal(-1, CardLibrary.getMechanismMinKeySize());
            Assert.Equal(0, CardLibrary.getCertificateCount());
        }

        [Fact]
        public void NothingIsReadWithoutAValidSlot()
        {
            Assert.Equal(CardLibrary.OK, CardLibrary.initCardLibrary(Module));
            // Right after init no slot is selected, so the token getters give null or -1 and the
            // calls that need a token refuse with -1.
            Assert.Null(CardLibrary.getTokenLabel());
            Assert.Equal(-1, CardLibrary.getTokenFlags());
            Assert.Equal(-1.0F, CardLibrary.getTokenHardwareVersion());
            Assert.Equal(0, CardLibrary.getMechanismCount());
            Assert.Equal(-1, CardLibrary.getMechanismInfo(1));
            Assert.Equal(-1, CardLibrary.tokenLogin("1234"));
            // The range check rejects both -1 and the count itself, the first index past the last
            // slot.
            Assert.Equal(CardLibrary.SLOT_INDEX_INVALID, CardLibrary.getSlotInfo(-1));
            Assert.Equal(CardLibrary.SLOT_INDEX_INVALID, CardLibrary.getSlotInfo(CardLibrary.getSlotCount()));
            Assert.Null(CardLibrary.getTokenLabel());
        }

        [Fact]
        public void AnUnknownMechanismGivesTheTokensCodeAndNoInfo()
        {
            SelectDemo();
            Assert.Equal(CardLibrary.OK, CardLibrary.getMechanismInfo(1));
            // 0x7FFFFFF is a mechanism code the token does not support.
            Assert.Equal(112, CardLibrary.getMechanismInfo(0x7FFFFFF)); // CKR_MECHANISM_INVALID
            // The earlier info from mechanism 1 was freed before the failing read, so nothing of
            // it is left.
            Assert.Equal(-1, CardLibrary.getMechanismMinKeySize());
            Assert.Equal(-1, CardLibrary.getMechanismMaxKeySize());
            Assert.Equal(-1, CardLibrary.getMechanismFlags());
        }

        //-----------------------------------------------------------
        // Login, certificates, keys and the container name
        //-----------------------------------------------------------

        [Fact]
        public void CertificatesAndPublicKeysAreTheOnesTheTokenWasMadeFrom()
        {
            SelectDemo();
            Assert.Equal(3, CardLibrary.getCertificateCount());
            for (int i = 0; i < 3; i++)
            {
                // Assert.Single both checks that the ID is one byte long and returns that byte,
                // which names the label and the file.
                int n = Assert.Single(CardLibrary.getCertificateId(i));
                Assert.Equal("cert" + n, Text(CardLibrary.getCertificateLabel(i)));
                Assert.Equal(File.ReadAllBytes(Path.Combine(TokenDir, $"cert{n}.der")), CardLibrary.getCertificate(i));
            }
            Assert.Equal(2, CardLibrary.getPublicKeyCount());
            for (int i = 0; i < 2; i++)
            {
                int n = Assert.Single(CardLibrary.getPublicKeyId(i));
                using RSA key = RSA.Create();
                // Only the public part of the PEM key is exported; its big-endian modulus and
                // exponent bytes must equal the token's attribute bytes.
                key.ImportFromPem(File.ReadAllText(Path.Combine(TokenDir, $"key{n}.pem")));
                RSAParameters parameters = key.ExportParameters(false);
                Assert.Equal("key" + n, Text(CardLibrary.getPublicKeyLabel(i)));
                Assert.Equal(parameters.Modulus, CardLibrary.getPublicKeyModulus(i));
                Assert.Equal(parameters.Exponent, CardLibrary.getPublicKeyPublicExponent(i));
            }
        }

        [Fact]
        public void LoginReadsThePrivateKeysOnce()
        {
            SelectDemo();
            // Before login the token shows no private keys.
            Assert.Equal(0, CardLibrary.getPrivateKeyCount());
            Assert.Equal(CardLibrary.OK, CardLibrary.tokenLogin("1234"));
            Assert.Equal(2, CardLibrary.getPrivateKeyCount());
            for (int i = 0; i < 2; i++)
                Assert.Equal("key" + Assert.Single(CardLibrary.getPrivateKeyId(i)), Text(CardLibrary.getPrivateKeyLabel(i)));
            // A second login fails in PKCS#11, and its CK_RV comes back as this code; the tables
            // stay as they were.
            Assert.Equal(CardLibrary.USER_ALREADY_LOGGED_IN, CardLibrary.tokenLogin("1234"));
        }

        [Fact]
        public void AWrongPinReadsNoPrivateKeys()
        {
            SelectDemo();
            // A failed login rereads nothing, so the count stays 0.
            Assert.Equal(CardLibrary.PIN_INCORRECT, CardLibrary.tokenLogin("0000"));
            Assert.Equal(0, CardLibrary.getPrivateKeyCount());
        }

        [Fact]
        public void EachCertificateFindsItsPrivateKeyAndContainerName()
        {
            SelectDemo();
            Assert.Equal(CardLibrary.OK, CardLibrary.tokenLogin("1234"));
            for (int i = 0; i < 3; i++)
            {
                byte[] id = CardLibrary.getCertificateId(i);
                // The certificate with ID 3 has no matching private key.
                if (id[0] == 3)
                {
                    // Its key is not on the token.
                    Assert.Null(CardLibrary.getPrivateKeyIdForCertificate(i));
                    Assert.Equal(-1, CardLibrary.readContainerName(i));
                    continue;
                }
                Assert.Equal(id, CardLibrary.getPrivateKeyIdForCertificate(i));
                Assert.Equal(CardLibrary.OK, CardLibrary.readContainerName(i));
                Assert.Equal("key" + id[0], Text(CardLibrary.getContainerName()));
                // Both names, "key1" and "key2", are 4 bytes long.
                Assert.Equal(4, CardLibrary.getContainerNameLength());
            }
            // A failed read leaves no name from an earlier one.
            Assert.Equal(CardLibrary.OK, CardLibrary.readContainerName(CertificateIndex(1)));
            // Index 3 lies past the three certificates at indexes 0 to 2, so the range check gives
            // -1 and the name stored by the line above is cleared.
            Assert.Equal(-1, CardLibrary.readContainerName(3));
            Assert.Null(CardLibrary.getContainerName());
            // A negative index takes the same path.
            Assert.Equal(-1, CardLibrary.readContainerName(-1));
        }
    }
}
