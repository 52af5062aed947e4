/*
 * Round-trips an ESealData holding an array of users through BinaryFormatter, which needs both
 * types to be serializable; the user's thumbprint must come back unchanged.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Sign.Data;
using Xunit;

namespace Security.Tests.SignData
{
    public class SealDataTests
    {
        [Fact]
        public void SealRecordWithAuthorisedUsersSerializes()
        {
            var seal = new ESealData { SealUsers = new[] { new ESealUserData { SealUserCertificateThumbprint = "AB" } } };
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, seal);
                // Rewinds so that Deserialize reads from the first byte written.
                ms.Position = 0;
                Assert.Equal("AB", ((ESealData)new BinaryFormatter().Deserialize(ms)).SealUsers.Single().SealUserCertificateThumbprint);
            }
        }
    }
}
