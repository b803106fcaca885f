using System;
using System.Runtime.InteropServices;

namespace LoginToCalmeRel.Utils
{
    internal static class ComRelease
    {
        /// <summary>
        /// Drops one reference to a COM object. Null and objects that are not COM objects are
        /// ignored, and it never throws: releasing is best-effort.
        /// </summary>
        internal static void Release(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                    Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                Logger.LogDebug("ComRelease: could not release a COM object: " + ex.Message);
            }
        }
    }
}
