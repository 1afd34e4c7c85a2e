using System.Text.Json;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace TokenVault.Helpers;

/// <summary>
/// A message box to show on the next page, kept in TempData as JSON.
/// </summary>
public class TempMessageBoxData
{
    public const string TempDataKey = "MessageBoxData";

    public string Message { get; set; } = "";

    public string Description { get; set; } = "";
}

public static class TempDataExtensions
{
    /// <summary>
    /// Reading removes the entry, so the message box shows once.
    /// </summary>
    public static TempMessageBoxData? GetMessageBoxData(this ITempDataDictionary tempData) =>
        tempData[TempMessageBoxData.TempDataKey] is string json ? JsonSerializer.Deserialize<TempMessageBoxData>(json) : null;
}
