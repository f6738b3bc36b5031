using System;
using System.Drawing;
using System.Reflection;

namespace FendeFen
{
    /// <summary>
    /// The add-in's icon, read once from the embedded resource. Null when the
    /// resource is missing or cannot be read.
    /// </summary>
    public static class FendeFenIcon
    {
        const string ResourceName = "FendeFen.favicon.ico";

        static Icon _icon;
        static bool _tried;

        public static Icon Load()
        {
            // A failed or missing load is also remembered, so the resource is read at most once
            // per process.
            if (_tried) return _icon;
            _tried = true;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly()
                                            .GetManifestResourceStream(ResourceName))
                    if (stream != null) _icon = new Icon(stream);
            }
            catch (Exception)
            {
                _icon = null;   // the window then keeps its default icon
            }
            return _icon;
        }
    }
}
