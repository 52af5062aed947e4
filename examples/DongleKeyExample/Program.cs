/*
 * MemoryDogKey is constructed inside a second AppDomain with the PIN bytes "1234". The calls below
 * reach it through the INuDogKey proxy. fx_CloseKey runs before the domain is unloaded, while the
 * proxy still has an object behind it.
 */
using System;
using System.Text;
using ZenroVia;

namespace DongleKeyExample
{
    // Serves an in-memory dongle key from a second AppDomain and uses it through the proxy.
    class Program
    {
        static void Main()
        {
            AppDomain keyDomain = AppDomain.CreateDomain("KeyHolder", null, AppDomain.CurrentDomain.SetupInformation);
            // The arguments after the type name are: ignoreCase false, no binding flags, no
            // binder, the constructor arguments, no culture and no activation attributes.
            var key = (INuDogKey)keyDomain.CreateInstanceAndUnwrap(typeof(MemoryDogKey).Assembly.FullName, typeof(MemoryDogKey).FullName,
                false, 0, null, new object[] { Encoding.ASCII.GetBytes("1234") }, null, null);

            Console.WriteLine("proxy:        " + System.Runtime.Remoting.RemotingServices.IsTransparentProxy(key));
            Console.WriteLine("wrong pin:    " + key.fx_DetectKey(Encoding.ASCII.GetBytes("0000")));
            Console.WriteLine("right pin:    " + key.fx_DetectKey(Encoding.ASCII.GetBytes("1234")));
            // "hello dongle" is 12 UTF-8 bytes. It is written at 16, the same offset read back
            // below into a 12-byte buffer.
            Console.WriteLine("written:      " + key.fx_KeyWrite(Encoding.UTF8.GetBytes("hello dongle"), 16));
            byte[] buffer = new byte[12];
            // buffer is passed by ref, so the key can hand back a filled array across the domain
            // boundary.
            Console.WriteLine("read:         " + key.fx_KeyRead(ref buffer, 16));
            Console.WriteLine("buffer back:  " + Encoding.UTF8.GetString(buffer));
            key.fx_SetString(Encoding.ASCII.GetBytes("VS-1"), Encoding.ASCII.GetBytes("PS-1"));
            // Both start null and are filled through ref by fx_GetString.
            byte[] vs = null, ps = null;
            key.fx_GetString(ref vs, ref ps);
            Console.WriteLine("strings back: " + Encoding.ASCII.GetString(vs) + " " + Encoding.ASCII.GetString(ps));
            key.fx_CloseKey();
            AppDomain.Unload(keyDomain);
        }
    }
}
