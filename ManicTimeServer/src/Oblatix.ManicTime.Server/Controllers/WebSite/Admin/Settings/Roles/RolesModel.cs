
/*
 * Carries role data as plain settable properties: all roles, and one role's name with user lists.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;

public class RolesModel
{
    public RoleModel[] RoleWithUsers { get; set; }
}

public class SaveRoleGetModel
{
    public string Name { get; set; }
    public string[] AllUsers { get; set; }
    public string[] Users { get; set; }
}
