using System.Text.Json.Serialization;

namespace TokenVault.Connectors;

/// <summary>
/// One editable setting: its definition (ID, names, rules, visibility) and its value, with the
/// row it was read from (DbID, DbTimestamp, DbValue) so a save can detect concurrent changes.
/// </summary>
public abstract class SettingField
{
    protected SettingField(string id)
    {
        ID = id;
    }

    /// <summary>
    /// Copies the definition of <paramref name="template"/> and gives the copy its own value.
    /// </summary>
    protected SettingField(SettingField template, string? value)
    {
        ID = template.ID;
        SettingName = template.SettingName;
        DisplayName = template.DisplayName;
        ValidationRules = template.ValidationRules;
        VisibleCSharp = template.VisibleCSharp;
        VisibleJs = template.VisibleJs;
        Description = template.Description;
        InformationTooltip = template.InformationTooltip;
        Placeholder = template.Placeholder;
        Value = value;
    }

    public string ID { get; }

    /// <summary>
    /// Name of the row in the Settings table; null when the field is not stored there.
    /// </summary>
    public string? SettingName { get; set; }

    public string DisplayName { get; set; } = "";

    public virtual string? Value { get; set; }

    public virtual bool ShouldEncryptValue => false;

    public int DbID { get; set; }

    public byte[]? DbTimestamp { get; set; }

    public string? DbValue { get; set; }

    public FieldValidationRule[]? ValidationRules { get; set; }

    /// <summary>
    /// Takes the values of all fields by ID; false hides the field (and skips its validation).
    /// </summary>
    [JsonIgnore]
    public Func<Dictionary<string, string>, bool>? VisibleCSharp { get; set; }

    public string? VisibleJs { get; set; }

    public string? Description { get; set; }

    public string? InformationTooltip { get; set; }

    public string? Placeholder { get; set; }

    /// <summary>
    /// True when the value differs from the stored one; null and empty count as the same.
    /// </summary>
    public bool HasBeenModified() => (Value ?? "") != (DbValue ?? "");
}

public class TextField : SettingField
{
    public TextField(string id) : base(id) { }

    public TextField(SettingField template, string? value) : base(template, value) { }
}

public class PasswordField : SettingField
{
    public PasswordField(string id) : base(id) { }

    public PasswordField(SettingField template, string? value) : base(template, value) { }

    public override bool ShouldEncryptValue => true;
}

/// <summary>
/// A choice of one item; the value is the selected item's ID.
/// </summary>
public class ListField : SettingField
{
    private int selectedIndex = -1;
    private string? value;

    public ListField(string id) : base(id) { }

    public ListField(SettingField template, string? value) : base(template, null)
    {
        Items = (template as ListField)?.Items ?? [];
        this.value = value;
    }

    public ListItem[] Items { get; set; } = [];

    /// <summary>
    /// May be set before Items; -1 when the value names no item.
    /// </summary>
    public int SelectedIndex
    {
        get => value == null ? selectedIndex : Array.FindIndex(Items, i => i.ID == value);
        set
        {
            selectedIndex = value;
            this.value = null;
        }
    }

    public override string? Value
    {
        get => value ?? (selectedIndex >= 0 && selectedIndex < Items.Length ? Items[selectedIndex].ID : null);
        set => this.value = value;
    }
}

/// <summary>
/// A choice of any number of items; the value is the selected IDs joined by commas.
/// </summary>
public class MultiListField : SettingField
{
    public MultiListField(string id) : base(id) { }

    public ListItem[] Items { get; set; } = [];

    public IEnumerable<ListItem> SelectedItems
    {
        get
        {
            var ids = (Value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return Items.Where(i => ids.Contains(i.ID, StringComparer.OrdinalIgnoreCase));
        }
    }
}

/// <summary>
/// A list the user types; the value is the entries joined by commas.
/// </summary>
public class EditableListField : SettingField
{
    public EditableListField(string id) : base(id) { }
}

public class ListItem
{
    public ListItem(string id, string text, string? description)
    {
        ID = id;
        Text = text;
        Description = description;
    }

    public string ID { get; }

    public string Text { get; }

    public string? Description { get; }
}

/// <summary>
/// Fields shown together on a settings page.
/// </summary>
public class SettingFieldGroup
{
    public SettingField[] Fields { get; init; } = [];
}
