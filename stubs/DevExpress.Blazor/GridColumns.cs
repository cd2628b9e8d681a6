// Stands in for DevExpress Blazor (no package registry serves it).
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace DevExpress.Blazor;

/// <summary>A grid column: renders nothing itself, registers with the enclosing <see cref="DxGrid"/>.</summary>
public abstract class GridColumnBase : ComponentBase, IDisposable
{
    [CascadingParameter] internal DxGrid? Grid { get; set; }

    /// <summary>A CSS width; a bare number means pixels.</summary>
    [Parameter] public string? Width { get; set; }
    [Parameter] public RenderFragment<GridCellDisplayTemplateContext>? CellDisplayTemplate { get; set; }

    internal string? WidthStyle =>
        string.IsNullOrEmpty(Width) ? null : "width:" + (Width.All(char.IsDigit) ? Width + "px" : Width);

    protected override void OnInitialized() => Grid?.AddColumn(this);

    public void Dispose() => Grid?.RemoveColumn(this);
}

/// <summary>A column that shows one property (FieldName) of each row.</summary>
public class DxGridDataColumn : GridColumnBase
{
    [Parameter] public string FieldName { get; set; } = "";
    /// <summary>Header text; defaults to FieldName.</summary>
    [Parameter] public string? Caption { get; set; }
    /// <summary>A .NET format string applied to IFormattable values, e.g. "d" or "dd.MM.yy".</summary>
    [Parameter] public string? DisplayFormat { get; set; }

    internal string HeaderText => Caption ?? FieldName;

    /// <summary>The cell value formatted as text ("" for null).</summary>
    internal string FormatValue(object item)
    {
        var value = item.GetType().GetProperty(FieldName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(item);
        if (value == null)
            return "";
        if (!string.IsNullOrEmpty(DisplayFormat) && value is IFormattable)
            return string.Format("{0:" + DisplayFormat + "}", value);
        return value.ToString() ?? "";
    }
}

/// <summary>A column for command buttons, with an optional header template.</summary>
public class DxGridCommandColumn : GridColumnBase
{
    [Parameter] public RenderFragment<GridCommandColumnHeaderTemplateContext>? HeaderTemplate { get; set; }
}
