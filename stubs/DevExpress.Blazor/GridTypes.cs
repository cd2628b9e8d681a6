// Stands in for DevExpress Blazor (no package registry serves it).
namespace DevExpress.Blazor;

/// <summary>Raised by the edit form's Save button.</summary>
public class GridEditModelSavingEventArgs : EventArgs
{
    public GridEditModelSavingEventArgs(object editModel, bool isNew)
    {
        EditModel = editModel;
        IsNew = isNew;
    }

    /// <summary>The edited copy of the row, or the new instance.</summary>
    public object EditModel { get; }
    public bool IsNew { get; }
}

/// <summary>Raised when a delete confirmation is answered Yes.</summary>
public class GridDataItemDeletingEventArgs : EventArgs
{
    public GridDataItemDeletingEventArgs(object dataItem) => DataItem = dataItem;

    public object DataItem { get; }
}

/// <summary>Context of a column's CellDisplayTemplate.</summary>
public class GridCellDisplayTemplateContext
{
    public GridCellDisplayTemplateContext(object dataItem) => DataItem = dataItem;

    public object DataItem { get; }
}

/// <summary>Context of the command column's HeaderTemplate.</summary>
public class GridCommandColumnHeaderTemplateContext { }

/// <summary>Context of the grid's DetailRowTemplate.</summary>
public class GridDetailRowTemplateContext
{
    public GridDetailRowTemplateContext(object dataItem) => DataItem = dataItem;

    public object DataItem { get; }
}

/// <summary>Context of the grid's EditFormTemplate.</summary>
public class GridEditFormTemplateContext
{
    public GridEditFormTemplateContext(object editModel, object? dataItem)
    {
        EditModel = editModel;
        DataItem = dataItem;
    }

    public object EditModel { get; }
    /// <summary>The row being edited; null for a new row.</summary>
    public object? DataItem { get; }
}
