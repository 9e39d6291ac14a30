/*
 * Gives static access to the assembly's embedded resources under the base name
 * etray_smartdevice.Properties.Resources, together with a settable culture. The ResourceManager
 * property creates its manager on first read and returns that same object afterwards.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;


namespace etray_smartdevice.Properties
{
    class Resources
    {
        private static System.Resources.ResourceManager _resMgr = null;
        private static global::System.Globalization.CultureInfo _resCulture;


        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (_resMgr == null)
                {
                    // The base name must match the embedded resource name, or lookups made through
                    // this manager will find nothing.
                    _resMgr = new global::System.Resources.ResourceManager("etray_smartdevice.Properties.Resources", typeof(etray_smartdevice.Properties.Resources).Assembly);
                }
                return _resMgr;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                // Culture only stores the value. Nothing in this class reads it.
                return _resCulture;
            }
            set
            {
                _resCulture = value;
            }
        }
    }
}
