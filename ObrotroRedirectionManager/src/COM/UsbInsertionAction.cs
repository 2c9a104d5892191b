/*
 * Names three USB insertion choices, valued 0, 1 and 2 for COM callers.
 */
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.COM
{
    [ComVisible(true)]
    [Guid("652a4ede-6bf5-470f-9311-ec2f4ed6552d")]
    public enum UsbInsertionAction
    {
        Ignore,
        Always,
        Ask
    }
}
