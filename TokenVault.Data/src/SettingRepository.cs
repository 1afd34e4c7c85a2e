using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TokenVault.Connectors;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data;

/// <summary>
/// To secure the communication between the web service and the separate Windows 
/// service or to simply share common information between them, the web client can insert
/// arbitrary server-side settings to the database. The 
/// Windows client is supposed to read those settings and change its internal state accordingly.
/// This class responds to setting database operations. 
/// </summary>
public class SettingRepository : ISettingRepository
{
    public SettingRepository(DB db) => this.db = db;

    IEnumerable<(int, string)> ISettingRepository.GetAuthProviderIDs() =>
        db.SettingEntities.Where(s => s.Name == "AuthProviderID" && s.PluginID != null).AsEnumerable().
            Select(s => (s.PluginID.Value, s.Value));

    bool ISettingRepository.IsAuthProviderAvailableFor(int connectorID, string userName)
    {
        // Only the first AvailableFor setting for the connector is read.
        var availableForNamesConcatenated = db.SettingEntities.FirstOrDefault(s => s.PluginID == connectorID && s.Name == "AvailableFor")?.Value;
        // A missing or empty AvailableFor value makes the provider available to everyone;
        // otherwise names are comma separated, trimmed and compared ignoring case, e.g. "alice,
        // Bob" matches "bob".
        return string.IsNullOrEmpty(availableForNamesConcatenated) || availableForNamesConcatenated.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).
            Any(u => string.Equals(u.Trim(), userName, StringComparison.OrdinalIgnoreCase));
    }

    public FieldType Get<FieldType>(int? pluginID, FieldType field)
        where FieldType : SettingField
    {
        if (field.SettingName == null)
            throw new InvalidOperationException($"Setting name must be defined for field '{field.ID}'.");
        var setting = db.SettingEntities.AsNoTracking().FirstOrDefault(s => s.PluginID == pluginID && s.Name == field.SettingName);
        // DbID 0 tells Set that no row exists and it must add rather than update.
        field.DbID = setting?.Id ?? 0;
        field.DbTimestamp = setting?.Timestamp;
        field.DbValue = setting?.Value;
        // The field keeps its own Value when no setting is stored, so that value acts as a
        // default.
        if (field.DbValue != null)
            field.Value = field.DbValue;
        return field;
    }

    string ISettingRepository.GetValue(int? pluginID, string settingName) => db.SettingEntities.AsNoTracking().
        FirstOrDefault(s => s.PluginID == pluginID && s.Name == settingName)?.Value;

    public void Set(int? pluginID, SettingField field)
    {
        if (field.SettingName == null)
            throw new InvalidOperationException($"Setting name must be defined for field '{field.ID}'.");
        // The timestamp read by Get is sent back, so an update fails if the row changed since it
        // was read.
        var setting = new Setting()
        {
            Id = field.DbID,
            Name = field.SettingName,
            PluginID = pluginID,
            Timestamp = field.DbTimestamp,
            Value = field.Value
        };
        // Changes are only staged; nothing is written until SaveChanges is called.
        if (field.DbID == 0)
            db.SettingEntities.Add(setting);
        else db.SettingEntities.Update(setting);
    }

    public void SaveChanges() => db.SaveChanges();

    readonly DB db;
}
