/*
 * Identifies a role on a resource as a pair of ResourceKey and role id. It has value equality so
 * it can serve as a key, and a text form "resourceKey;roleId" that Parse reads back.
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ResourceRoleKey
{
    public ResourceKey ResourceKey { get; private set; }

    public int RoleId { get; private set; }

    public ResourceRoleKey(ResourceKey resourceKey, int roleId)
    {
        ResourceKey = resourceKey;
        RoleId = roleId;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // A null ResourceKey hashes as 0, so the hash is then just RoleId. unchecked lets the
            // multiply by 397 wrap instead of throwing.
            return ((ResourceKey != null ? ResourceKey.GetHashCode() : 0) * 397) ^ RoleId;
        }
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as ResourceRoleKey);
    }

    // ReSharper disable once InconsistentNaming
    public string Format()
    {
        return $"{ResourceKey.Format()};{RoleId}";
    }

    // ReSharper disable once InconsistentNaming
    public static ResourceRoleKey Parse(string value)
    {
        if (value == null)
            return null;

        var parts = value.SplitLast(";");
        // Item2 becomes the role id, so a non-numeric role part makes int.Parse throw
        // FormatException.
        var resourceKey = ResourceKey.Parse(parts.Item1);
        var roleId = int.Parse(parts.Item2);

        return new ResourceRoleKey(resourceKey, roleId);
    }

    protected bool Equals(ResourceRoleKey other)
    {
        return other != null && Equals(ResourceKey, other.ResourceKey) && RoleId == other.RoleId;
    }
}
