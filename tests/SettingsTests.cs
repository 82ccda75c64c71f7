/*
 * Sets five SettingsFile properties and reads them back through a new IniFile. This checks the key
 * names and text values stored, and that an unset key reads as empty.
 */
using Xunit;

namespace OTPTool.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsAreReadBackFromTheIniFile()
        {
            SettingsFile settings = SettingsFile.GetInstance();
            settings.SeedsMode = SettingsFile.SEEDS_MODE_AUTO;
            settings.OutputFormat = SettingsFile.SEEDS_FORMAT_PSKC;
            settings.OutputFilename = "seeds.xml";
            settings.Timestep = 60;
            settings.HashFunction = SettingsFile.HASH_FUNCTION_SHA256;

            IniFile ini = new IniFile();
            Assert.Equal("auto", ini.Read("Mode"));
            Assert.Equal("pskc", ini.Read("OutputFormat"));
            Assert.Equal("seeds.xml", ini.Read("OutputFilename"));
            // The int timestep is stored as the text '60'.
            Assert.Equal("60", ini.Read("Timestep"));
            Assert.Equal("sha256", ini.Read("HashFunction"));
            // A key with no line in the file reads as an empty string.
            Assert.Equal("", ini.Read("Unset"));
        }
    }
}
