using System.Drawing;
using System.Resources;

namespace CrmToOnlineExecutable.Properties
{
    /// <summary>
    /// The program's resources (Resources.resx): the configuration template and the two flags.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager ResourceManager = new ResourceManager("CrmToOnlineExecutable.Properties.Resources", typeof(Resources).Assembly);

        internal static string StartConfig => ResourceManager.GetString("StartConfig");

        internal static Bitmap englisch => (Bitmap)ResourceManager.GetObject("englisch");

        internal static Bitmap deutsch => (Bitmap)ResourceManager.GetObject("deutsch");
    }
}
