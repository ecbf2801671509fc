/*
 * Declares an empty class exposed to COM, with no state or behavior.
 */
using System.Runtime.InteropServices;

namespace VelsaLia.UI {
    [ComVisible(true)]
    public class ManageContext {
        /// <summary>
        /// COM activation needs a public parameterless constructor.
        /// </summary>
        public ManageContext() {
            
        }
    }
}
