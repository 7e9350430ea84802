using System.Threading.Tasks;

namespace NorneVia {

    /// <summary>
    /// Created by reflection as NorneVia.Platform.Platform, so it needs a parameterless
    /// constructor.
    /// </summary>
    interface ICameraPlatform
   {
        Task<Photo> TakePhoto(CameraOptions options);
    }
}
