// Stand-in for the outside COM comms engine (CTCOMMSSERVERLib interop): its window signalling.
// user32's PostMessage is not there under Mono; Windows Forms' own XplatUI.PostMessage delivers
// the message to the window's WndProc on its pump thread.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CTCOMMSSERVERLib
{
    internal static class WindowMessage
    {
        private static readonly MethodInfo XplatPost =
            typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI")
                ?.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "PostMessage" && m.GetParameters().Length == 4
                                     && m.GetParameters()[1].ParameterType.IsEnum);

        public static void Post(int windowHandle, int message, int wParam)
        {
            if (XplatPost == null)
                throw new PlatformNotSupportedException("No window message posting on this platform");
            Type msgType = XplatPost.GetParameters()[1].ParameterType;
            XplatPost.Invoke(null, new object[]
            {
                new IntPtr(windowHandle), Enum.ToObject(msgType, message), new IntPtr(wParam), IntPtr.Zero
            });
        }
    }
}
