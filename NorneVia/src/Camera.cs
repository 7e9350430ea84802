/*
 * Takes a photo by passing the options to a platform implementation that is found by reflection on
 * first use and then cached in _platform. TakePhoto substitutes default options when given null
 * before delegating.
 */
namespace NorneVia{

    using System;

    using System.Reflection;
    using System.Threading.Tasks;

    public static class Camera
       {
        #region Fields

        private static ICameraPlatform _platform;

        #endregion

        // Methods
        public static async Task<Photo> TakePhoto(CameraOptions options = null)
        {
            if (options == null)
            {
                options = new CameraOptions();
            }

            return await Platform.TakePhoto(options);
        }

        #region Properties

        private static ICameraPlatform Platform
        {
            get
            {
                if (_platform == null)
                {
                    // Attempt to lazy load the Platform project
                    var assemblyName = new AssemblyName(typeof(ICameraPlatform).GetTypeInfo().Assembly.FullName) { Name = "NorneVia.Platform" };
                    // Keeps this assembly's version, culture and key but swaps the simple name.
                    // GetType with true throws if that type or assembly cannot be found.
                    _platform = (ICameraPlatform)Activator.CreateInstance(Type.GetType("NorneVia.Platform.Platform, " + assemblyName.FullName, true));
                }

                return _platform;
            }
        }

        #endregion

    }
}
