using System;

namespace CALTAVIA.ProtoEx
{
    /// <summary>
    /// Logging calls on any object of the library; errors are written to standard error.
    /// </summary>
    internal static class LogExtensions
    {
        public static void Error(this object self, Exception e)
        {
            Console.Error.WriteLine(self.GetType().Name + ": " + e);
        }
    }
}
