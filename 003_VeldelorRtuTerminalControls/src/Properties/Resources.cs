namespace Veldelor.RtuTerminal.Controls.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The images of the menus and tool bars, read from the embedded Resources.resx.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// The resource manager, made at first use.
        /// </summary>
        private static ResourceManager mResourceManager;

        /// <summary>
        /// Gets the resource manager of the embedded resources.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (mResourceManager == null)
                {
                    mResourceManager = new ResourceManager(
                        "Veldelor.RtuTerminal.Controls.Properties.Resources", typeof(Resources).Assembly);
                }

                return mResourceManager;
            }
        }

        /// <summary>
        /// Gets the save_as image.
        /// </summary>
        internal static Bitmap save_as
        {
            get { return (Bitmap)ResourceManager.GetObject("save_as"); }
        }

        /// <summary>
        /// Gets the cabinet_open image.
        /// </summary>
        internal static Bitmap cabinet_open
        {
            get { return (Bitmap)ResourceManager.GetObject("cabinet_open"); }
        }

        /// <summary>
        /// Gets the exit image.
        /// </summary>
        internal static Bitmap exit
        {
            get { return (Bitmap)ResourceManager.GetObject("exit"); }
        }

        /// <summary>
        /// Gets the copy image.
        /// </summary>
        internal static Bitmap copy
        {
            get { return (Bitmap)ResourceManager.GetObject("copy"); }
        }

        /// <summary>
        /// Gets the paste image.
        /// </summary>
        internal static Bitmap paste
        {
            get { return (Bitmap)ResourceManager.GetObject("paste"); }
        }

        /// <summary>
        /// Gets the preferences_edit image.
        /// </summary>
        internal static Bitmap preferences_edit
        {
            get { return (Bitmap)ResourceManager.GetObject("preferences_edit"); }
        }

        /// <summary>
        /// Gets the gear_preferences image.
        /// </summary>
        internal static Bitmap gear_preferences
        {
            get { return (Bitmap)ResourceManager.GetObject("gear_preferences"); }
        }

        /// <summary>
        /// Gets the flash_red image.
        /// </summary>
        internal static Bitmap flash_red
        {
            get { return (Bitmap)ResourceManager.GetObject("flash_red"); }
        }

        /// <summary>
        /// Gets the gear_edit image.
        /// </summary>
        internal static Bitmap gear_edit
        {
            get { return (Bitmap)ResourceManager.GetObject("gear_edit"); }
        }

        /// <summary>
        /// Gets the registry_edit image.
        /// </summary>
        internal static Bitmap registry_edit
        {
            get { return (Bitmap)ResourceManager.GetObject("registry_edit"); }
        }

        /// <summary>
        /// Gets the help image.
        /// </summary>
        internal static Bitmap help
        {
            get { return (Bitmap)ResourceManager.GetObject("help"); }
        }

        /// <summary>
        /// Gets the client_network image.
        /// </summary>
        internal static Bitmap client_network
        {
            get { return (Bitmap)ResourceManager.GetObject("client_network"); }
        }

        /// <summary>
        /// Gets the cpu_view image.
        /// </summary>
        internal static Bitmap cpu_view
        {
            get { return (Bitmap)ResourceManager.GetObject("cpu_view"); }
        }

        /// <summary>
        /// Gets the data_down image.
        /// </summary>
        internal static Bitmap data_down
        {
            get { return (Bitmap)ResourceManager.GetObject("data_down"); }
        }

        /// <summary>
        /// Gets the blackboard image.
        /// </summary>
        internal static Bitmap blackboard
        {
            get { return (Bitmap)ResourceManager.GetObject("blackboard"); }
        }
    }
}
