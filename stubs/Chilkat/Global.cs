// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Global, the library's licence check.
// UnlockBundle refuses every unlock code, as the library does without a purchased key; only a
// test of this project may switch the stand-in to accept, through the internal AcceptUnlock.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("FacileWebApiService.Tests")]

namespace Chilkat
{
    public class Global
    {
        /// <summary>
        /// Test-only switch: while false (the default) every unlock is refused.
        /// </summary>
        internal static bool AcceptUnlock { get; set; }

        public string LastErrorText { get; private set; } = "";

        public bool UnlockBundle(string unlockCode)
        {
            if (AcceptUnlock)
            {
                LastErrorText = "";
                return true;
            }
            LastErrorText = "UnlockBundle: the unlock code is not valid.";
            return false;
        }
    }
}
