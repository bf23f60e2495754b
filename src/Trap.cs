using System.Diagnostics;

namespace TrebuchetCore
{
    /// <summary>
    /// Marks rarely taken paths: there it breaks into an attached debugger, and otherwise does nothing.
    /// </summary>
    internal static class Trap
    {
        /// <summary>
        /// Break into the debugger, if one is attached.
        /// </summary>
        public static void trap()
        {
            trap(true);
        }

        /// <summary>
        /// Break into the debugger when the condition holds and one is attached.
        /// </summary>
        public static void trap(bool condition)
        {
            if (condition && Debugger.IsAttached)
                Debugger.Break();
        }
    }
}
