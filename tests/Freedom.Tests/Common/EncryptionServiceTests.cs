/*
 * Text encrypted by one EncryptionService decrypts in a separate instance, so the key does not
 * depend on the instance; encrypting null gives null rather than throwing.
 */
using Cyvotro.Common.Services;
using Xunit;

namespace Freedom.Tests.Common
{
    public class EncryptionServiceTests
    {
        [Fact]
        public void EncryptedTextDecryptsInAnotherInstanceAndNullStaysNull()
        {
            var cipher = new EncryptionService().Encrypt("p@ssw0rd é");

            Assert.NotEqual("p@ssw0rd é", cipher);
            Assert.Equal("p@ssw0rd é", new EncryptionService().Decrypt(cipher));
            Assert.Null(new EncryptionService().Encrypt(null));
        }
    }
}
