/*
 * Tests both reader adapters against the readers named in the STUB_READERS variable, which is set
 * to 'A;B' before each test and removed after it. Test parallelization is turned off for the whole
 * assembly, because these tests and others change process-wide environment variables.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OTPTool.Tests
{
    /// <summary>
    /// The adapters on the readers' stand-ins (stubs/), which take their readers and token from
    /// STUB_READERS and STUB_SERIAL. libc's setenv is used, since the runtime unsets a variable
    /// that is given an empty value.
    /// </summary>
    public class CommAPITests : IDisposable
    {
        [DllImport("libc")]
        internal static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        internal static extern int unsetenv(string name);

        public CommAPITests()
        {
            // 'A;B' names two readers, A then B. Overwrite 1 replaces any value left from before.
            setenv("STUB_READERS", "A;B", 1);
        }

        public void Dispose()
        {
            unsetenv("STUB_READERS");
        }

        [Fact]
        public void CommAPI_1ListsReadersAndReadsToken()
        {
            CommAPI_1 api = new CommAPI_1();
            Assert.Equal(new string[] { "A", "B" }, api.ListDevices());

            Dictionary<string, object> info = api.ReadTokenInfo("B");
            Assert.Equal("1000000001", info["serial"]);
            Assert.Equal(Algorithm.TOTP_SHA_1, info["alg"]);
            Assert.Equal("2.1", info["ver"]);

            // A reader not in the list fails to connect; only the message prefix is fixed.
            Exception e = Assert.Throws<Exception>(() => api.ReadTokenInfo("C"));
            Assert.StartsWith("Failed to connect to the card.", e.Message);
        }

        [Fact]
        public void CommAPI_c200mListsReadersAndReadsToken()
        {
            CommAPI_c200m api = new CommAPI_c200m();
            Assert.Equal(new string[] { "A", "B" }, api.ListDevices());
            Assert.Equal("1000000001", api.ReadTokenInfo("A")["serial"]);

            Exception e = Assert.Throws<Exception>(() => api.ReadTokenInfo("C"));
            // The c200m adapter gives an exact message with a code for the same failure.
            Assert.Equal("Failed to read token information (0x2)", e.Message);
        }

        [Fact]
        public void NoReaderGivesAnEmptyList()
        {
            // Set to empty rather than removed, to give no readers; Dispose removes the variable
            // afterwards.
            setenv("STUB_READERS", "", 1);
            Assert.Empty(new CommAPI_1().ListDevices());
            Assert.Empty(new CommAPI_c200m().ListDevices());
        }
    }
}
