// Stands in for DevExpress Blazor (no package registry serves it).
using System.Collections;
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace DevExpress.Blazor;

/// <summary>
/// A Bootstrap table over Data, with columns given in Columns, a filter row, paging, detail rows,
/// an edit form and a delete confirmation.
/// </summary>
public partial class DxGrid
{
    private static readonly MethodInfo CloneMethod =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private const string DetailKey = "detail";

    private readonly List<GridColumnBase> columns = new();
    private readonly Dictionary<DxGridDataColumn, string> filters = new();
    private readonly HashSet<object> expanded = new(ReferenceEqualityComparer.Instance);
    private IEnumerable? lastData;
    private int pageIndex;
    private object? editModel;
    private object? editItem;
    private object? deleteItem;

    /// <summary>The rows; columns read their properties by FieldName.</summary>
    [Parameter] public IEnumerable? Data { get; set; }
    [Parameter] public RenderFragment? Columns { get; set; }
    [Parameter] public bool ShowFilterRow { get; set; }
    /// <summary>Rows per page; 0 shows all rows.</summary>
    [Parameter] public int PageSize { get; set; }
    [Parameter] public RenderFragment<GridDetailRowTemplateContext>? DetailRowTemplate { get; set; }
    /// <summary>Keeps at most one detail row open.</summary>
    [Parameter] public bool AutoCollapseDetailRow { get; set; }
    [Parameter] public RenderFragment<GridEditFormTemplateContext>? EditFormTemplate { get; set; }
    [Parameter] public EventCallback<GridEditModelSavingEventArgs> EditModelSaving { get; set; }
    [Parameter] public EventCallback<GridDataItemDeletingEventArgs> DataItemDeleting { get; set; }
    [Parameter] public string? CssClass { get; set; }

    /// <summary>Opens the edit form over a new instance of the row type.</summary>
    public Task StartEditNewRowAsync()
    {
        var type = RowType() ?? throw new InvalidOperationException("The grid's row type is unknown.");
        editModel = Activator.CreateInstance(type);
        editItem = null;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>Opens the edit form over a shallow copy of the given row.</summary>
    public Task StartEditDataItemAsync(object dataItem)
    {
        ArgumentNullException.ThrowIfNull(dataItem);
        editModel = CloneMethod.Invoke(dataItem, null);
        editItem = dataItem;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>Asks for confirmation; Yes raises DataItemDeleting.</summary>
    public void ShowDataItemDeleteConfirmation(object dataItem)
    {
        deleteItem = dataItem;
        _ = InvokeAsync(StateHasChanged);
    }

    internal void AddColumn(GridColumnBase column)
    {
        columns.Add(column);
        StateHasChanged();
    }

    internal void RemoveColumn(GridColumnBase column)
    {
        columns.Remove(column);
        if (column is DxGridDataColumn dataColumn)
            filters.Remove(dataColumn);
    }

    protected override void OnParametersSet()
    {
        if (ReferenceEquals(Data, lastData))
            return;
        // A new list: drop open detail rows and a pending deletion whose rows are gone.
        lastData = Data;
        var current = new HashSet<object>(Data?.Cast<object>() ?? [], ReferenceEqualityComparer.Instance);
        expanded.RemoveWhere(x => !current.Contains(x));
        if (deleteItem != null && !current.Contains(deleteItem))
            deleteItem = null;
    }

    /// <summary>The rows that pass every filter, in Data order.</summary>
    private List<object> VisibleRows()
    {
        var rows = Data?.Cast<object>().Where(x => x != null) ?? [];
        foreach (var (column, text) in filters)
        {
            if (!string.IsNullOrEmpty(text))
                rows = rows.Where(x => column.FormatValue(x).Contains(text, StringComparison.OrdinalIgnoreCase));
        }
        return rows.ToList();
    }

    private Type? RowType()
    {
        var type = Data?.GetType();
        if (type == null)
            return null;
        if (type.IsArray)
            return type.GetElementType();
        var enumerable = type.GetInterfaces().Append(type)
            .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GetGenericArguments()[0] ?? Data!.Cast<object>().FirstOrDefault()?.GetType();
    }

    private void SetFilter(DxGridDataColumn column, ChangeEventArgs e)
    {
        filters[column] = e.Value?.ToString() ?? "";
        pageIndex = 0;
    }

    private void ToggleDetail(object item)
    {
        if (expanded.Remove(item))
            return;
        if (AutoCollapseDetailRow)
            expanded.Clear();
        expanded.Add(item);
    }

    private async Task SaveAsync()
    {
        if (editModel == null)
            return;
        await EditModelSaving.InvokeAsync(new GridEditModelSavingEventArgs(editModel, editItem == null));
        CloseEditForm();
    }

    private void CloseEditForm()
    {
        editModel = null;
        editItem = null;
    }

    private async Task ConfirmDeleteAsync()
    {
        var item = deleteItem;
        deleteItem = null;
        if (item == null)
            return;
        expanded.Remove(item);
        await DataItemDeleting.InvokeAsync(new GridDataItemDeletingEventArgs(item));
    }
}
