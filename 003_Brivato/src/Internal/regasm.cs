using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Brivato.Internal
{
    internal static class regasm
    {
        public static void onregister(System.Type T)
        {
            System.Console.WriteLine("ComRegisterFunction({0})", T.FullName);

            // The GUID is stored without braces and the format string adds them back, giving
            // CLSID\{guid}\InprocServer32\<assembly version>.
            var guid = T.GetAttribute<GuidAttribute>().Value.Trim(new[] { '{', '}' }) ;
            var progid = new RegistrationServices().GetProgIdForType(T);
            var ver = T.Assembly.GetName().Version;

            string regkey = "CLSID\\{{{0}}}\\InprocServer32\\{1}".FormatWith(guid, ver);
            System.Console.WriteLine("registering {0} ({1}, {2}bit)", progid, guid, System.IntPtr.Size * 8);

            // The key exists only if standard registration already created it; when it is missing,
            // nothing is written.
            using (RegistryKey rkey = Registry.ClassesRoot.OpenSubKey(regkey, writable: true))
            {
                if (rkey != null)
                    rkey.SetValue("SupportedRuntimeVersions", "v4.0;v2.0.50727");
            }
        }

        public static void onunregister(System.Type T)
        {
            var guid = T.GetAttribute<GuidAttribute>().Value.Trim(new[] {'{', '}'});
            var progid = new RegistrationServices().GetProgIdForType(T);
            var ver = T.Assembly.GetName().Version;

            string regkey = "CLSID\\{{{0}}}\\InprocServer32\\{1}".FormatWith(guid, ver);
            System.Console.WriteLine("unregistering {0} ({1})", progid, guid);

            // The value is deleted only under the key for the current assembly version.
            using (RegistryKey rkey = Registry.ClassesRoot.OpenSubKey(regkey, writable: true))
            {
                if (rkey != null)
                    rkey.DeleteValue("SupportedRuntimeVersions");
            }
        }
    }
}
