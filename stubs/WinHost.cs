// Stand-in helper: the folder that holds the stand-in Windows' state,
// $WINHOST (default: winhost under the temp folder). Compiled in only when not building on Windows.
using System;
using System.IO;

namespace RDPGuard.Stubs
{
    static class WinHost
    {
        public static string File(string name)
        {
            var root = Environment.GetEnvironmentVariable("WINHOST");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "winhost");
            var file = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }
    }
}
