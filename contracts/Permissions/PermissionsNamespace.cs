namespace Jalrinix.DeviceManagement.Permissions;

// src imports this namespace; the permission names are literals at their [Authorize] attributes.
public static class PermissionsNamespace
{
}
