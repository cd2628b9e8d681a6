// Stands in for DevExpress Blazor (no package registry serves it).
namespace DevExpress.Blazor;

/// <summary>Context passed to <see cref="DxPopup.BodyTemplate"/>.</summary>
public interface IPopupElementInfo { }

/// <summary>Raised when a popup is closed by its close button or Escape.</summary>
public class PopupClosingEventArgs : EventArgs { }
