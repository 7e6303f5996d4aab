/*
 * A serializable menu entry for the client, built from a MainMenuItem or filled in directly. The
 * identifier fields are turned into strings, and Children allows a nested menu tree.
 */
namespace FendaVia.Influx.WebApi;

using System.Runtime.Serialization;
using FendaVia.Influx.Client;

public class ClientMainMenuItem
{
    public ClientMainMenuItem()
    {
    }

    /// <summary>
    /// Copies ten fields from the source item. Id and ViewId pass through ToString. Permissions,
    /// RestrictedToProfil and Children are not set here and stay null. Roles and LocalizableTitle
    /// are array references, so they are shared with the source item rather than copied.
    /// </summary>
    public ClientMainMenuItem(MainMenuItem menu)
    {
        this.Id = menu.Id.ToString();
        this.Title = menu.Title;
        this.LocalizableTitle = menu.LocalizableTitle;
        this.Description = menu.Description;
        this.Order = menu.Order;
        this.IconName = menu.IconName;
        this.Roles = menu.Roles;
        this.ViewId = menu.ViewId.ToString();
        this.RouterLink = menu.RouterLink;
        this.ExternalUrl = menu.ExternalUrl;
    }

    [DataMember]
    public string Id { get; set; }

    [DataMember]
    public string Title { get; set; }

    [DataMember]
    public LocalizableTextItem[] LocalizableTitle { get; set; }

    [DataMember]
    public string Description { get; set; }

    [DataMember]
    public int Order { get; set; }

    [DataMember]
    public string IconName { get; set; }

    [DataMember]
    public string[] Roles { get; set; }

    [DataMember]
    public string[] Permissions { get; set; }

    [DataMember]
    public string ViewId { get; set; }

    [DataMember]
    public string RouterLink { get; set; }

    [DataMember]
    public string ExternalUrl { get; set; }

    [DataMember]
    public string[] RestrictedToProfil { get; set; }

    [DataMember]
    public ClientMainMenuItem[] Children { get; set; }
}
