/*
 * Reads the type name a COM object reports about itself through its IDispatch type information. It
 * returns an empty string whenever the object is null, is not a COM object, lacks IDispatch, or
 * any step throws.
 */
using System.Runtime.InteropServices;

namespace CyneRex.VsExt.VsTools
{
    /// <summary>
    /// Interop to COM
    /// </summary>
    public class ComHelper
    {
        /// <summary>
        /// Typename for COM object
        /// </summary>
        /// <param name="comObj"></param>
        /// <returns></returns>
        public static string GetTypeName(object comObj)
        {
            if (comObj == null)
            {
                return string.Empty;
            }

            // Can because of this: when working with a COM object, there were COMExceptions
            // https://stackoverflow.com/questions/2050395/difference-between-marshal-isbuiltinantype-and-marshal-iscomobject
            if (!Marshal.IsComObject(comObj))
            {
                return string.Empty;
            }

            var dispatch = comObj as IDispatch;
            if (dispatch == null)
            {
                return string.Empty;
            }

            System.Runtime.InteropServices.ComTypes.ITypeInfo type = null;

            try
            {

                try
                {
                    // Index 0 and locale 0 ask for the object's own type information; if this
                    // throws, no name can be obtained, so empty is returned.
                    dispatch.GetTypeInfo(0, 0, out type);
                }
                catch
                {
                    return string.Empty;
                }

                var name = "";
                var helpContext = -1;
                string strDocString;

                try
                {

                    string strHelpFile;
                    // Member ID -1 asks for documentation of the type itself rather than one of
                    // its members, so the name out value is the type name; the doc string, help
                    // context and help file are discarded.
                    type.GetDocumentation(
                        -1,  // member ID
                        out name,
                        out strDocString,
                        out helpContext,
                        out strHelpFile);
                }
                catch
                {
                    return string.Empty;
                }

                

                return name;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                // Runs on every exit path, including the early returns inside the try, so type
                // info obtained above is always released.
                if (type != null)
                {
                    Marshal.ReleaseComObject(type);
                }
            }

        }

    }
}
