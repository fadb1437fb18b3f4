using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RAVDesktop
{
    public class RAVDeskTests
    {
        [Fact]
        public void EncryptThenDecryptGiveBackTheFile()
        {
            String plain = Path.GetTempFileName(), enc = plain + ".ENC", dec = plain + ".DEC";
            File.WriteAllText(plain, "<RAVsettings><PackageID>ENC1</PackageID></RAVsettings>");

            RAVDesk.Encrypt(plain, enc, "ENCRYPTION_PASSWORD_PLACEHOLDER");
            RAVDesk.Decrypt(enc, dec, "ENCRYPTION_PASSWORD_PLACEHOLDER");

            Assert.False(File.ReadAllBytes(enc).SequenceEqual(File.ReadAllBytes(plain)));
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(dec));
        }
    }
}
