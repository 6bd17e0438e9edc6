/*
 * Hashing helper of the Cassandra providers. GetMd5Hash turns a user name into the Guid whose
 * string form is the partition key of that user's rows.
 */
namespace Drasatro.CassandraProviders.Ccc
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// The encryption utilities class.
    /// </summary>
    public class EncryptionUtilities
    {
        /// <summary>
        /// Gets the MD5 hash of a string.
        /// </summary>
        /// <param name="input">
        /// The string to hash, taken as its UTF-16 bytes.
        /// </param>
        /// <returns>
        /// The <see cref="Guid"/> made from the 16 bytes of the hash.
        /// </returns>
        public Guid GetMd5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(new UnicodeEncoding().GetBytes(input)));
            }
        }
    }
}
