using System.Collections.Generic;
using System.Linq;
using Velocity.Models;

namespace Velocity.Providers;

/// <summary>
/// The catalogue of storage endpoint transports the app knows how to describe. Each entry owns
/// its config schema as data rather than code — FTP and SFTP fields are nothing alike, and the
/// Azure form reshapes depending on how you authenticate — so the settings generator reads
/// <see cref="EndpointProvider.Fields"/> from here instead of carrying one hardcoded layout per
/// provider.
///
/// Declaration only. Nothing in this class opens a socket or touches disk, so listing a provider
/// here does not mean Velocity can back up to it.
/// </summary>
public static class EndpointRegistry
{
    /// <summary>
    /// Order here is the order readers see. Ids must stay unique, because ById returns only the
    /// first entry with a matching Id.
    /// </summary>
    public static readonly List<EndpointProvider> All = new()
    {
        GoogleDrive(), Ftp(), Sftp(), OneDrive(), Dropbox(), AzureBlob()
    };

    /// <summary>
    /// Exact, case-sensitive comparison on Id. Returns null when no entry matches.
    /// </summary>
    public static EndpointProvider? ById(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Field keys are unique only within one provider; "folder", "host" and "pass" recur across
    /// entries. The list holds the OAuth fields and the service-account field together, since the
    /// AUTH choice adds or removes nothing here.
    /// </summary>
    private static EndpointProvider GoogleDrive() => new()
    {
        Id = "gdrive", Name = "Google Drive", Group = EndpointGroup.Cloud, Glyph = "G",
        Fields =
        {
            new FieldDef { Key = "authmode", Label = "AUTH", Type = FieldType.Choice,
                Options = ["OAuth (sign in)", "Service account JSON"], Default = "OAuth (sign in)" },
            new FieldDef { Key = "clientid", Label = "CLIENT ID", Type = FieldType.Text, Half = true },
            new FieldDef { Key = "clientsecret", Label = "CLIENT SECRET", Type = FieldType.Password, Half = true },
            new FieldDef { Key = "sajson", Label = "SERVICE ACCOUNT JSON", Type = FieldType.Folder,
                Placeholder = @"C:\keys\sa.json" },
            new FieldDef { Key = "folder", Label = "TARGET FOLDER", Type = FieldType.Text, Placeholder = "My Drive / Backups / ValtaBex" },
            new FieldDef { Key = "shared", Label = "Use Shared Drive", Type = FieldType.Bool },
        },
    };

    /// <summary>
    /// Defaults are strings even for Number and Bool fields ("21", "true"). A Choice default
    /// repeats one of its option texts exactly.
    /// </summary>
    private static EndpointProvider Ftp() => new()
    {
        Id = "ftp", Name = "FTP", Group = EndpointGroup.Network, Glyph = "F",
        Fields =
        {
            new FieldDef { Key = "host", Label = "HOST", Type = FieldType.Text, Half = true, Placeholder = "ftp.server.com" },
            new FieldDef { Key = "port", Label = "PORT", Type = FieldType.Number, Half = true, Default = "21" },
            new FieldDef { Key = "user", Label = "USERNAME", Type = FieldType.Text, Half = true },
            new FieldDef { Key = "pass", Label = "PASSWORD", Type = FieldType.Password, Half = true },
            new FieldDef { Key = "tls", Label = "TLS", Type = FieldType.Choice, Half = true,
                Options = ["None", "Explicit (FTPS)", "Implicit (FTPS)"], Default = "None" },
            new FieldDef { Key = "passive", Label = "Passive mode (PASV)", Type = FieldType.Bool, Default = "true" },
            new FieldDef { Key = "path", Label = "REMOTE PATH", Type = FieldType.Text, Placeholder = "/backups" },
        },
    };

    /// <summary>
    /// The fingerprint placeholder is hint text only; nothing in this class acts on a blank value.
    /// Password and key fields are both listed whichever AUTH METHOD is chosen.
    /// </summary>
    private static EndpointProvider Sftp() => new()
    {
        Id = "sftp", Name = "SFTP (SSH)", Group = EndpointGroup.Network, Glyph = "S",
        Fields =
        {
            new FieldDef { Key = "host", Label = "HOST", Type = FieldType.Text, Half = true, Placeholder = "sftp.server.com" },
            new FieldDef { Key = "port", Label = "PORT", Type = FieldType.Number, Half = true, Default = "22" },
            new FieldDef { Key = "user", Label = "USERNAME", Type = FieldType.Text, Half = true },
            new FieldDef { Key = "auth", Label = "AUTH METHOD", Type = FieldType.Choice, Half = true,
                Options = ["Password", "Private key"], Default = "Password" },
            new FieldDef { Key = "pass", Label = "PASSWORD", Type = FieldType.Password, Half = true },
            new FieldDef { Key = "keyfile", Label = "PRIVATE KEY FILE", Type = FieldType.Folder, Half = true,
                Placeholder = @"C:\keys\id_rsa" },
            new FieldDef { Key = "passphrase", Label = "KEY PASSPHRASE", Type = FieldType.Password, Half = true },
            new FieldDef { Key = "fingerprint", Label = "HOST KEY FINGERPRINT", Type = FieldType.Text, Half = true, Placeholder = "auto-accept if blank" },
            new FieldDef { Key = "path", Label = "REMOTE PATH", Type = FieldType.Text, Placeholder = "/srv/backups" },
        },
    };

    /// <summary>
    /// The default account type is the Business option. The tenant "common" is a Placeholder, not a
    /// Default, so it is never a stored value.
    /// </summary>
    private static EndpointProvider OneDrive() => new()
    {
        Id = "onedrive", Name = "OneDrive", Group = EndpointGroup.Cloud, Glyph = "O",
        Fields =
        {
            new FieldDef { Key = "kind", Label = "ACCOUNT TYPE", Type = FieldType.Choice,
                Options = ["Personal", "Business (SharePoint)"], Default = "Business (SharePoint)" },
            new FieldDef { Key = "clientid", Label = "CLIENT ID", Type = FieldType.Text, Half = true },
            new FieldDef { Key = "clientsecret", Label = "CLIENT SECRET", Type = FieldType.Password, Half = true },
            new FieldDef { Key = "tenant", Label = "TENANT ID", Type = FieldType.Text, Half = true, Placeholder = "common" },
            new FieldDef { Key = "folder", Label = "TARGET FOLDER", Type = FieldType.Text, Half = true, Placeholder = "/Backups/ValtaBex" },
        },
    };

    /// <summary>
    /// The smallest schema: a single secret plus a target folder.
    /// </summary>
    private static EndpointProvider Dropbox() => new()
    {
        Id = "dropbox", Name = "Dropbox", Group = EndpointGroup.Cloud, Glyph = "D",
        Fields =
        {
            new FieldDef { Key = "token", Label = "ACCESS TOKEN", Type = FieldType.Password },
            new FieldDef { Key = "folder", Label = "TARGET FOLDER", Type = FieldType.Text, Placeholder = "/Backups/ValtaBex" },
        },
    };

    /// <summary>
    /// One secret field serves all three auth modes, and its label names each accepted form. Tier
    /// defaults to Cool.
    /// </summary>
    private static EndpointProvider AzureBlob() => new()
    {
        Id = "azure", Name = "Azure Blob Storage", Group = EndpointGroup.Cloud, Glyph = "A",
        Fields =
        {
            new FieldDef { Key = "account", Label = "STORAGE ACCOUNT", Type = FieldType.Text, Half = true },
            new FieldDef { Key = "container", Label = "CONTAINER", Type = FieldType.Text, Half = true },
            new FieldDef { Key = "authmode", Label = "AUTH", Type = FieldType.Choice,
                Options = ["Account key", "SAS token", "Connection string"], Default = "Account key" },
            new FieldDef { Key = "secret", Label = "KEY / SAS / CONNECTION STRING", Type = FieldType.Password },
            new FieldDef { Key = "prefix", Label = "BLOB PREFIX", Type = FieldType.Text, Placeholder = "valtabex/" },
            new FieldDef { Key = "tier", Label = "ACCESS TIER", Type = FieldType.Choice, Half = true,
                Options = ["Hot", "Cool", "Archive"], Default = "Cool" },
        },
    };
}
