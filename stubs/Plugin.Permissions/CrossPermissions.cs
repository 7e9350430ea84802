// Stand-in for Plugin.Permissions: the user of this device grants every permission except those
// named in ANDROID_DENIED_PERMISSIONS (a comma list of Permission names).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Unknown, Camera, Location, LocationAlways, LocationWhenInUse, Photos, Storage }

    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }
}

namespace Plugin.Permissions
{
    public abstract class BasePermission
    {
        protected BasePermission(Permission permission) { Permission = permission; }
        public Permission Permission { get; }
    }

    public class LocationWhenInUsePermission : BasePermission
    {
        public LocationWhenInUsePermission() : base(Permission.LocationWhenInUse) { }
    }

    public class CrossPermissions
    {
        public static CrossPermissions Current { get; } = new CrossPermissions();

        static PermissionStatus StatusOf(Permission permission) =>
            (Environment.GetEnvironmentVariable("ANDROID_DENIED_PERMISSIONS") ?? "").Split(',').Select(p => p.Trim())
                .Contains(permission.ToString()) ? PermissionStatus.Denied : PermissionStatus.Granted;

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) => Task.FromResult(StatusOf(permission));

        /// <summary>
        /// No request dialog appears: a request gives just what a check gives, so a denied
        /// permission stays denied however often it is asked, and Disabled, Restricted and Unknown
        /// never come back.
        /// </summary>
        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions) =>
            Task.FromResult(permissions.ToDictionary(p => p, StatusOf));

        public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new() => Task.FromResult(StatusOf(new T().Permission));

        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new() => Task.FromResult(StatusOf(new T().Permission));
    }
}
