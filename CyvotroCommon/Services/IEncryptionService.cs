namespace Cyvotro.Common.Services
{
    /// <summary>
    /// Reversible encryption of short secrets (stored passwords).
    /// </summary>
    public interface IEncryptionService
    {
        /// <summary>Encrypts the text; null stays null.</summary>
        string Encrypt(string plain);

        /// <summary>Decrypts what <see cref="Encrypt"/> gave; null stays null.</summary>
        string Decrypt(string cipher);
    }
}
