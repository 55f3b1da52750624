// Stands in for AE.Net.Mail.Flags from the unserved AE.Net.Mail library.
using System;

namespace AE.Net.Mail
{
    [Flags]
    public enum Flags
    {
        None = 0,
        Seen = 1,
    }
}
