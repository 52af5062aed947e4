/*
 * Checks that a MemoryDogKey created in a separate AppDomain is reached through a remoting
 * transparent proxy. It also checks that byte arrays passed by ref are filled on the far side and
 * returned to the caller. The test drives the key only through INuDogKey and unloads the domain
 * when it finishes.
 */
using System;
using System.Runtime.Remoting;
using System.Text;
using DongleKeyExample;
using ZenroVia;
using Xunit;

namespace Security.Tests.ZenroVia
{
    public class DongleKeyProxyTests
    {
        [Fact]
        public void RefBuffersComeBackThroughTheProxy()
        {
            AppDomain keyDomain = AppDomain.CreateDomain("KeyHolder", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The constructor receives the same "pin" bytes that fx_DetectKey is given below.
                var key = (INuDogKey)keyDomain.CreateInstanceAndUnwrap(typeof(MemoryDogKey).Assembly.FullName, typeof(MemoryDogKey).FullName,
                    false, 0, null, new object[] { Encoding.ASCII.GetBytes("pin") }, null, null);
                Assert.True(RemotingServices.IsTransparentProxy(key));
                Assert.True(key.fx_DetectKey(Encoding.ASCII.GetBytes("pin")));
                Assert.Equal(5, key.fx_KeyWrite(Encoding.ASCII.GetBytes("seal!"), 100));

                byte[] buffer = new byte[5];
                Assert.Equal(5, key.fx_KeyRead(ref buffer, 100));
                Assert.Equal("seal!", Encoding.ASCII.GetString(buffer));

                // cluster starts as null, so reading cluster[0] afterwards shows the ref call
                // replaced it with an array from the other domain.
                byte[] cluster = null;
                key.fx_WriteCluster(new byte[] { 7, 8 }, 2);
                Assert.Equal(64, key.fx_ReadCluster(ref cluster, 2));
                Assert.Equal(new byte[] { 7, 8 }, new[] { cluster[0], cluster[1] });
            }
            finally
            {
                // Unloading in finally releases the domain even when an assertion throws.
                AppDomain.Unload(keyDomain);
            }
        }
    }
}
